/*
 * Starts the built stand-in catalog server (stubs/CumulusServer) on a free loopback port for the
 * test run, and stops it at the end. Each test works in a catalog of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using BrivoTra.Episerver.AdaptiveImages.Providers;
using Xunit;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Tests
{
    /// <summary>
    /// Every test class marked [Collection("catalog")] shares one fixture instance, so the server
    /// process starts once for all of them, and xUnit runs the tests of one collection one after
    /// another rather than in parallel.
    /// </summary>
    [CollectionDefinition("catalog")]
    public class CatalogCollection : ICollectionFixture<CatalogServerFixture>
    {
    }

    public class CatalogServerFixture : IDisposable
    {
        /// <summary>
        /// A 40 x 30 PNG.
        /// </summary>
        public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAACgAAAAeCAIAAADRv8uKAAAAKElEQVR42u3NsQ0AAAjAoP7/tJ6hAwk7TZ1ILBaLxWKxWCwWi8V/4wU+nauNixxYhAAAAABJRU5ErkJggg==");

        /// <summary>
        /// The server process, owned by the fixture from construction until Dispose kills it.
        /// </summary>
        private readonly Process _server;

        public CatalogServerFixture()
        {
            // Binding to port 0 makes the operating system choose a free loopback port; the
            // listener is stopped straight away so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseAddress = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();

            // Walks up from the test output directory until it reaches a directory that holds
            // "stubs", which is taken as the repository root.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
                root = root.Parent;
            // Takes the first CumulusServer.dll found anywhere under the server's bin folder;
            // First throws InvalidOperationException when the server has not been built.
            var server = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "CumulusServer", "bin"), "CumulusServer.dll", SearchOption.AllDirectories).First();
            // The server is started with the credentials editor/secret, which are the defaults
            // that Provider passes, so a provider built with another password is refused.
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls {BaseAddress} --CumulusUser editor --CumulusPassword secret") { UseShellExecute = false });

            // Polls until the server accepts a connection: attempts 0 to 99 sleep 200 ms after
            // each failure, about 20 seconds in all; at attempt 100 the filter is false, so the
            // SocketException escapes and the fixture fails.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // A successful connect is the only readiness signal; the connection is closed
                    // at once and the loop exits.
                    using (var client = new TcpClient("127.0.0.1", new Uri(BaseAddress).Port))
                        break;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string BaseAddress { get; }

        /// <summary>
        /// A provider for a new catalog, with one option that may search blank and save, as the
        /// add-on would set it up.
        /// </summary>
        public CumulusImageProvider Provider(string name = "dam", string password = "secret", int maxUploadSize = 0)
        {
            // Each call gets a catalog named "Images " plus a 32-digit hex GUID, so tests never
            // see each other's records; the space in the name is why later assertions escape it as
            // %20.
            var settings = new CumulusSettings { ApiBaseAddress = BaseAddress, Catalog = "Images " + Guid.NewGuid().ToString("N"), AuthenticationUsername = "editor", AuthenticationPassword = password, MaxUploadSize = maxUploadSize };
            var provider = new CumulusImageProvider(name, "Images", settings);
            provider.Options.Add(new CumulusProviderOption("$Categories:Web:Shapes", "Shapes", ImageProviderOptionCapability.SearchWithEmptyKeywords | ImageProviderOptionCapability.UploadAndSaveToFixedPath, 20));
            return provider;
        }

        public static IImageProviderAsset Upload(CumulusImageProvider provider, string name, string description = null, params string[] keywords)
        {
            return provider.Upload(new ImageProviderAsset { Name = name, Description = description, Copyright = "BrivoTra", Keywords = keywords },
                                   new ImageProviderAssetData { Bytes = Png, MimeType = "image/png" }, provider.Options);
        }

        public void Dispose()
        {
            // Runs once, after the last test in the collection, and ends the server process.
            _server.Kill();
            _server.Dispose();
        }
    }
}
