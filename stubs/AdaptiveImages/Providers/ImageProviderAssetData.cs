/*
 * Stands in for the add-on's image payload.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public class ImageProviderAssetData : IImageProviderAssetData
    {
        public byte[] Bytes { get; set; }

        public string MimeType { get; set; }
    }
}
