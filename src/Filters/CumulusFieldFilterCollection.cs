/*
 * Holds an ordered list of filters that the query builder walks in sequence. The constructor
 * copies the given filters into a new list. Contains and Remove match filters by content rather
 * than by reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters
{
    public class CumulusFieldFilterCollection : IEnumerable<CumulusFieldFilter>
    {
        private readonly List<CumulusFieldFilter> _filters;

        public CumulusFieldFilterCollection(IEnumerable<CumulusFieldFilter> filters = null)
        {
            _filters = filters?.ToList() ?? new List<CumulusFieldFilter>();
        }

        public void Add(CumulusFieldFilter filter)
        {
            _filters.Add(filter);
        }

        public void Remove(CumulusFieldFilter filter)
        {
            // Removing a filter that is absent throws. Add allows duplicates, and with duplicates
            // only the first match is removed.
            if (!_filters.Contains(filter))
                throw new ArgumentException("Specified filter was not in list", "filter");

            _filters.Remove(filter);
        }

        public bool Contains(CumulusFieldFilter filter)
        {
            return _filters.Contains(filter);
        }

        public IEnumerator<CumulusFieldFilter> GetEnumerator()
        {
            return _filters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _filters.GetEnumerator();
        }
    }
}
