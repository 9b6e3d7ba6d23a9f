/*
 * Holds one category attached to an asset; the client treats entries whose Path starts with
 * "$Keywords:" as keywords.
 */
using System.Diagnostics;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    [DebuggerDisplay("{" + nameof(Path) + "}")]
    public class CumulusImageCategory
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }
    }
}
