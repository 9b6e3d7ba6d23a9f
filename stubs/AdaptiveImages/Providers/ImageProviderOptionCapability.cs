/*
 * Stands in for the add-on's option capabilities.
 */
using System;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    [Flags]
    public enum ImageProviderOptionCapability
    {
        /// <summary>
        /// A search with blank keywords lists every image instead of none.
        /// </summary>
        SearchWithEmptyKeywords = 1,
        /// <summary>
        /// Images may be uploaded to, and saved in, the option's fixed path.
        /// </summary>
        UploadAndSaveToFixedPath = 2
    }
}
