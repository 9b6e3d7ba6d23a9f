/*
 * Stands in for the add-on's provider option contract: one place a provider searches and saves in.
 */
using System.Collections.Generic;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public interface IImageProviderOption
    {
        string Id { get; set; }

        string DisplayName { get; set; }

        ImageProviderOptionCapability Capabilities { get; set; }

        IList<IImageProviderOption> Children { get; set; }
    }
}
