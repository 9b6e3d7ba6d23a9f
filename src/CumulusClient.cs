/*
 * Wraps one HttpClient, built in the constructor from settings with basic authentication and an
 * optional proxy, and sends most service calls through it. Uploads go through FormUpload, which
 * gets the same authorization header and proxy. Search and GetMetaData post form fields naming the
 * metadata fields to return, then parse the JSON reply. Categories whose path starts with
 * "$Keywords:" are split out as keywords. SetMetaData (when updating) and UploadImage write
 * fields, attach keyword and category paths with further posts, and reread the asset through
 * GetMetaData. The static SearchCompleted and Saving events are shared by all instances; handlers
 * can see search results or change metadata before it is saved.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters;
using BrivoTra.Episerver.AdaptiveImages.Net;
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    /// <summary>
    /// A client for communicating with the Cumulus API
    /// Search, metadata, and file handling
    /// </summary>
    public class CumulusClient : IDisposable
    {
        /// <summary>
        /// Shape of the search reply. Items stays null when the JSON has no items, and Search turns
        /// that into an empty list.
        /// </summary>
        private class SearchResultDto
        {
            /// <summary>
            /// Total number of search hits (not just the number returned in this result set)
            /// </summary>
            [JsonProperty("totalcount")]
            public int Count;

            /// <summary>
            /// List of items found
            /// </summary>
            [JsonProperty("items")]
            public List<CumulusImageMetaData> Items;
        }

        /// <summary>
        /// Reply of the multipart import; an Id of 0 means no ID was returned.
        /// </summary>
        private class AssetImportDto
        {
            /// <summary>Uploaded asset ID</summary>
            [JsonProperty("id")]
            public int Id { get; set; }
        }

        /// <summary>
        /// Twelve fields, each mapping a name to a field GUID, that every search and metadata read
        /// asks the service to return.
        /// </summary>
        private static readonly NameValueCollection _defaultAdditionalFields = new NameValueCollection
        {
            { "Categories", CATEGORY_FIELD_ID },
            { "Width", WIDTH_FIELD_ID },
            { "Height", HEIGHT_FIELD_ID },
            { "Copyright", COPYRIGHT_FIELD_ID },
            { "Description", DESCRIPTION_FIELD_ID },
            { "AssetName", ASSET_NAME_FIELD_ID },
            { "RecordName", RECORD_NAME_FIELD_ID },
            { "FileSize", FILESIZE_FIELD_ID },
            { "FileFormat", FILE_FORMAT_FIELD_ID },
            { "LastModified", LAST_MODIFIED_FIELD_ID },
            { "Rating", RATING_FIELD_ID },
            { "Notes", NOTES_FIELD_ID }
        };

        private readonly string _cumulusUsername;
        private readonly string _cumulusPassword;
        private readonly string _cumulusAuthenticationHeader;
        private readonly WebProxy _proxy;
        private const string CATEGORY_FIELD_ID = "{af4b2e0c-5f6a-11d2-8f20-0000c0e166dc}"; //Categories
        private const string ASSET_NAME_FIELD_ID = "{af4b2e69-5f6a-11d2-8f20-0000c0e166dc}"; //Asset Name
        private const string RECORD_NAME_FIELD_ID = "{af4b2e00-5f6a-11d2-8f20-0000c0e166dc}"; //Name
        private const string FILE_FORMAT_FIELD_ID = "{af4b2e0d-5f6a-11d2-8f20-0000c0e166dc}"; //File Format
        private const string WIDTH_FIELD_ID = "{05f6f3f0-833a-45a0-ade4-8e48542f37ef}"; //Width (px)
        private const string HEIGHT_FIELD_ID = "{a89e881e-df7a-4c7c-9bf7-840bf3df707e}"; //Height (px)
        private const string FILESIZE_FIELD_ID = "{b2a84783-86a0-4360-af0a-dcbc2a5a3d8e}"; //File Size
        private const string COPYRIGHT_FIELD_ID = "{af4b2e2c-5f6a-11d2-8f20-0000c0e166dc}"; //Copyright
        private const string DESCRIPTION_FIELD_ID = "{af4b2e34-5f6a-11d2-8f20-0000c0e166dc}"; //Description
        private const string NOTES_FIELD_ID = "{af4b2e0b-5f6a-11d2-8f20-0000c0e166dc}"; //Notes
        private const string RATING_FIELD_ID = "{1e29ca59-4022-43f3-9448-539a3da4097c}"; //Rating
        private const string LAST_MODIFIED_FIELD_ID = "{af4b2e06-5f6a-11d2-8f20-0000c0e166dc}"; //Last Modified Date
        /// <summary>
        /// Requested only by Search, so that results also carry the dynamic thumbnail link.
        /// </summary>
        private const string DYNAMIC_THUMBNAIL_FIELD_ID = "{dd7c5aba-364b-496c-aa8e-19430047d06f}"; //Dynamic thumbnail link

        /// <summary>
        /// Appends one "field" parameter per entry in the form Name:GUID, e.g. Width:&lt;Width
        /// GUID&gt;. A list of pairs is used because the same form key must occur many times.
        /// </summary>
        private static void AddDefaultAdditionalFieldsTo(IList<KeyValuePair<string, string>> parameters)
        {
            foreach (var key in _defaultAdditionalFields.AllKeys)
                parameters.Add(new KeyValuePair<string, string>("field", key + ":" + _defaultAdditionalFields[key]));
        }

        public CumulusClient(CumulusSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings), "No Cumulus settings specified");
            // Settings is assigned first because the helper methods called below read it.
            Settings = settings;

            if (string.IsNullOrWhiteSpace(Settings.ApiBaseAddress))
                throw new ConfigurationErrorsException("No API base address configured for Cumulus API");

            //Extract credentials for use when uploading assets (multipart form data)
            var credentials = GetUsernamePasswordAndAuthenticationHeader();
            // The header value from the helper is what authenticates every HttpClient request.
            _cumulusUsername = credentials.Item1;
            _cumulusPassword = credentials.Item2;
            _cumulusAuthenticationHeader = credentials.Item3;

            //Prepare client
            var clientAndProxy = CreateHttpClient();
            // The proxy is kept so UploadImage can hand it to FormUpload, which does not use
            // HttpClient.
            HttpClient = clientAndProxy.Item1;
            _proxy = clientAndProxy.Item2;
            // The "Basic " prefix is stripped because the scheme is passed separately. UploadImage
            // later reads this header back as the full "Basic <token>" string.
            HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _cumulusAuthenticationHeader.Replace("Basic ", string.Empty));
        }

        /// <summary>
        /// Extract username, password and auth header from settings
        /// </summary>
        private Tuple<string, string, string> GetUsernamePasswordAndAuthenticationHeader()
        {
            // Explicit username and password are used only when both are set. Otherwise both come
            // from the header, so a username without a password is overwritten.
            string cumulusUsername = null;
            string cumulusPassword = null;
            string cumulusAuthenticationHeader = null;

            //Use username and password of specific keys have been specified
            if (!string.IsNullOrWhiteSpace(Settings.AuthenticationUsername))
                cumulusUsername = Settings.AuthenticationUsername;

            if (!string.IsNullOrWhiteSpace(Settings.AuthenticationPassword))
                cumulusPassword = Settings.AuthenticationPassword;

            // Example: username "user" with no password lands here, and both values are taken from
            // the decoded AuthenticationHeader.
            if (string.IsNullOrWhiteSpace(cumulusUsername) || string.IsNullOrWhiteSpace(cumulusPassword))
            {
                //Worst case - attempt decoding from auth header
                if (string.IsNullOrWhiteSpace(Settings.AuthenticationHeader))
                    throw new ConfigurationErrorsException("No username/password or authentication header configured for Cumulus API access");

                // Strips an optional "Basic " prefix and decodes Base64. Invalid Base64 makes
                // Convert throw FormatException, which is not wrapped.
                var credentialParts = Encoding.UTF8.GetString(Convert.FromBase64String(Settings.AuthenticationHeader.Replace("Basic ", string.Empty)))
                    .Split(':');

                // Exactly one colon is required: "user:pass" splits into two parts, while a
                // password that itself contains a colon yields more parts and is rejected.
                if (credentialParts?.Length != 2)
                    throw new ConfigurationErrorsException("Invalid authentication header for Cumulus API access");

                cumulusUsername = credentialParts[0];
                cumulusPassword = credentialParts[1];
                cumulusAuthenticationHeader = Settings.AuthenticationHeader;
            }
            else if (string.IsNullOrWhiteSpace(Settings.AuthenticationHeader))
            {
                // Builds the header from the pair; e.g. "user" and "pass" give "Basic
                // dXNlcjpwYXNz".
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(cumulusUsername + ":" + cumulusPassword));
                cumulusAuthenticationHeader = "Basic " + token;
            }
            else
            {
                // When both a pair and a header are configured, the header is used as given and is
                // not compared with the pair.
                cumulusAuthenticationHeader = Settings.AuthenticationHeader;
            }

            return new Tuple<string, string, string>(cumulusUsername, cumulusPassword, cumulusAuthenticationHeader);
        }

        private Tuple<HttpClient, WebProxy> CreateHttpClient()
        {
            WebProxy proxy = null;
            var handler = new HttpClientHandler()
            {
                UseDefaultCredentials = false
            };

            // TryCreate checks the address first, so a malformed URL surfaces as a configuration
            // error rather than a UriFormatException from the Uri constructor.
            if (!string.IsNullOrWhiteSpace(Settings.ProxyUrl))
            {
                var uriIsValid = Uri.TryCreate(Settings.ProxyUrl, UriKind.Absolute, out _);
                if (!uriIsValid)
                    throw new ConfigurationErrorsException("A proxy address was specified, but it does not appear to be a valid absolute URI.");
                // The proxy authenticates with the process's default credentials, and local
                // addresses bypass it.
                proxy = new WebProxy()
                {
                    Address = new Uri(Settings.ProxyUrl),
                    UseDefaultCredentials = true,
                    BypassProxyOnLocal = true
                };
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }

            // Passing true makes the client dispose the handler with it. The trailing slash added
            // to BaseAddress keeps its path when relative URLs such as "metadata/search/..." are
            // resolved; without it the last path segment would be replaced.
            var httpClient = new HttpClient(handler, true)
            {
                BaseAddress = new Uri(VirtualPathUtility.AppendTrailingSlash(Settings.ApiBaseAddress))
            };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EpiserverAdaptiveImages");
            // When keep-alive is disabled in settings, every request sends Connection: close.
            if (Settings.DisableKeepAlive)
                httpClient.DefaultRequestHeaders.ConnectionClose = true;
            return new Tuple<HttpClient, WebProxy>(httpClient, proxy);
        }

        /// <summary>
        /// Decodes the body as UTF-8 whatever charset the response declares.
        /// </summary>
        private async Task<string> ReadAsEncodedStringAsync(HttpContent content)
        {
            var bytes = await content.ReadAsByteArrayAsync();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Event raised when a search is completed
        /// </summary>
        public static event EventHandler<CumulusSearchEventArgs> SearchCompleted;

        /// <summary>
        /// The event is static, so one handler receives searches from every client instance. Sender
        /// is null unless a caller passes one.
        /// </summary>
        protected static void OnSearchCompleted(CumulusSearchEventArgs e, object sender = null)
            => SearchCompleted?.Invoke(sender, e);

        /// <summary>
        /// Event raised before metadata for an asset is saved to the Cumulus API
        /// </summary>
        public static event EventHandler<CumulusUploadEventArgs> Saving;

        /// <summary>
        /// Like SearchCompleted, this is raised with a null sender by default. Handlers may replace
        /// values on the args, and SetMetaData copies them back.
        /// </summary>
        protected static void OnSaving(CumulusUploadEventArgs e, object sender = null)
            => Saving?.Invoke(sender, e);

        /// <summary>
        /// The configured settings for the client
        /// </summary>
        public CumulusSettings Settings { get; set; }

        /// <summary>
        /// Perform a search for matching text and a cataloge
        /// </summary>
        /// <param name="keywords">The text to search for</param>
        /// <param name="catalog">The catalog to search</param>
        /// <param name="skip">Number of indexes to skip forwards in result set</param>
        /// <returns></returns>
        public async Task<IList<CumulusImageMetaData>> Search(string keywords, string catalog, CumulusProviderOption option, int? skip = null)
        {
            if (string.IsNullOrWhiteSpace(catalog)) throw new ArgumentNullException(nameof(catalog), "No catalog specified");
            if (option == null) throw new ArgumentNullException(nameof(option), "No provider option specified");

            // Blank keywords return an empty array, with no request and no event, unless the
            // option allows empty searches.
            if (string.IsNullOrWhiteSpace(keywords) && !option.Capabilities.HasFlag(ImageProviderOptionCapability.SearchWithEmptyKeywords))
                return new CumulusImageMetaData[0];

            var eventArgs = new CumulusSearchEventArgs();

            // Limits hits to one category path; e.g. "Images:Logos" yields <category GUID> ==
            // "Images:Logos". A blank path leaves the query empty.
            var querystring = string.IsNullOrWhiteSpace(option.CategoryPath) ? "" : $"{CATEGORY_FIELD_ID} == \"{option.CategoryPath}\"";
            if (option.SearchFilters?.Any() == true)
            {
                var escapedFilters = CumulusQueryBuilder.ConstructQuerystring(option.SearchFilters);
                // Joins the filter expression with && only when a category clause exists. With no
                // clause the empty slot trims away and only the filters remain.
                querystring += $" {(!string.IsNullOrWhiteSpace(querystring) ? "&&" : null)} {escapedFilters}".Trim();
            }

            var parameters = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("quicksearchstring", keywords),
                new KeyValuePair<string, string>("querystring", querystring)
            };

            // A zero or negative page size omits maxreturned, leaving the count to the service.
            if (option.SearchResultPageSize > 0)
                parameters.Add(new KeyValuePair<string, string>("maxreturned", option.SearchResultPageSize.ToString()));

            // A null or zero skip omits startindex, since a lifted comparison with null is false.
            if (skip > 0)
                parameters.Add(new KeyValuePair<string, string>("startindex", skip.ToString()));

            // The sort order is sent as its ToString text.
            if (option.SearchSortOrder != null)
                parameters.Add(new KeyValuePair<string, string>("sortby", option.SearchSortOrder.ToString()));

            AddDefaultAdditionalFieldsTo(parameters);
            parameters.Add(new KeyValuePair<string, string>("field", $"DynamicThumbnail:{DYNAMIC_THUMBNAIL_FIELD_ID}"));

            // The URL has the form metadata/search/<catalog>/<view>, relative to BaseAddress.
            var searchUrl = "metadata/search/" + Uri.EscapeUriString(catalog) + "/" + Settings.View;
            string content;

            // Only send and read failures are wrapped here, with the URL in the message. JSON
            // errors below propagate unwrapped.
            try
            {
                var response = await HttpClient.PostAsync(searchUrl, new FormUrlEncodedContent(parameters));
                content = await ReadAsEncodedStringAsync(response.Content);
            }
            catch (Exception ex)
            {
                throw new CumulusException("Cumulus search failed using URL: " + searchUrl, ex);
            }

            // Null JSON values are skipped, so defaults on the metadata objects survive.
            var searchResult = JsonConvert.DeserializeObject<SearchResultDto>(content, _jsonDeserializerSettings);

            var cumulusUrlBuilder = new CumulusUrlBuilder(Settings);

            //map with url generated baswed on data from search result
            var items = searchResult.Items?
                .Select(item =>
                {
                    // Keywords must be taken before Categories is replaced. The Where captures the
                    // original array, so the lazy keyword query still sees keyword entries. E.g.
                    // paths "$Keywords:Summer" and "Images:Logos" give keyword "Summer" and one
                    // remaining category.
                    item.Keywords = item.Categories.Where(c => c.Path.StartsWith("$Keywords:")).Select(c => c.Name);
                    item.Categories = item.Categories.Where(c => !c.Path.StartsWith("$Keywords:")).ToArray();
                    // Id arrives as text and must parse as a long, otherwise FormatException is
                    // thrown.
                    item.Thumbnail = cumulusUrlBuilder.GetThumbnailUrl(catalog, long.Parse(item.Id));
                    item.Provider = catalog;
                    return item;
                });
            // ToList runs the lazy Select once here, so each item is changed exactly once. A reply
            // without items gives an empty list.
            eventArgs.SearchResult = items?.ToList() ?? new List<CumulusImageMetaData>(0);

            // The result is read from the args, so a handler that replaces SearchResult changes
            // what the caller receives.
            OnSearchCompleted(eventArgs);
            return eventArgs.SearchResult;
        }

        /// <summary>
        /// Get metadata for a specific Cumulus asset
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<CumulusImageMetaData> GetMetaData(string catalog, long id)
        {
            if (string.IsNullOrWhiteSpace(catalog)) throw new ArgumentNullException(nameof(catalog), "No catalog specified");
            if (id < 1) throw new ArgumentException("Expected ID to be a positive integer", nameof(id));

            var parameters = new List<KeyValuePair<string, string>>();
            AddDefaultAdditionalFieldsTo(parameters);

            // Posts the default field list; the locale comes from settings.
            var response = await HttpClient.PostAsync($"metadata/getfieldvalues/{Uri.EscapeUriString(catalog)}/{Settings.View}/{id}?locale={Settings.Locale}", new FormUrlEncodedContent(parameters));

            var item = JsonConvert.DeserializeObject<CumulusImageMetaData>(await ReadAsEncodedStringAsync(response.Content), _jsonDeserializerSettings);
            // Categories is left unfiltered here, so keyword entries stay in it; SetMetaData
            // relies on that to find keywords to detach. Thumbnail is not set.
            item.Keywords = item.Categories.Where(c => c.Path.StartsWith("$Keywords:")).Select(c => c.Name);
            item.Provider = catalog;
            return item;
        }

        /// <summary>
        /// Retrieve information about a specific category
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="categoryPath"></param>
        /// <param name="levels"></param>
        /// <returns></returns>
        public async Task<CumulusCategory> GetCategory(string catalog, string categoryPath = null, int levels = 1)
        {
            if (string.IsNullOrWhiteSpace(catalog)) throw new ArgumentNullException(nameof(catalog), "No catalog specified");

            // A null categoryPath sends an empty path parameter, and levels is passed through as
            // the requested depth.
            var url = $"metadata/getcategories/{Uri.EscapeUriString(catalog)}/categories/{Settings.View}/categories?locale={Settings.Locale}&path={categoryPath}&levels={levels}";
            var response = await HttpClient.PostAsync(url, null);
            // Uses default deserializer settings, unlike the metadata calls.
            var category = JsonConvert.DeserializeObject<CumulusCategory>(await ReadAsEncodedStringAsync(response.Content));

            // Assigns colon-joined paths down the tree, starting from the requested path.
            Populate(category, categoryPath);

            return category;
        }

        /// <summary>
        /// Recursively sets CategoryPath: the node gets path, and each child gets the parent path
        /// plus ":" plus its name. E.g. "Images" leads to child "Images:Logos", then grandchild
        /// "Images:Logos:Old".
        /// </summary>
        internal static void Populate(CumulusCategory categoryFromApi, string path)
        {
            categoryFromApi.CategoryPath = path;
            // Recursion stops at nodes flagged as having no subcategories or holding an empty
            // list.
            if (categoryFromApi.HasSubCategories && categoryFromApi.SubCategories.Any())
            {
                foreach (var subCategory in categoryFromApi.SubCategories)
                {
                    Populate(subCategory, (categoryFromApi.CategoryPath + ":" + subCategory.CategoryName).Trim());
                }
            }
        }
        /// <summary>
        /// Save metadata
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public async Task<long> SetMetaData(CumulusImageUploadSettings metadata)
        {
            // Option, category path, name and catalog are required before the Saving event runs.
            if (metadata == null || metadata.Option == null || string.IsNullOrWhiteSpace(metadata.Option.CategoryPath) || string.IsNullOrWhiteSpace(metadata.Name) || string.IsNullOrWhiteSpace(metadata.Catalog))
                throw new ArgumentException("Invalid image upload settings", nameof(metadata));

            var args = new CumulusUploadEventArgs
            {
                Catalog = metadata.Catalog,
                Option = metadata.Option,
                Description = metadata.Description,
                Notes = metadata.Notes,
                Keywords = metadata.Keywords,
                Name = metadata.Name,
                Copyright = metadata.Copyright
            };
            // Handlers may change any value on args, including Option. The copy below makes their
            // values the ones that are saved.
            OnSaving(args);

            //Update the upload settings with event results
            metadata.Catalog = args.Catalog;
            metadata.Option = args.Option;
            metadata.Description = args.Description;
            metadata.Notes = args.Notes;
            metadata.Copyright = args.Copyright;
            metadata.Keywords = args.Keywords;
            metadata.Name = args.Name;

            // Checked after the event, so it applies to any option a handler substituted.
            if (!metadata.Option.Capabilities.HasFlag(ImageProviderOptionCapability.UploadAndSaveToFixedPath))
                throw new ArgumentException("Category path is read-only", nameof(metadata.Option.CategoryPath));

            string modifiedAssetId;
            // An Id means update an existing record; without one, a new empty record is created
            // and its ID is taken from the reply.
            if (metadata.Id.HasValue)
            {
                modifiedAssetId = metadata.Id.Value.ToString();
                var update = new
                {
                    items = new[]
                    {
                        new Dictionary<string, object>
                        {
                            { "id", metadata.Id },
                            { $"{RECORD_NAME_FIELD_ID}:Name", metadata.Name },
                            { $"{NOTES_FIELD_ID}:Notes", metadata.Notes ?? "" },
                            { $"{DESCRIPTION_FIELD_ID}:Description", metadata.Description ?? ""},
                            { $"{COPYRIGHT_FIELD_ID}:Copyright", metadata.Copyright ?? ""}
                        }
                    }
                };

                //Update asset
                var jsonString = JsonConvert.SerializeObject(update);
                await HttpClient.PostAsync("metadata/setfieldvalues/" + Uri.EscapeUriString(metadata.Catalog), new StringContent(jsonString, Encoding.UTF8, "application/json"));

                // Rereads the record after the update, so its currently attached keyword
                // categories, still present in Categories, can be compared with the wanted list.
                var savedMetaData = await GetMetaData(metadata.Catalog, metadata.Id.Value);
                //remove any keywords that not longer should be attached
                IEnumerable<string> removedKeywordIds = savedMetaData.Categories.Where(c => c.Path.StartsWith("$Keywords:") && (metadata.Keywords == null || !metadata.Keywords.Contains(c.Name)))
                    .Select(removedKeyword => $"categoryid={removedKeyword.Id}");
                // A keyword is detached when it is absent from the new list, or in every case when
                // Keywords is null. E.g. saved A,B and new B,C detach only A, as categoryid=<A's
                // id>. The name comparison is case-sensitive.
                if (removedKeywordIds.Any())
                {
                    await HttpClient.PostAsync($"metadata/detachfromcategories/{Uri.EscapeUriString(metadata.Catalog)}/{metadata.Id}?{string.Join("&", removedKeywordIds)}", null);
                }

                //attach keywords
                if (metadata.Keywords?.Any() == true)
                {
                    // Every wanted keyword is assigned by path, including ones already attached,
                    // e.g. path=$Keywords:B&path=$Keywords:C.
                    var keywordPaths = string.Join("&", metadata.Keywords.Select(keyword => "path=$Keywords:" + Uri.EscapeDataString(keyword)));
                    await HttpClient.PostAsync("metadata/assigntocategories/" + Uri.EscapeUriString(metadata.Catalog) + $"/{modifiedAssetId}?{keywordPaths}", null);
                }

                // The option's category path is assigned last, whether or not the keywords
                // changed.
                await HttpClient.PostAsync("metadata/assigntocategories/" + Uri.EscapeUriString(metadata.Catalog) + $"/{modifiedAssetId}?path={Uri.EscapeDataString(metadata.Option.CategoryPath)}", null);

                // The ID to return is taken from the reread record and checked below, like a newly
                // created one.
                modifiedAssetId = savedMetaData.Id;
            }
            else
            {
                //Create a placeholder
                string jsonString;
                // Only the create call and the reading of its reply are wrapped. A reply without a
                // usable Id fails at the check below.
                try
                {
                    var response = await HttpClient.PostAsync("metadata/createitem/" + Uri.EscapeUriString(metadata.Catalog), null);
                    jsonString = await ReadAsEncodedStringAsync(response.Content);
                }
                catch (Exception ex)
                {
                    throw new CumulusException("Failed creating Cumulus asset", ex);
                }

                var newAsset = JsonConvert.DeserializeObject<CumulusImageMetaData>(jsonString, _jsonDeserializerSettings);
                modifiedAssetId = newAsset.Id;
            }

            // Covers both branches: a missing, non-numeric or non-positive ID ends in
            // CumulusException.
            if (!long.TryParse(modifiedAssetId, out var id) || id < 1)
            {
                //Something must have gone wrong, as not ID set
                throw new CumulusException("Failed to save Cumulus asset");
            }

            return id;
        }

        /// <summary>
        /// Shared by the metadata calls: null JSON values leave properties untouched and unknown
        /// members are ignored. As a static field it is initialized before any instance uses it.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonDeserializerSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// A file download wrapper that doesn't require credentials to resolve
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<byte[]> DownloadImage(string catalog, long id,
            int? size = null, int? maxsize = null,
            int? width = null, int? height = null, int? left = null, int? top = null,
            string format = null, int? quality = null,
            string cacheControl = null)
        {
            // Builds an absolute image URL, then keeps only its path and query, so the request
            // goes through HttpClient with its authorization header.
            var imageUrl = new CumulusUrlBuilder(Settings).GetImageUrl(catalog, id, size, maxsize, width, height, left, top, format, quality, cacheControl);
            var uri = new Uri(imageUrl);
            // The path starts with a slash, so it resolves against the host root of BaseAddress
            // rather than its path.
            return await DownloadImage(uri.PathAndQuery);
        }

        /// <summary>
        /// A file download wrapper that doesn't require credentials to resolve
        /// </summary>
        /// <param name="imageUrl"></param>
        /// <returns></returns>
        public async Task<byte[]> DownloadImage(string imageUrl)
        {
            // A relative URL resolves against BaseAddress, and the body bytes are returned as
            // read.
            var response = await HttpClient.GetAsync(imageUrl);
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Upload an image to Cumulus
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public async Task<CumulusImageMetaData> UploadImage(IImageProviderAssetData imageData, CumulusImageUploadSettings settings)
        {
            // A null imageData or an empty byte array is rejected; Bytes itself must not be null.
            if (imageData == null || imageData.Bytes.Length == 0)
                throw new ArgumentException("No image data", nameof(imageData));

            // A MaxUploadSize of zero or less disables the limit; e.g. a limit of 1000 rejects a
            // 1001-byte file.
            if (Settings.MaxUploadSize > 0 && imageData.Bytes.Length > Settings.MaxUploadSize)
            {
                throw new CumulusException("File exceeds maximum allowed size for Cumulus");
            }

            AssetImportDto result;
            try
            {
                // The multipart parts are the file name, the file bytes with their MIME type, and
                // the JSON fields part built below.
                var parameters = new Dictionary<string, object>
                {
                    { "filename", settings.Name },
                    { "file", new FormUpload.FileParameter(imageData.Bytes, settings.Name, imageData.MimeType) }
                };
                // Uses the same field keys as the metadata update, as a flat object, with nulls
                // sent as empty strings.
                var jsonString = JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                         { $"{RECORD_NAME_FIELD_ID}:Name", settings.Name },
                         { $"{NOTES_FIELD_ID}:Notes", settings.Notes ?? "" },
                         { $"{DESCRIPTION_FIELD_ID}:Description", settings.Description ?? ""},
                         { $"{COPYRIGHT_FIELD_ID}:Copyright", settings.Copyright ?? ""}
                    });
                // The import uses FormUpload with a full URL: BaseAddress, which ends in a slash,
                // plus asset/import/<catalog>. It also passes the full "Basic <token>" header
                // value and the configured proxy.
                parameters.Add("fields", jsonString);

                //For now we need to use the custom HttpClient here
                var response = FormUpload.MultipartFormDataPost($"{HttpClient.BaseAddress}asset/import/{Uri.EscapeUriString(settings.Catalog)}", "EpiserverAdaptiveImages", parameters, HttpClient.DefaultRequestHeaders.GetValues("Authorization").FirstOrDefault(), _proxy);
                // The response is read synchronously and closed before its JSON is parsed.
                var json = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                result = JsonConvert.DeserializeObject<AssetImportDto>(json);
                // An Id of 0 throws inside the try, so callers see it as the inner exception of
                // the wrapping CumulusException.
                if (result?.Id == 0)
                    throw new CumulusException("Failed to upload image, no ID received");

                //OPTIONAL(ish) - we could do this via setting "import profiles" in the Cumulus client instead
                if (settings.Keywords?.Any() == true)
                {
                    // All keywords are attached in one call as repeated path=$Keywords:<keyword>
                    // parameters, each keyword escaped for the query.
                    var keywordPaths = string.Join("&", settings.Keywords.Select(keyword => "path=$Keywords:" + Uri.EscapeDataString(keyword)));
                    await HttpClient.PostAsync($"metadata/assigntocategories/{Uri.EscapeUriString(settings.Catalog)}/{result.Id}?{keywordPaths}", null);
                }

                // The category path from settings.Option is assigned after the keywords, so Option
                // must be set.
                await HttpClient.PostAsync($"metadata/assigntocategories/{Uri.EscapeUriString(settings.Catalog)}/{result.Id}?path={Uri.EscapeDataString(settings.Option.CategoryPath ?? "")}", null);

            }
            catch (Exception ex)
            {
                // Any failure in the import, keyword or category steps, including the no-ID case,
                // is rethrown with this message.
                throw new CumulusException("Failed updating Cumulus asset with uploaded image", ex);
            }

            // Rereads the new asset so the caller gets the service's stored metadata with Keywords
            // split out.
            return await GetMetaData(settings.Catalog, result.Id);
        }

        /// <summary>
        /// Set once in the constructor with the base address and authorization. Every method except
        /// the upload sends through it.
        /// </summary>
        internal HttpClient HttpClient { get; }

        public void Dispose()
        {
            // Disposing the client also disposes the handler it owns.
            HttpClient?.Dispose();
        }
    }
}
