/*
 * Wraps a list of catalog search results for event handlers.
 */
using System.Collections.Generic;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusSearchEventArgs
    {
        public IList<CumulusImageMetaData> SearchResult { get; set; }
    }
}
