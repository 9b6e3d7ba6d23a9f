/*
 * Stands in for the add-on's image provider contract: what the editor's image dialog calls on a
 * provider to search, read, save, upload and download images.
 */
using System.Collections.Generic;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public interface IImageProvider
    {
        /// <summary>
        /// The name that ImageProviderFactory resolves the provider by.
        /// </summary>
        string Name { get; }

        string DisplayName { get; }

        ImageProviderMetaDataProperty MetadataProperties { get; }

        IList<IImageProviderOption> Options { get; }

        IImageProviderAssetData Download(string id);

        IImageProviderAsset Get(string id);

        IEnumerable<IImageProviderAsset> Search(string criteria, IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null);

        IImageProviderAsset Update(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = null);

        IImageProviderAsset Upload(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = null);
    }
}
