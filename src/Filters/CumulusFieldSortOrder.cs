/*
 * Pairs a catalog field with a sort direction and renders a sort term: the field GUID in braces,
 * plus :descending when descending. GUID abc gives {abc}:descending, or {abc} ascending.
 */
using System;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters
{
    public class CumulusFieldSortOrder
    {
        public enum SortOrder
        {
            Ascending,
            Descending
        }

        public CumulusFieldSortOrder(CumulusField field, SortOrder order = SortOrder.Ascending)
        {
            // A field without a GUID (Guid.Empty) is rejected because the rendered term is built
            // from it.
            if(field == null || field.Guid == Guid.Empty)
                throw new ArgumentNullException("field", "No field specified");

            this.Field = field;
            this.Order = order;
        }

        public SortOrder Order { get; set; }

        public CumulusField Field { get; set; }

        public override string ToString()
        {
            return string.Format("{{{0}}}{1}", Field.Guid, Order == SortOrder.Descending ? ":descending" : "");
        }

    }
}
