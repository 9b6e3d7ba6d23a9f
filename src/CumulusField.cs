/*
 * Identifies a service metadata field by GUID with an optional display name; the constructor
 * rejects blank or non-GUID identifiers.
 */
using System;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusField
    {
        public CumulusField(string id, string name = null)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentNullException(nameof(id), "No field identifier specified");

            // Braced or plain GUID text both parse; anything else throws ArgumentException.
            if (Guid.TryParse(id, out var guid))
                Guid = guid;
            else
                throw new ArgumentException("Field identifier was not a valid GUID", nameof(id));

            Name = name;
        }

        public Guid Guid { get; set; }

        public string Name { get; set; }
    }
}
