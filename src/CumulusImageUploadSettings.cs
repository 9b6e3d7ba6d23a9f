/*
 * Carries the values sent when uploading a new image or saving an existing one's metadata. The
 * provider sets Id only when updating. Keywords starts as an empty list so callers can add without
 * a null check.
 */
using System.Collections.Generic;

using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusImageUploadSettings
    {
        public CumulusImageUploadSettings()
        {
            this.Keywords = new List<string>();
        }

        public long? Id { get; set; }

        public string Catalog { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Notes { get; set; }

        public string Copyright { get; set; }

        public CumulusProviderOption Option { get; set; }

        public IList<string> Keywords { get; set; }
    }
}
