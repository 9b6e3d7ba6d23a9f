/*
 * Stands in for the add-on's contract for building the address of a rendered image.
 */
using BrivoTra.Episerver.AdaptiveImages.Rendering;

namespace BrivoTra.Episerver.AdaptiveImages.Core
{
    public interface IAdaptiveImageUrlBuilder
    {
        string GetImageUrl(ImageRenderSettings settings);
    }
}
