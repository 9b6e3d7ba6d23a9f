/*
 * Search result asset that adds the record's notes to the shared provider asset.
 */
using Newtonsoft.Json;

using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusImageProviderAsset : ImageProviderAsset
    {

        #region Properties

        public string Notes { get; set; }

        #endregion Properties

    }
}
