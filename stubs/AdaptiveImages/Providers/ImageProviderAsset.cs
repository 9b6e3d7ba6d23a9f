/*
 * Stands in for the add-on's image asset. Filename and Filesize are virtual so that a provider's
 * own metadata can derive them.
 */
using System.Collections.Generic;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public class ImageProviderAsset : IImageProviderAsset
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Provider { get; set; }

        public string Description { get; set; }

        public string Copyright { get; set; }

        public IEnumerable<string> Keywords { get; set; }

        public string Thumbnail { get; set; }

        public virtual string Filename { get; set; }

        public virtual long Filesize { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
