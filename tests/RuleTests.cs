/*
 * The rules that need no catalog: the provider's configuration checks, the URL builder, the query
 * builder with its filters and sort order, and the paths that Populate gives a category tree.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Threading;

using BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters;
using Xunit;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Tests
{
    public class RuleTests
    {
        private static readonly CumulusField Width = new CumulusField("{05f6f3f0-833a-45a0-ade4-8e48542f37ef}", "Width");

        /// <summary>
        /// Every call builds fresh, valid settings; change then spoils exactly one value for the
        /// row it belongs to.
        /// </summary>
        private static CumulusSettings Settings(Action<CumulusSettings> change = null)
        {
            var settings = new CumulusSettings { ApiBaseAddress = "http://127.0.0.1:5080/", Catalog = "Images", AuthenticationUsername = "editor", AuthenticationPassword = "secret" };
            change?.Invoke(settings);
            return settings;
        }

        /// <summary>
        /// Each row holds a provider name, a display name, the settings and a fragment of the
        /// expected message; a blank " " provider name counts as missing, but a null display name
        /// is refused while a blank one falls back (see the next test).
        /// </summary>
        public static IEnumerable<object[]> InvalidConfigurations => new[]
        {
            new object[] { " ", "Images", Settings(), "No provider name specified" },
            new object[] { "dam", null, Settings(), "No provider display name specified" },
            new object[] { "dam", "Images", null, "No Cumulus settings specified" },
            new object[] { "dam", "Images", Settings(s => s.Catalog = ""), "did not specify a catalog name" },
            new object[] { "dam", "Images", Settings(s => s.ApiBaseAddress = null), "did not specify an API base address" },
            new object[] { "dam", "Images", Settings(s => s.AuthenticationPassword = null), "did not specify authentication credentials" },
            new object[] { "dam", "Images", Settings(s => s.ProxyUrl = "not a proxy"), "proxy URL was specified" }
        };

        [Theory]
        [MemberData(nameof(InvalidConfigurations))]
        public void MisconfiguredProviderFailsAtConstruction(string providerName, string displayName, CumulusSettings settings, string message)
        {
            // All checks run in the constructor, and Assert.Contains compares only a part of the
            // message.
            var error = Assert.Throws<ConfigurationErrorsException>(() => new CumulusImageProvider(providerName, displayName, settings));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void HeaderAloneAuthenticatesAndBlankDisplayNameFallsBackToProviderName()
        {
            // A null username is accepted when an authentication header is given, and that header
            // becomes the client's default Authorization header exactly as written.
            var provider = new CumulusImageProvider("dam", " ", Settings(s => { s.AuthenticationUsername = null; s.AuthenticationHeader = "Basic ZWRpdG9yOnNlY3JldA=="; }));

            Assert.Equal("dam", provider.DisplayName);
            Assert.Equal("Basic ZWRpdG9yOnNlY3JldA==", provider.CumulusClient.HttpClient.DefaultRequestHeaders.Authorization.ToString());
        }

        [Fact]
        public void ImageUrlCarriesOnlyMeaningfulParameters()
        {
            var builder = new CumulusUrlBuilder(Settings());

            // Trace: size 0 and left -1 are left out, while maxsize 100, format jpg and quality 0
            // are kept, so a zero quality counts as meaningful; the catalog's space becomes %20.
            Assert.Equal("http://127.0.0.1:5080/preview/image/My%20Images/42?maxsize=100&format=jpg&quality=0",
                         builder.GetImageUrl("My Images", "42", size: 0, maxsize: 100, left: -1, format: "jpg", quality: 0));
            // The id may be given as a long, and cacheControl is written with the lowercase key
            // "cachecontrol".
            Assert.Equal("http://127.0.0.1:5080/preview/image/Images/42?width=800&cachecontrol=no-cache",
                         builder.GetImageUrl("Images", 42L, width: 800, cacheControl: "no-cache"));
            Assert.Equal("http://127.0.0.1:5080/preview/thumbnail/Images/42", builder.GetThumbnailUrl("Images", 42));
            Assert.Equal("http://127.0.0.1:5080/preview/thumbnail/Images/42?maxsize=100", builder.GetThumbnailUrl("Images", 42, 100));
        }

        [Fact]
        public void ImageUrlRejectsBadIdsAndCatalogs()
        {
            var builder = new CumulusUrlBuilder(Settings());

            // xUnit's Assert.Throws matches the exact type, so "abc" and "0" must raise plain
            // ArgumentException, while a blank catalog raises ArgumentNullException.
            Assert.Throws<ArgumentException>(() => builder.GetImageUrl("Images", "abc"));
            Assert.Throws<ArgumentException>(() => builder.GetImageUrl("Images", "0"));
            Assert.Throws<ArgumentNullException>(() => builder.GetImageUrl(" ", "42"));
        }

        [Fact]
        public void QueryJoinsTermsByTheirOwnOperatorsInTheInvariantCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German formatting writes 1.5 as "1,5", so switching the culture shows whether the
            // builder formats invariantly; the old culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var filters = new CumulusFieldFilterCollection();
                filters.Add(new CumulusFieldFilter(Width, "beach", CumulusFieldFilter.FilterCondition.Contains, CumulusFieldFilter.FilterOperator.Or));
                filters.Add(new CumulusFieldFilter(Width, 1.5, CumulusFieldFilter.FilterCondition.GreaterThan, CumulusFieldFilter.FilterOperator.Or) { Negation = true });
                filters.Add(new CumulusFieldFilter(Width, new DateTime(2024, 1, 2, 13, 0, 0), CumulusFieldFilter.FilterCondition.LessThanOrEqual) { Negation = true });
                filters.Add(new CumulusFieldFilter(Width, true, CumulusFieldFilter.FilterCondition.StartsWith) { Negation = true });
                filters.Add(new CumulusFieldFilter(Width, null, CumulusFieldFilter.FilterCondition.HasValue));

                const string guid = "{05f6f3f0-833a-45a0-ade4-8e48542f37ef}";
                // Each term after the first is joined to the one before by its own operator, so
                // the first filter's Or goes unused and the second's Or gives "||"; negation
                // inverts > to <=, <= to > and ^ to !^, the DateTime keeps only its date, and
                // HasValue with null gives "*" and a trailing space.
                Assert.Equal($"{guid} ? beach || {guid} <= 1.5 && {guid} > 2024-01-02 && {guid} !^ true && {guid} * ",
                             CumulusQueryBuilder.ConstructQuerystring(filters));
                // An empty collection gives an empty string, not null.
                Assert.Equal("", CumulusQueryBuilder.ConstructQuerystring(new CumulusFieldFilterCollection()));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UnknownConditionHasNoSymbol()
        {
            // 99 matches no defined condition, so the Symbol getter throws a plain Exception, the
            // exact type Assert.Throws checks.
            Assert.Throws<Exception>(() => new CumulusFieldFilter(Width, 1, (CumulusFieldFilter.FilterCondition)99).Symbol);
        }

        [Fact]
        public void FiltersAreFoundAndRemovedByContent()
        {
            var filters = new CumulusFieldFilterCollection(new[] { new CumulusFieldFilter(Width, 5) });

            // The values 5 and 5L are not equal here, so a filter matches only when its value has
            // the same type.
            Assert.False(filters.Contains(new CumulusFieldFilter(Width, 5L)));
            // A field built from the bare GUID, without braces or name, still matches Width, so
            // removal compares the field by its GUID.
            filters.Remove(new CumulusFieldFilter(new CumulusField("05f6f3f0-833a-45a0-ade4-8e48542f37ef"), 5));
            Assert.Empty(filters);
            // Removing a filter that is not present throws ArgumentException instead of returning
            // false as List.Remove does.
            Assert.Throws<ArgumentException>(() => filters.Remove(new CumulusFieldFilter(Width, 5)));
        }

        [Fact]
        public void CloneKeepsItsOwnFilterList()
        {
            // Capability 0 gives an option with no capabilities; the clone must still get a new Id
            // and its own filter list.
            var option = new CumulusProviderOption("$Categories", "Images", 0);
            var clone = option.Clone();
            clone.SearchFilters.Add(new CumulusFieldFilter(Width, 5));

            Assert.Empty(option.SearchFilters);
            Assert.NotEqual(option.Id, clone.Id);
        }

        [Fact]
        public void SortOrderNeedsAFieldWithAGuid()
        {
            Assert.Equal("{05f6f3f0-833a-45a0-ade4-8e48542f37ef}:descending", new CumulusFieldSortOrder(Width, CumulusFieldSortOrder.SortOrder.Descending).ToString());
            // Without an explicit order the text is the GUID alone; descending appends
            // ":descending".
            Assert.Equal("{05f6f3f0-833a-45a0-ade4-8e48542f37ef}", new CumulusFieldSortOrder(Width).ToString());
            // A field whose GUID is Guid.Empty is refused just like a null field, both with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new CumulusFieldSortOrder(new CumulusField(Guid.Empty.ToString())));
            Assert.Throws<ArgumentNullException>(() => new CumulusFieldSortOrder(null));
        }

        [Fact]
        public void PopulateJoinsPathsDownToNodesWithoutSubcategories()
        {
            var old = new CumulusCategory { CategoryName = "Old" };
            var hidden = new CumulusCategory { CategoryName = "Hidden" };
            var logos = new CumulusCategory { CategoryName = "Logos", HasSubCategories = true, SubCategories = { old } };
            var icons = new CumulusCategory { CategoryName = "Icons", SubCategories = { hidden } };
            var root = new CumulusCategory { CategoryName = "Images", HasSubCategories = true, SubCategories = { logos, icons } };

            // Only the root is given its path as an argument; each child's path is its parent's
            // path, a colon and its own name.
            CumulusClient.Populate(root, "Images");

            Assert.Equal("Images", root.CategoryPath);
            Assert.Equal("Images:Logos", logos.CategoryPath);
            Assert.Equal("Images:Logos:Old", old.CategoryPath);
            Assert.Equal("Images:Icons", icons.CategoryPath);
            // Icons has children but HasSubCategories is false, so Populate does not descend into
            // it: the flag decides the recursion, not the list.
            Assert.Null(hidden.CategoryPath);
        }
    }
}
