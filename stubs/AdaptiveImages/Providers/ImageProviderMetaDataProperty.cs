/*
 * Stands in for the add-on's list of metadata that a provider asks for on upload.
 */
using System;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    [Flags]
    public enum ImageProviderMetaDataProperty
    {
        Keywords = 1,
        Name = 2,
        Description = 4,
        Copyright = 8
    }
}
