/*
 * Stands in for the add-on's render settings; src/ reads none of its members.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Rendering
{
    public class ImageRenderSettings
    {
    }
}
