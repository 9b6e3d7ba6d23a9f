/*
 * Stands in for the add-on's provider registry: providers are registered under their names and
 * resolved by name; an unknown name resolves to null.
 */
using System.Collections.Concurrent;

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public class ImageProviderFactory
    {
        private readonly ConcurrentDictionary<string, IImageProvider> _providers = new ConcurrentDictionary<string, IImageProvider>();

        public static ImageProviderFactory Instance { get; } = new ImageProviderFactory();

        /// <summary>
        /// A provider registered under a name already taken replaces the earlier one.
        /// </summary>
        public void Register(IImageProvider provider)
        {
            _providers[provider.Name] = provider;
        }

        public IImageProvider Resolve(string name)
        {
            IImageProvider provider;
            return name != null && _providers.TryGetValue(name, out provider) ? provider : null;
        }
    }
}
