/*
 * Does the add-on's part for the provider, as the editor's image dialog would: starts the provider
 * from App.config through ProviderSetup, then runs one command against it and prints what comes
 * back. An error prints its message and its inner messages and exits non-zero.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;

using BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters;
using BrivoTra.Episerver.AdaptiveImages.Helpers;
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Example
{
    /// <summary>
    /// Builds the provider once per run, then hands the first argument to one provider call and
    /// reads each positional argument through Argument, so a missing one throws with the usage
    /// text. Search sends a clone of the first option with the --sort and --filter flags added.
    /// Update and upload take their trailing metadata from SetOptionalMetadata. The categories and
    /// url commands go around the provider's own methods and call its CumulusClient and a
    /// CumulusUrlBuilder directly. An unknown or missing command returns 2 and any exception
    /// returns 1.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"Commands:
  search <text> [page] [--sort GUID[:descending]] [--filter GUID Condition value]...
  get <id>
  update <id> <name> [description] [copyright] [keywords,comma,separated]
  upload <file> <name> [description] [copyright] [keywords,comma,separated]
  download <id> <out-file>
  categories [path] [levels]
  url <id> [maxsize]";

        public static int Main(string[] args)
        {
            try
            {
                var provider = ProviderSetup.Register(ConfigurationManager.AppSettings);
                // ProviderSetup.Register adds a CumulusProviderOption to Options; this cast throws
                // InvalidCastException if the first option is of another type.
                var option = (CumulusProviderOption)provider.Options[0];

                switch (args.FirstOrDefault())
                {
                    case "search":
                        // The page is the first argument after the text, read only up to the first
                        // "--" token, so it must come before any flag: "search cat 3 --sort G"
                        // gives page 3, and "search cat --sort G" gives FirstOrDefault's 0, not
                        // null. A page that is not a number throws FormatException and exits with
                        // 1.
                        var hits = provider.Search(Argument(args, 1, "text"), new[] { SearchOption(option, args) }, args.Skip(2).TakeWhile(a => !a.StartsWith("--")).Select(int.Parse).FirstOrDefault()).ToList();
                        hits.ForEach(Print);
                        Console.WriteLine($"{hits.Count} found");
                        break;
                    case "get":
                        Print(provider.Get(Argument(args, 1, "id")));
                        break;
                    case "update":
                        // The asset is read first, so fields that no argument sets keep the values
                        // Get returned when the whole asset is sent back.
                        var asset = provider.Get(Argument(args, 1, "id"));
                        asset.Name = Argument(args, 2, "name");
                        SetOptionalMetadata(asset, args, 3);
                        Print(provider.Update(asset, provider.Options));
                        break;
                    case "upload":
                        var file = Argument(args, 1, "file");
                        var upload = new ImageProviderAsset { Name = Argument(args, 2, "name") };
                        SetOptionalMetadata(upload, args, 3);
                        // The MIME type comes from the file's extension, not from its bytes.
                        var payload = new ImageProviderAssetData { Bytes = File.ReadAllBytes(file), MimeType = MimeMapping.GetMimeMapping(file) };
                        Print(provider.Upload(upload, payload, provider.Options));
                        break;
                    case "download":
                        var data = provider.Download(Argument(args, 1, "id"));
                        File.WriteAllBytes(Argument(args, 2, "out-file"), data.Bytes);
                        // Argument has already checked args[2], so indexing it here cannot fail.
                        Console.WriteLine($"{data.Bytes.Length} bytes ({data.MimeType}) written to {args[2]}");
                        break;
                    case "categories":
                        // Levels is the third argument, so giving it needs a path in position 1;
                        // with no path, ElementAtOrDefault passes null.
                        var levels = args.Length > 2 ? int.Parse(args[2]) : 1;
                        // RunSync blocks until the client's asynchronous category call completes
                        // and returns its result.
                        Print(AsyncUtil.RunSync(() => provider.CumulusClient.GetCategory(provider.Settings.Catalog, args.ElementAtOrDefault(1), levels)), "");
                        break;
                    case "url":
                        var urlBuilder = new CumulusUrlBuilder(provider.Settings);
                        Console.WriteLine($"image:     {urlBuilder.GetImageUrl(provider.Settings.Catalog, Argument(args, 1, "id"))}");
                        // The id was checked by Argument on the line above, but it is parsed as a
                        // long only here, so a non-numeric id throws after the image line has
                        // already printed. Maxsize is null when it is not given.
                        Console.WriteLine($"thumbnail: {urlBuilder.GetThumbnailUrl(provider.Settings.Catalog, long.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : (int?)null)}");
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        // Exit code 2 marks a usage error, apart from the 1 returned for failures.
                        return 2;
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Prints from the outer exception inward, so the message of the deepest cause
                // comes last.
                for (var error = ex; error != null; error = error.InnerException)
                    Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns the argument at the index, or throws ArgumentException with the usage text,
        /// which Main prints and turns into exit code 1.
        /// </summary>
        private static string Argument(string[] args, int index, string name)
        {
            if (args.Length <= index)
                throw new ArgumentException($"Missing <{name}>{Environment.NewLine}{Usage}");
            return args[index];
        }

        /// <summary>
        /// Description, copyright and comma-separated keywords, each taken where it is given.
        /// </summary>
        private static void SetOptionalMetadata(IImageProviderAsset asset, string[] args, int index)
        {
            if (args.Length > index)
                asset.Description = args[index];
            if (args.Length > index + 1)
                asset.Copyright = args[index + 1];
            // For example, "a, b,,c" gives a, b and c. A blank entry such as " " is not empty, so
            // it survives the split and trims to "".
            if (args.Length > index + 2)
                asset.Keywords = args[index + 2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).ToList();
        }

        /// <summary>
        /// A clone of the option, carrying the --sort order and each --filter.
        /// </summary>
        private static CumulusProviderOption SearchOption(CumulusProviderOption option, string[] args)
        {
            var searchOption = option.Clone();
            // Starts after the command and the text. A page number or any token that is not a flag
            // is passed over, and a later --sort replaces an earlier one.
            for (var i = 2; i < args.Length; i++)
            {
                if (args[i] == "--sort")
                {
                    // The ++i consumes the value. "G:descending" sorts descending, while any other
                    // suffix, or none, sorts ascending.
                    var sort = Argument(args, ++i, "GUID[:descending]").Split(':');
                    searchOption.SearchSortOrder = new CumulusFieldSortOrder(new CumulusField(sort[0]), sort.ElementAtOrDefault(1) == "descending" ? CumulusFieldSortOrder.SortOrder.Descending : CumulusFieldSortOrder.SortOrder.Ascending);
                }
                else if (args[i] == "--filter")
                {
                    var field = new CumulusField(Argument(args, i + 1, "GUID"));
                    // The condition name is matched without regard to case; an unknown name throws
                    // ArgumentException.
                    var condition = (CumulusFieldFilter.FilterCondition)Enum.Parse(typeof(CumulusFieldFilter.FilterCondition), Argument(args, i + 2, "Condition"), true);
                    searchOption.SearchFilters.Add(new CumulusFieldFilter(field, Argument(args, i + 3, "value"), condition));
                    // Skips the field, condition and value that were read at i+1 to i+3.
                    i += 3;
                }
            }
            return searchOption;
        }

        private static void Print(IImageProviderAsset asset)
        {
            // An inline thumbnail is a long data URI: only its start is shown.
            var thumbnail = asset.Thumbnail?.StartsWith("data:") == true ? asset.Thumbnail.Substring(0, 40) + $"... ({asset.Thumbnail.Length} characters)" : asset.Thumbnail;
            Console.WriteLine($"id:          {asset.Id}");
            Console.WriteLine($"name:        {asset.Name}");
            Console.WriteLine($"file:        {asset.Filename}, {asset.Filesize} bytes, {asset.Width} x {asset.Height}");
            // A null keyword list prints as empty.
            Console.WriteLine($"keywords:    {string.Join(", ", asset.Keywords ?? Enumerable.Empty<string>())}");
            Console.WriteLine($"description: {asset.Description}");
            Console.WriteLine($"copyright:   {asset.Copyright}");
            Console.WriteLine($"thumbnail:   {thumbnail}");
            Console.WriteLine();
        }

        /// <summary>
        /// Prints depth first, indenting two spaces more for each level below the starting
        /// category.
        /// </summary>
        private static void Print(CumulusCategory category, string indent)
        {
            Console.WriteLine($"{indent}{category.CategoryName} (id {category.Id}) path: {category.CategoryPath}");
            foreach (var subCategory in category.SubCategories)
                Print(subCategory, indent + "  ");
        }
    }
}
