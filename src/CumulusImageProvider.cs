/*
 * Adapts the catalog to the image provider interface. The constructors validate the settings. Each
 * public operation parses the string id as a number, calls the catalog client synchronously
 * through AsyncUtil.RunSync, and returns shared asset types with this provider's name and a
 * thumbnail address filled in. The client is created lazily from the stored settings and then
 * reused. Search, Update and Upload take their catalog behaviour from a supplied
 * CumulusProviderOption. Update re-reads the saved record through Get, so callers receive the same
 * shape Get returns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

using BrivoTra.Episerver.AdaptiveImages.Helpers;
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusImageProvider : IImageProvider
    {

        #region Data

        /// <summary>
        /// Kept from construction; it supplies the catalog name for every request and is the source
        /// for the lazily built client.
        /// </summary>
        private CumulusSettings _cumulusSettings;

        /// <summary>
        /// Lazy loaded client
        /// </summary>
        private CumulusClient _cumulusClient;
        
        #endregion Data

        #region Ctor

        /// <summary>
        /// Checks the constructor arguments before any state is set, so a misconfigured provider
        /// fails at construction with a configuration error rather than on its first request.
        /// Authentication passes with either a header or both a username and a password. A proxy
        /// URL is optional but must parse as an absolute URI when given. The display name is typed
        /// as object so the string and delegate constructors share one null check.
        /// </summary>
        private static void ThrowIfInvalid(string providerName, object displayName, CumulusSettings settings)
        {
            if (string.IsNullOrWhiteSpace(providerName))
                throw new ConfigurationErrorsException("No provider name specified");

            if (displayName == null)
                throw new ConfigurationErrorsException("No provider display name specified");

            if (settings == null)
                throw new ConfigurationErrorsException("No Cumulus settings specified");

            if (string.IsNullOrWhiteSpace(settings.Catalog))
                throw new ConfigurationErrorsException("Cumulus settings did not specify a catalog name");

            if (string.IsNullOrWhiteSpace(settings.ApiBaseAddress))
                throw new ConfigurationErrorsException("Cumulus settings did not specify an API base address");

            if (string.IsNullOrWhiteSpace(settings.AuthenticationHeader) &&
                (string.IsNullOrWhiteSpace(settings.AuthenticationUsername) ||
                string.IsNullOrWhiteSpace(settings.AuthenticationPassword)))
            {
                throw new ConfigurationErrorsException("Cumulus settings did not specify authentication credentials. " +
                                                       "Either header or username/password must be specified.");
            }

            if (!string.IsNullOrWhiteSpace(settings.ProxyUrl) &&
                !Uri.TryCreate(settings.ProxyUrl, UriKind.Absolute, out _))
            {
                throw new ConfigurationErrorsException("A proxy URL was specified, but it does not appear to be " +
                                                       "a valid absolute URI.");
            }
        }

        /// <summary>
        /// Create an instance of a Cumulus provider
        /// </summary>
        /// <param name="providerName">Name used to identify the provider</param>
        /// <param name="displayName">Name shown to users</param>
        public CumulusImageProvider(string providerName, Func<string> displayName, CumulusSettings settings)
        {
            ThrowIfInvalid(providerName, displayName, settings);

            this.Name = providerName;
            this.GetDisplayName = displayName;
            if (displayName == null)
            {
                DisplayName = providerName;
            }

            _cumulusSettings = settings;

            Options = new List<IImageProviderOption>();
        }

        /// <summary>
        /// Create an instance of a Cumulus provider
        /// </summary>
        /// <param name="providerName">Name used to identify the provider</param>
        /// <param name="displayName">Name shown to users</param>
        public CumulusImageProvider(string providerName, string displayName, CumulusSettings settings)
        {
            ThrowIfInvalid(providerName, displayName, settings);

            Name = providerName;
            // A display name that is empty or whitespace falls back to the provider name; a null
            // one has already been rejected by ThrowIfInvalid.
            DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : providerName;

            _cumulusSettings = settings;

            Options = new List<IImageProviderOption>();
        }

        #endregion Ctor

        #region Properties

        /// <summary>
        /// Gets the name used to identify the provider.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the name shown to users.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // When a display name delegate is set, it takes precedence over the stored string
                // and is evaluated on every read.
                if (GetDisplayName != null)
                    return GetDisplayName();

                return _displayName;
            }
            set { _displayName = value; }
        }
        private string _displayName;
        /// <summary>
        /// Gets the delegate used to return the display name
        /// </summary>
        public Func<string> GetDisplayName { get; set; }

        /// <summary>
        /// Get the Cumulus settings for this provider instance
        /// </summary>
        public CumulusSettings Settings
        {
            get { return _cumulusSettings; }
        }

        /// <summary>
        /// Get the Cumulus client instance for this provider instance
        /// </summary>
        public CumulusClient CumulusClient
        {
            // Created on first access from the stored settings and reused for the rest of this
            // provider instance's life.
            get { return _cumulusClient ?? (_cumulusClient = new CumulusClient(Settings)); }
        }

        /// <summary>
        /// Gets metadata properties that the provider need to be provided as a part of uploading an image.
        /// </summary>
        public ImageProviderMetaDataProperty MetadataProperties
        {
            get { return ImageProviderMetaDataProperty.Keywords | ImageProviderMetaDataProperty.Name | ImageProviderMetaDataProperty.Description | ImageProviderMetaDataProperty.Copyright; }
        }

        /// <summary>
        /// Get options available from Cumulus
        /// </summary>
        public IList<IImageProviderOption> Options { get; private set; }

        #endregion Properties

        #region Methods

        public IImageProviderAssetData Download(string id)
        {
            long numericalId;
            // Only ids that parse as a long are accepted. The bytes are fetched synchronously from
            // the configured catalog and returned labelled image/jpg.
            if (!long.TryParse(id, out numericalId))
                throw new ArgumentException("Invalid Cumulus ID", "id");

            byte[] buffer = AsyncUtil.RunSync(() => CumulusClient.DownloadImage(_cumulusSettings.Catalog, numericalId));

            return new ImageProviderAssetData { Bytes = buffer, MimeType = "image/jpg" };
        }

        public IImageProviderAsset Get(string id)
        {
            long numericalId;
            if (!long.TryParse(id, out numericalId))
                throw new ArgumentException("Invalid Cumulus ID", "id");

            var metadata = AsyncUtil.RunSync(() => CumulusClient.GetMetaData(Settings.Catalog, numericalId));
            // A record without a name takes its record name, or its asset name when the record
            // name is blank too, so the editor has a label to show.
            if (string.IsNullOrWhiteSpace(metadata.Name))
                metadata.Name = !string.IsNullOrWhiteSpace(metadata.RecordName) ? metadata.RecordName : metadata.AssetName;

            metadata.Provider = this.Name;
            // Points at the site's own thumbnail route, built by GetThumbnailUrl, rather than at
            // the catalog.
            metadata.Thumbnail = GetThumbnailUrl(metadata.Id);

            return metadata;
        }

        public IEnumerable<IImageProviderAsset> Search(string criteria, IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null)
        {
            // Options of other types are ignored. When several Cumulus options remain the last one
            // wins, and having none throws.
            var cumulusOptions = options?.OfType<CumulusProviderOption>();
            if (cumulusOptions == null || !cumulusOptions.Any())
                throw new CumulusException("No provider option specified for search");

            var option = cumulusOptions.Last();

            // Converts the one-based page number to zero-based, treating null, zero and negative
            // pages as the first page. With page 3 and a page size of 20, the page becomes 2 and
            // 40 items are skipped. If the option has no page size, itemsToSkip is null.
            searchResultPage = Math.Max(1, searchResultPage ?? 1) - 1;
            var itemsToSkip = searchResultPage * option.SearchResultPageSize;

            // Search via Cumulus
            IList<CumulusImageMetaData> searchResult
                = AsyncUtil.RunSync(() => CumulusClient.Search(criteria, Settings.Catalog, option,
                                                               itemsToSkip));
            // Each result becomes a CumulusImageProviderAsset named from its record name, without
            // the fallback Get applies. An embedded thumbnail becomes a data URI, saving a
            // request; otherwise the local thumbnail route is used. The projection is lazy and
            // runs when the caller enumerates it.
            return
                searchResult.Select(
                                  x =>
                                  new CumulusImageProviderAsset
                                  {
                                      Filename = x.Filename,
                                      Filesize = x.Filesize,
                                      Height = x.Height,
                                      Width = x.Width,
                                      Id = x.Id,
                                      Name = x.RecordName,
                                      Provider = this.Name,
                                      Notes = x.Notes,
                                      Description = x.Description,
                                      Copyright = x.Copyright,
                                      Keywords = x.Keywords,
                                      Thumbnail =
                                  !string.IsNullOrWhiteSpace(x?.ThumbnailData?.Data)
                                    ? "data:image/jpg;base64," + x.ThumbnailData.Data
                                    : GetThumbnailUrl(x.Id)
                                  });
        }

        private string GetThumbnailUrl(string id)
        {
            // Builds a site-relative address with the catalog path-encoded: provider "dam",
            // catalog "My Images" and id 42 yield
            // /CumulusImageProvider/Thumbnail/dam/My%20Images/42/150.
            return string.Format("/{0}/Thumbnail/{1}/{2}/{3}/150", "CumulusImageProvider", Name, HttpUtility.UrlPathEncode(_cumulusSettings.Catalog), id);
        }

        public IImageProviderAsset Update(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = null)
        {
            // These checks run before the try block, so their failures reach the caller as
            // ArgumentException without wrapping.
            if (string.IsNullOrWhiteSpace(metadata.Id))
                throw new ArgumentException("Missing image identifier", "Id");
            if (string.IsNullOrWhiteSpace(metadata.Provider))
                throw new ArgumentException("Invalid image provider", "Provider");

            // Only the last option is inspected; if it is not a CumulusProviderOption the call
            // fails even when an earlier option is one.
            CumulusProviderOption option = options?.LastOrDefault() as CumulusProviderOption;
            if (option == null)
                throw new ArgumentException("Invalid provider option(s)", "options");

            // Any failure inside this block is rethrown as CumulusException with the original as
            // inner exception. That includes a non-numeric id, a failed save or a failed re-read.
            try
            {
                long numericalId;
                if (!long.TryParse(metadata.Id, out numericalId))
                    throw new ArgumentException("Invalid image identifier", "Id");

                var uploadSettings = new CumulusImageUploadSettings
                {
                    Id = numericalId,
                    Catalog = _cumulusSettings.Catalog,
                    Description = metadata.Description,
                    Copyright = metadata.Copyright
                };
                // Null keywords replace the empty list created by the settings constructor with
                // null.
                uploadSettings.Keywords = metadata.Keywords?.ToList();
                uploadSettings.Name = metadata.Name;
                uploadSettings.Option = option;
                uploadSettings.Notes = null;
                
                var saveMetadataResult = AsyncUtil.RunSync(() => CumulusClient.SetMetaData(uploadSettings));

                // The value returned by the save is turned back into a string id and read again
                // through Get. The result therefore carries the stored values plus the name
                // fallback, provider and thumbnail.
                return Get(saveMetadataResult.ToString());
            }
            catch (Exception ex)
            {
                throw new CumulusException("Failed to save image metadata", ex);
            }
        }

        public IImageProviderAsset Upload(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = null)
        {
            // Only the last option is considered. A missing one throws ArgumentNullException, and
            // a non-Cumulus one throws ArgumentException.
            var currentOption = options?.LastOrDefault();
            if (currentOption == null)
                throw new ArgumentNullException("currentOption", "Provider option is required");

            var cumulusOption = currentOption as CumulusProviderOption;
            if (cumulusOption == null)
                throw new ArgumentException("Invalid provider option", "currentOption");

            // Unlike Update, no Id is set here, and the catalog comes from the provider settings
            // rather than from the option.
            var uploadSettings = new CumulusImageUploadSettings
            {
                Catalog = _cumulusSettings.Catalog,
                Description = metadata.Description,
                Copyright = metadata.Copyright
            };

            uploadSettings.Keywords = metadata.Keywords?.ToList();
            uploadSettings.Name = metadata.Name;
            uploadSettings.Option = cumulusOption;

            var metadataFromCumulus =
                AsyncUtil.RunSync(() => CumulusClient.UploadImage(payload, uploadSettings));

            // Stamped like Get's result with this provider's name and the local thumbnail route,
            // but without the name fallback.
            metadataFromCumulus.Provider = this.Name;
            metadataFromCumulus.Thumbnail = GetThumbnailUrl(metadataFromCumulus.Id);

            return metadataFromCumulus;
        }

        #endregion Methods

    }
}
