/*
 * The provider's jobs against the stand-in catalog server, through CumulusImageProvider as the
 * add-on joins it, and the error paths that they rest on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters;
using BrivoTra.Episerver.AdaptiveImages.Helpers;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using Xunit;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Tests
{
    [Collection("catalog")]
    public class ProviderTests
    {
        /// <summary>
        /// Fields are named by GUID and display name; RecordName is used for sorting and
        /// Description for filtering below.
        /// </summary>
        private static readonly CumulusField RecordName = new CumulusField("{af4b2e00-5f6a-11d2-8f20-0000c0e166dc}", "Name");
        private static readonly CumulusField Description = new CumulusField("{af4b2e34-5f6a-11d2-8f20-0000c0e166dc}", "Description");

        private readonly CatalogServerFixture _catalog;

        public ProviderTests(CatalogServerFixture catalog)
        {
            _catalog = catalog;
        }

        [Fact]
        public void SearchPagesSortsAndFilters()
        {
            var provider = _catalog.Provider();
            CatalogServerFixture.Upload(provider, "Beach 1", "sand", "summer");
            CatalogServerFixture.Upload(provider, "Beach 2", "rock");
            CatalogServerFixture.Upload(provider, "Beach 3", "sand");
            CatalogServerFixture.Upload(provider, "Forest", "sand");
            // Clone gives the test its own option and filter list, so the option stored in
            // provider.Options is left unchanged.
            var option = ((CumulusProviderOption)provider.Options[0]).Clone();
            option.SearchResultPageSize = 1;
            option.SearchSortOrder = new CumulusFieldSortOrder(RecordName, CumulusFieldSortOrder.SortOrder.Descending);
            option.SearchFilters.Add(new CumulusFieldFilter(Description, "sand", CumulusFieldFilter.FilterCondition.Contains));
            var raised = new List<int>();
            EventHandler<CumulusSearchEventArgs> completed = (sender, e) => raised.Add(e.SearchResult.Count);

            // SearchCompleted is static and shared by all tests; the handler is removed in finally
            // even if the assertion fails.
            CumulusClient.SearchCompleted += completed;
            IImageProviderAsset hit;
            try
            {
                // Trace: "beach" matches Beach 1, 2 and 3; the Description filter "sand" keeps
                // Beach 1 and 3; descending name order gives Beach 3, Beach 1; with a page size of
                // 1, page 2 holds Beach 1.
                hit = Assert.Single(provider.Search("beach", new[] { option }, 2));
            }
            finally
            {
                CumulusClient.SearchCompleted -= completed;
            }

            // The event fires once, for a single search, and reports the count of the returned
            // page, which is 1.
            Assert.Equal(new[] { 1 }, raised);
            Assert.Equal("Beach 1", hit.Name);
            Assert.Equal("dam", hit.Provider);
            Assert.Equal(new[] { "summer" }, hit.Keywords);
            Assert.Equal(40, hit.Width);
            // Search results carry the thumbnail inline as a JPEG data URI, not as the site
            // address that Upload returns.
            Assert.StartsWith("data:image/jpg;base64,", hit.Thumbnail);
        }

        [Fact]
        public void BlankSearchNeedsItsCapability()
        {
            var provider = _catalog.Provider();
            CatalogServerFixture.Upload(provider, "Beach");

            // A keyword of only whitespace counts as blank; the default option allows blank
            // searches, so the one record comes back.
            Assert.Single(provider.Search(" ", provider.Options));
            // An option without SearchWithEmptyKeywords yields an empty result for a blank search
            // rather than an error, while an empty option list fails even for a real keyword.
            Assert.Empty(provider.Search(" ", new[] { new CumulusProviderOption("$Categories:Web:Shapes", "Shapes", ImageProviderOptionCapability.UploadAndSaveToFixedPath) }));
            Assert.Throws<CumulusException>(() => provider.Search("beach", new IImageProviderOption[0]));
        }

        [Fact]
        public void UploadStoresTheImageWithItsMetadata()
        {
            var provider = _catalog.Provider();

            var asset = CatalogServerFixture.Upload(provider, "photos/beach.png", "sand", "summer", "sea");

            Assert.Equal("dam", asset.Provider);
            // The slash in the name is turned into a hyphen to form the filename.
            Assert.Equal("photos-beach.png", asset.Filename);
            Assert.Equal(CatalogServerFixture.Png.Length, asset.Filesize);
            Assert.Equal(30, asset.Height);
            Assert.Equal("sand", asset.Description);
            Assert.Equal("BrivoTra", asset.Copyright);
            // Keywords are sorted before comparing, so their stored order is not relied on.
            Assert.Equal(new[] { "summer", "sea" }, asset.Keywords.OrderByDescending(k => k));
            // Upload returns a site-relative thumbnail address made of provider name, escaped
            // catalog, record id and size 150.
            Assert.Equal($"/CumulusImageProvider/Thumbnail/dam/{provider.Settings.Catalog.Replace(" ", "%20")}/{asset.Id}/150", asset.Thumbnail);
            // Keywords containing +, & and # come back unchanged.
            Assert.Equal(new[] { "C++ & C#" }, CatalogServerFixture.Upload(provider, "Beach", null, "C++ & C#").Keywords);
        }

        [Fact]
        public void GetReadsTheRecordAndNamesItByItsRecordName()
        {
            var provider = _catalog.Provider();
            var id = CatalogServerFixture.Upload(provider, "Beach", "sand").Id;

            var asset = provider.Get(id);

            Assert.Equal(id, asset.Id);
            Assert.Equal("Beach", asset.Name);
            Assert.Equal("sand", asset.Description);
            Assert.Equal(40, asset.Width);
            Assert.Equal("dam", asset.Provider);
        }

        [Fact]
        public void UpdateSavesFieldsAndKeywords()
        {
            var provider = _catalog.Provider();
            var asset = CatalogServerFixture.Upload(provider, "Beach", "sand", "summer", "sea");
            asset.Name = "Shore";
            asset.Description = "rock";
            asset.Keywords = new[] { "sea", "winter", "rock & roll" };

            // Update returns the record as saved under the same id; the keyword list is replaced,
            // so "summer" is dropped and "winter" and "rock & roll" are added.
            var updated = provider.Update(asset, provider.Options);

            Assert.Equal(asset.Id, updated.Id);
            Assert.Equal("Shore", updated.Name);
            Assert.Equal("rock", updated.Description);
            Assert.Equal(new[] { "rock & roll", "sea", "winter" }, updated.Keywords.OrderBy(k => k));
        }

        [Fact]
        public void DownloadGivesTheUploadedBytes()
        {
            var provider = _catalog.Provider();
            var id = CatalogServerFixture.Upload(provider, "Beach").Id;

            Assert.Equal(CatalogServerFixture.Png, provider.Download(id).Bytes);
        }

        [Fact]
        public void CategoryTreeCarriesItsPaths()
        {
            var provider = _catalog.Provider();
            CatalogServerFixture.Upload(provider, "Beach");

            // RunSync blocks on the async call; the tree read two levels down from $Categories is
            // expected to hold only Web, with Shapes beneath it, and paths joined by colons.
            var root = AsyncUtil.RunSync(() => provider.CumulusClient.GetCategory(provider.Settings.Catalog, "$Categories", 2));

            var web = Assert.Single(root.SubCategories);
            Assert.Equal("$Categories:Web", web.CategoryPath);
            Assert.Equal("$Categories:Web:Shapes", Assert.Single(web.SubCategories).CategoryPath);
        }

        [Fact]
        public void NonNumericIdsAreRefused()
        {
            var provider = _catalog.Provider();

            // Get and Download throw ArgumentException directly, while Update wraps the same
            // ArgumentException in a CumulusException.
            Assert.Throws<ArgumentException>(() => provider.Get("abc"));
            Assert.Throws<ArgumentException>(() => provider.Download("abc"));
            var error = Assert.Throws<CumulusException>(() => provider.Update(new ImageProviderAsset { Id = "abc", Provider = "dam", Name = "Beach" }, provider.Options));
            Assert.IsType<ArgumentException>(error.InnerException);
        }

        [Fact]
        public void UpdateNeedsAnOptionThatMaySave()
        {
            var provider = _catalog.Provider();
            var asset = provider.Get(CatalogServerFixture.Upload(provider, "Beach").Id);

            // An option that lacks UploadAndSaveToFixedPath cannot save, so Update fails, and the
            // inner exception says the category path is read-only.
            var error = Assert.Throws<CumulusException>(() => provider.Update(asset, new[] { new CumulusProviderOption("$Categories:Web:Shapes", "Shapes", ImageProviderOptionCapability.SearchWithEmptyKeywords) }));

            Assert.Contains("Category path is read-only", error.InnerException.Message);
        }

        [Fact]
        public void UploadRefusesAFileOverTheLimit()
        {
            // The limit is set one byte below the PNG's size, so the upload is refused before it
            // is sent.
            var provider = _catalog.Provider(maxUploadSize: CatalogServerFixture.Png.Length - 1);

            var error = Assert.Throws<CumulusException>(() => CatalogServerFixture.Upload(provider, "Beach"));

            Assert.Equal("File exceeds maximum allowed size for Cumulus", error.Message);
        }
    }
}
