/*
 * Stands in for the add-on's image payload contract: an image's bytes and MIME type.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public interface IImageProviderAssetData
    {
        byte[] Bytes { get; set; }

        string MimeType { get; set; }
    }
}
