/*
 * The site's two addresses, called on CumulusController as the site joins it: the provider
 * registered with ImageProviderFactory, the stand-in catalog server behind it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

using BrivoTra.Episerver.AdaptiveImages.Controllers;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using Xunit;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Tests
{
    [Collection("catalog")]
    public class ControllerTests
    {
        /// <summary>
        /// HttpResponseBase members throw NotImplementedException unless overridden; BufferOutput
        /// is overridden as a plain property starting at true, so the test can see whether
        /// Thumbnail turns buffering off.
        /// </summary>
        private class FakeResponse : HttpResponseBase
        {
            public override bool BufferOutput { get; set; } = true;
        }

        /// <summary>
        /// Supplies only Response; any other context member the controller touched would throw
        /// NotImplementedException.
        /// </summary>
        private class FakeContext : HttpContextBase
        {
            public override HttpResponseBase Response { get; } = new FakeResponse();
        }

        private readonly CatalogServerFixture _catalog;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh controller.
        /// </summary>
        private readonly CumulusController _controller = new CumulusController();

        public ControllerTests(CatalogServerFixture catalog)
        {
            _catalog = catalog;
            // Through this context, _controller.Response resolves to the FakeResponse that the
            // thumbnail test inspects.
            _controller.ControllerContext = new ControllerContext(new FakeContext(), new RouteData(), _controller);
        }

        /// <summary>
        /// Registers with the process-wide ImageProviderFactory, so each test uses its own provider
        /// name to keep registrations apart.
        /// </summary>
        private CumulusImageProvider Register(string name, string password = "secret")
        {
            var provider = _catalog.Provider(name, password);
            ImageProviderFactory.Instance.Register(provider);
            return provider;
        }

        private async Task<string> Validate(string providerName, string searchString)
        {
            // The cast assumes the action returns a ContentResult; any other result type would
            // throw InvalidCastException here.
            return ((ContentResult)await _controller.CheckCumulusApiAccess(providerName, searchString)).Content;
        }

        [Fact]
        public async Task ValidateCountsWhatTheCatalogFinds()
        {
            var provider = Register("validate");
            CatalogServerFixture.Upload(provider, "Beach 1");
            CatalogServerFixture.Upload(provider, "Beach 2");
            CatalogServerFixture.Upload(provider, "Forest");

            // Only "Beach 1" and "Beach 2" match "beach", so the count is 2; a name that was never
            // registered produces a warning text rather than an exception.
            Assert.Equal("Success: Cumulus returned 2 search results when searching for 'beach'", await Validate("validate", "beach"));
            Assert.Equal("Warning: Invalid provider name, no provider registered with name: unknown", await Validate("unknown", "beach"));
        }

        [Fact]
        public async Task ValidateReportsACatalogThatRefuses()
        {
            var provider = Register("closed");
            // Nothing listens on loopback port 1, so the search made after this change cannot
            // connect.
            provider.Settings.ApiBaseAddress = "http://127.0.0.1:1/";

            // The content is split on line breaks: the first line is checked exactly and the
            // remaining lines are only counted.
            var lines = (await Validate("closed", "beach")).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // The message names the relative search URL, with the catalog escaped by
            // Uri.EscapeUriString so its space becomes %20.
            Assert.Equal("Unable to access Cumulus: Cumulus search failed using URL: metadata/search/" + Uri.EscapeUriString(provider.Settings.Catalog) + "/fields", lines[0].Trim());
            Assert.True(lines.Length > 1);
        }

        [Fact]
        public async Task ThumbnailStreamsAJpegOrNotFound()
        {
            var provider = Register("site");
            var id = CatalogServerFixture.Upload(provider, "Beach").Id;
            Register("refused", "wrong");
            // A provider with the wrong password is refused by the server; the call uses a fresh
            // controller with no context and expects HttpRequestException to escape rather than a
            // result.
            await Assert.ThrowsAsync<HttpRequestException>(() => new CumulusController().Thumbnail("refused", provider.Settings.Catalog, id));

            var thumbnail = Assert.IsType<FileStreamResult>(await _controller.Thumbnail("site", provider.Settings.Catalog, id, 20));
            var bytes = new MemoryStream();
            thumbnail.FileStream.CopyTo(bytes);

            Assert.Equal("image/jpeg", thumbnail.ContentType);
            // 0xFF 0xD8 is the JPEG start-of-image marker, so this checks that the stream really
            // is a JPEG and not the uploaded PNG.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { bytes.ToArray()[0], bytes.ToArray()[1] });
            Assert.False(_controller.Response.BufferOutput);
            // Id 999 was never uploaded to this fresh catalog, so the action answers
            // HttpNotFoundResult instead of throwing.
            Assert.IsType<HttpNotFoundResult>(await _controller.Thumbnail("site", provider.Settings.Catalog, "999"));
        }
    }
}
