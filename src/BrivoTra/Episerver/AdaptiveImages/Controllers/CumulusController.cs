/*
 * Serves two GET endpoints for signed-in editors and administrators, both built on a Cumulus image
 * provider that ImageProviderFactory resolves by name. Thumbnail keeps the named provider's client
 * and a URL builder in fields for the request. It then builds the thumbnail URL and streams the
 * remote response through to the browser. The validation endpoint resolves the provider again on
 * each call and runs a search with its first option. It returns every outcome, including a caught
 * exception and its inner chain, as a plain-text message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using BrivoTra.Episerver.AdaptiveImages.Cumulus;
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Controllers
{
    [RoutePrefix("CumulusImageProvider")]
    [Authorize(Roles = "CmsAdmins, AdaptiveImagesAdmins, CmsEditors, AdaptiveImagesEditors")]
    public class CumulusController : Controller
    {
        /// <summary>
        /// A controller serves one request, so each call uses the client and settings of the
        /// provider that it names.
        /// </summary>
        private CumulusClient _client;
        private CumulusUrlBuilder _urlBuilder;

        private void EnsureInitialized(string imageProviderName)
        {
            // Both fields are checked, so a pair that is only partly set is resolved again.
            if (_client == null || _urlBuilder == null)
            {
                var provider = ImageProviderFactory.Instance.Resolve(imageProviderName) as CumulusImageProvider;

                if (provider == null)
                {
                    // This is thrown for an unknown name or a provider that is not a Cumulus
                    // provider.
                    throw new NotSupportedException($"Unsupported image provider '{imageProviderName}'");
                }

                _client = provider.CumulusClient;
                _urlBuilder = new CumulusUrlBuilder(_client.Settings);
            }
        }

        [Route("Thumbnail/{providerName}/{catalog}/{imageId}/{maxSize?}")]
        [HttpGet]
        public async Task<ActionResult> Thumbnail(string providerName, string catalog, string imageId, int? maxSize = null)
        {
            EnsureInitialized(providerName);

            // A non-numeric id such as "abc" throws the ArgumentException below. When the optional
            // route segment is absent, maxSize is passed on as null.
            if (long.TryParse(imageId, out var id))
            {
                var url = _urlBuilder.GetThumbnailUrl(catalog, id, maxSize);
                return await DownloadFromCumulus(url);
            }

            throw new ArgumentException("Invalid Cumulus ID", nameof(imageId));
        }

        [Route("Validate/{providerName}/{searchString}")]
        [HttpGet]
        public async Task<ActionResult> CheckCumulusApiAccess(string providerName, string searchString = "a")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(providerName))
                {
                    return Content("Warning: No provider name specified, unable to validate access to Cumulus.");
                }

                var provider = ImageProviderFactory.Instance.Resolve(providerName) as CumulusImageProvider;

                if (provider == null)
                {
                    return Content($"Warning: Invalid provider name, no provider registered with name: {providerName}");
                }

                // Only the first option is used. If that option has a different type, the cast
                // yields null and the warning is returned.
                var option = provider.Options.FirstOrDefault() as CumulusProviderOption;

                if (option == null)
                {
                    return Content("Warning: Image provider did not have at least one provider option configured");
                }

                var searchResult = await provider.CumulusClient.Search(searchString, provider.Settings.Catalog, option);

                if (searchResult == null)
                {
                    return Content("Warning: Cumulus search returned a null result");
                }

                return Content($"Success: Cumulus returned {searchResult.Count} search results when searching for '{searchString}'");
            }
            catch (Exception ex)
            {
                var innerExceptions = new List<Exception>();
                // This walks the whole InnerException chain, so each wrapped cause adds its
                // message on its own line.
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    innerExceptions.Add(inner);
                }

                var innerMessages = string.Join(Environment.NewLine, innerExceptions.Select(x => x.Message));

                // Trim drops the trailing space and newline when there are no inner messages.
                return Content($"Unable to access Cumulus: {ex.Message} {Environment.NewLine}{innerMessages}".Trim());
            }
        }

        private async Task<ActionResult> DownloadFromCumulus(string url)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the image body is
            // streamed rather than buffered first.
            var response = await _client.HttpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);

            // A remote 404 maps to a local 404. Any other failure status throws in
            // EnsureSuccessStatusCode.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                response.Dispose();
                return HttpNotFound();
            }

            response.EnsureSuccessStatusCode();

            var responseStream = await response.Content.ReadAsStreamAsync();
            // With buffering off, bytes reach the client as they are read from the remote stream.
            Response.BufferOutput = false;
            return File(responseStream, response.Content.Headers?.ContentType?.MediaType, response.Content.Headers?.ContentDisposition?.FileName);
        }
    }
}
