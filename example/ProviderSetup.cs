/*
 * Does the add-on's part in starting the provider: reads the Cumulus settings and one option from
 * appSettings, creates the provider, adds the option and registers the provider with
 * ImageProviderFactory. The stand-in site (stubs/Site) compiles this file too.
 */
using System.Collections.Specialized;

using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Example
{
    public static class ProviderSetup
    {
        /// <summary>
        /// A misconfigured provider throws ConfigurationErrorsException.
        /// </summary>
        public static CumulusImageProvider Register(NameValueCollection appSettings)
        {
            var settings = new CumulusSettings
            {
                ApiBaseAddress = appSettings["Cumulus.ApiBaseAddress"],
                Catalog = appSettings["Cumulus.Catalog"],
                AuthenticationUsername = appSettings["Cumulus.AuthenticationUsername"],
                AuthenticationPassword = appSettings["Cumulus.AuthenticationPassword"],
                AuthenticationHeader = appSettings["Cumulus.AuthenticationHeader"],
                MaxUploadSize = int.Parse(appSettings["Cumulus.MaxUploadSize"]),
                View = appSettings["Cumulus.View"],
                Locale = appSettings["Cumulus.Locale"],
                ProxyUrl = appSettings["Cumulus.ProxyUrl"]
            };

            var provider = new CumulusImageProvider(appSettings["Provider.Name"], appSettings["Provider.DisplayName"], settings);
            provider.Options.Add(new CumulusProviderOption(appSettings["Option.CategoryPath"], appSettings["Option.DisplayName"],
                                                           ImageProviderOptionCapability.SearchWithEmptyKeywords | ImageProviderOptionCapability.UploadAndSaveToFixedPath,
                                                           int.Parse(appSettings["Option.PageSize"])));
            ImageProviderFactory.Instance.Register(provider);

            return provider;
        }
    }
}
