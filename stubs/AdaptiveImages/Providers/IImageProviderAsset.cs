/*
 * Stands in for the add-on's image asset contract: one image as a provider describes it.
 */
using System.Collections.Generic;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public interface IImageProviderAsset
    {
        string Id { get; set; }

        string Name { get; set; }

        string Provider { get; set; }

        string Description { get; set; }

        string Copyright { get; set; }

        IEnumerable<string> Keywords { get; set; }

        string Thumbnail { get; set; }

        string Filename { get; set; }

        long Filesize { get; set; }

        int Width { get; set; }

        int Height { get; set; }
    }
}
