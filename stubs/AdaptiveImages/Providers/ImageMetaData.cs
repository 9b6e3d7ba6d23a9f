/*
 * Stands in for the add-on's image metadata, the base that a provider's metadata extends.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public class ImageMetaData : ImageProviderAsset
    {
    }
}
