/*
 * Describes one catalog target for searching and writing: category path, display name,
 * capabilities, page size, sort order and field filters. The provider reads these when it searches
 * and saves. Every option gets an Id, random when none is supplied. Clone yields a copy whose
 * filter list can change independently.
 */
using System;
using System.Collections.Generic;

using BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters;
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusProviderOption : IImageProviderOption
    {
        private string _displayName;

        public IList<IImageProviderOption> Children { get; set; } = new List<IImageProviderOption>();

        /// <summary>
        /// The delegate is evaluated on every read of DisplayName, so the shown name can change
        /// after construction.
        /// </summary>
        public CumulusProviderOption(string categoryPath, Func<string> displayName, ImageProviderOptionCapability capabilities, int? searchResultPageSize = null, string id = null)
        {
            this.CategoryPath = categoryPath;
            this.GetDisplayName = displayName;
            this.Capabilities = capabilities;
            // A blank or missing id is replaced by a new GUID string, so two options built without
            // ids do not share one.
            this.Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
            SearchResultPageSize = searchResultPageSize;
        }

        public CumulusProviderOption(string categoryPath, string displayName, ImageProviderOptionCapability capabilities, int? searchResultPageSize = null, string id = null)
        {
            this.CategoryPath = categoryPath;
            this.DisplayName = displayName;
            this.Capabilities = capabilities;
            this.Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
            this.SearchResultPageSize = searchResultPageSize;
        }

        public string CategoryPath { get; set; }

        public string Id { get; set; }

        /// <summary>
        /// Gets the name shown to users.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (GetDisplayName != null)
                    return GetDisplayName();

                return _displayName;
            }
            set { _displayName = value; }
        }

        /// <summary>
        /// Gets the delegate used to return the display name
        /// </summary>
        public Func<string> GetDisplayName { get; set; }

        public ImageProviderOptionCapability Capabilities { get; set; }

        /// <summary>
        /// Multiplied by the zero-based page number to get the search skip count; when null, that
        /// count is null too.
        /// </summary>
        public int? SearchResultPageSize { get; set; }

        public CumulusFieldSortOrder SearchSortOrder { get; set; }

        public CumulusFieldFilterCollection SearchFilters { get; set; } = new CumulusFieldFilterCollection();

        public CumulusProviderOption Clone()
        {
            // Passing null as the id gives the clone a fresh GUID. Copying the delegate keeps its
            // display name resolving the same way.
            var clone = new CumulusProviderOption(this.CategoryPath, this.DisplayName, this.Capabilities, this.SearchResultPageSize, null);
            clone.GetDisplayName = this.GetDisplayName;

            // A new collection over the same filter objects. Adding or removing filters on the
            // clone leaves the original unchanged, but editing a shared filter affects both.
            clone.SearchFilters = new CumulusFieldFilterCollection(this.SearchFilters);

            return clone;
        }
    }
}
