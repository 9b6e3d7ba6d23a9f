/*
 * Stands in for the Cumulus catalog's web API that CumulusClient and CumulusUrlBuilder call. It
 * keeps its catalogs in memory, starting empty, and answers only requests that carry Basic
 * authentication for the user and password given at start:
 *   dotnet stubs/CumulusServer/bin/Debug/net10.0/CumulusServer.dll --urls http://127.0.0.1:5080 --CumulusUser editor --CumulusPassword secret
 * (CumulusUser and CumulusPassword may come from the environment instead). Fields are named by
 * their GUIDs; those below have a meaning of their own, any other is stored as it is set.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

var app = WebApplication.CreateBuilder(args).Build();
var user = app.Configuration["CumulusUser"];
var expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + app.Configuration["CumulusPassword"]));
var json = new JsonSerializerOptions();
var catalogs = new Dictionary<string, Catalog>();

// One lock over every catalog: each request's work on them is short.
Catalog CatalogNamed(string name)
{
    if (!catalogs.TryGetValue(name, out var catalog))
        catalogs[name] = catalog = new Catalog();
    return catalog;
}

app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(user) || context.Request.Headers.Authorization != expectedAuthorization)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("metadata/search/{catalog}/{view}", async (HttpRequest request, string catalog) =>
{
    var form = await request.ReadFormAsync();
    var quicksearch = form["quicksearchstring"].ToString().Trim();
    var terms = Query.Parse(form["querystring"].ToString());
    if (terms == null)
        return Results.BadRequest("Invalid querystring");
    int.TryParse(form["startindex"], out var start);
    var max = int.TryParse(form["maxreturned"], out var maxReturned) && maxReturned > 0 ? maxReturned : int.MaxValue;

    lock (catalogs)
    {
        var c = CatalogNamed(catalog);
        var hits = c.Records.Values.Where(r => (quicksearch.Length == 0 || r.QuickSearchTexts(c).Any(t => t.Contains(quicksearch, StringComparison.OrdinalIgnoreCase))) && Query.Matches(terms, r, c));
        var sortBy = form["sortby"].ToString().Split(':');
        if (Guid.TryParse(sortBy[0], out var sortField))
        {
            var comparer = Comparer<string>.Create(Query.Compare);
            hits = sortBy.Length > 1 && sortBy[1] == "descending"
                ? hits.OrderByDescending(r => r.Texts(sortField, c).FirstOrDefault() ?? "", comparer)
                : hits.OrderBy(r => r.Texts(sortField, c).FirstOrDefault() ?? "", comparer);
        }
        var list = hits.ToList();
        var items = list.Skip(Math.Max(0, start)).Take(max).Select(r => r.Item(c, form["field"])).ToList();
        return Results.Json(new Dictionary<string, object> { ["totalcount"] = list.Count, ["items"] = items }, json);
    }
});

app.MapPost("metadata/getfieldvalues/{catalog}/{view}/{id:long}", async (HttpRequest request, string catalog, long id) =>
{
    var form = await request.ReadFormAsync();
    lock (catalogs)
    {
        var c = CatalogNamed(catalog);
        return c.Records.TryGetValue(id, out var record) ? Results.Json(record.Item(c, form["field"]), json) : Results.NotFound();
    }
});

app.MapPost("metadata/getcategories/{catalog}/categories/{view}/categories", (string catalog, string? path, int? levels) =>
{
    lock (catalogs)
    {
        var c = CatalogNamed(catalog);
        Category? node = null;
        if (!string.IsNullOrWhiteSpace(path) && !c.Categories.TryGetValue(path, out node))
            return Results.NotFound();
        return Results.Json(c.Node(node, levels ?? 1), json);
    }
});

app.MapPost("metadata/setfieldvalues/{catalog}", async (HttpRequest request, string catalog) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (catalogs)
    {
        var c = CatalogNamed(catalog);
        foreach (var item in body?["items"]?.AsArray() ?? new JsonArray())
        {
            if (!c.Records.TryGetValue(long.Parse(item!["id"]!.ToString()), out var record))
                return Results.NotFound();
            record.Set(item.AsObject());
        }
        return Results.Ok();
    }
});

app.MapPost("metadata/createitem/{catalog}", (string catalog) =>
{
    lock (catalogs)
        return Results.Json(new Dictionary<string, long> { ["id"] = CatalogNamed(catalog).Add().Id }, json);
});

app.MapPost("metadata/assigntocategories/{catalog}/{id:long}", (HttpRequest request, string catalog, long id) =>
{
    lock (catalogs)
    {
        var c = CatalogNamed(catalog);
        if (!c.Records.TryGetValue(id, out var record))
            return Results.NotFound();
        foreach (var path in request.Query["path"].Where(p => !string.IsNullOrWhiteSpace(p)))
            record.CategoryIds.Add(c.Ensure(path!).Id);
        record.Modified = DateTime.UtcNow;
        return Results.Ok();
    }
});

app.MapPost("metadata/detachfromcategories/{catalog}/{id:long}", (HttpRequest request, string catalog, long id) =>
{
    lock (catalogs)
    {
        if (!CatalogNamed(catalog).Records.TryGetValue(id, out var record))
            return Results.NotFound();
        foreach (var categoryId in request.Query["categoryid"])
            record.CategoryIds.Remove(int.Parse(categoryId!));
        record.Modified = DateTime.UtcNow;
        return Results.Ok();
    }
});

app.MapPost("asset/import/{catalog}", async (HttpRequest request, string catalog) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null)
        return Results.BadRequest("No file");
    using var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    var bytes = stream.ToArray();
    var info = Image.Identify(bytes, out var format);
    if (info == null)
        return Results.BadRequest("The file is not an image");

    lock (catalogs)
    {
        var record = CatalogNamed(catalog).Add();
        record.Bytes = bytes;
        record.MimeType = format.DefaultMimeType;
        record.Fields[FieldIds.Width] = info.Width;
        record.Fields[FieldIds.Height] = info.Height;
        record.Fields[FieldIds.FileFormat] = format.Name;
        record.Fields[FieldIds.AssetName] = string.IsNullOrWhiteSpace(form["filename"]) ? file.FileName : form["filename"].ToString();
        if (!string.IsNullOrWhiteSpace(form["fields"]))
            record.Set(JsonNode.Parse(form["fields"].ToString())!.AsObject());
        return Results.Json(new Dictionary<string, long> { ["id"] = record.Id }, json);
    }
});

app.MapGet("preview/image/{catalog}/{id:long}", (string catalog, long id) =>
{
    lock (catalogs)
        return CatalogNamed(catalog).Records.TryGetValue(id, out var record) && record.Bytes != null
            ? Results.File(record.Bytes, record.MimeType)
            : Results.NotFound();
});

app.MapGet("preview/thumbnail/{catalog}/{id:long}", (string catalog, long id, int? maxsize) =>
{
    byte[]? bytes;
    lock (catalogs)
        bytes = CatalogNamed(catalog).Records.TryGetValue(id, out var record) ? record.Bytes : null;
    return bytes == null ? Results.NotFound() : Results.File(Record.Thumbnail(bytes, maxsize > 0 ? maxsize.Value : 150).Jpeg, "image/jpeg");
});

app.Run();

/// <summary>
/// The GUIDs of the fields that the server fills or reads itself.
/// </summary>
static class FieldIds
{
    public static readonly Guid Categories = new("af4b2e0c-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid Width = new("05f6f3f0-833a-45a0-ade4-8e48542f37ef");
    public static readonly Guid Height = new("a89e881e-df7a-4c7c-9bf7-840bf3df707e");
    public static readonly Guid Description = new("af4b2e34-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid AssetName = new("af4b2e69-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid RecordName = new("af4b2e00-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid FileSize = new("b2a84783-86a0-4360-af0a-dcbc2a5a3d8e");
    public static readonly Guid FileFormat = new("af4b2e0d-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid LastModified = new("af4b2e06-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid Rating = new("1e29ca59-4022-43f3-9448-539a3da4097c");
    public static readonly Guid Notes = new("af4b2e0b-5f6a-11d2-8f20-0000c0e166dc");
    public static readonly Guid DynamicThumbnail = new("dd7c5aba-364b-496c-aa8e-19430047d06f");
}

/// <summary>
/// A category; its path joins the names from the top down with colons, e.g. $Keywords:Summer.
/// </summary>
record Category(int Id, string Name, string Path);

class Catalog
{
    public Dictionary<long, Record> Records { get; } = new();

    public Dictionary<string, Category> Categories { get; } = new();

    public Record Add()
    {
        var record = new Record(Records.Count == 0 ? 1 : Records.Keys.Max() + 1);
        Records[record.Id] = record;
        return record;
    }

    /// <summary>
    /// Finds the category at the path, creating it and any missing parent.
    /// </summary>
    public Category Ensure(string path)
    {
        var parent = path.LastIndexOf(':');
        if (parent > 0)
            Ensure(path[..parent]);
        if (!Categories.TryGetValue(path, out var category))
            Categories[path] = category = new Category(Categories.Count + 1, path[(parent + 1)..], path);
        return category;
    }

    /// <summary>
    /// A node with its subcategories down to the given depth; a null node is the root.
    /// </summary>
    public Dictionary<string, object> Node(Category? node, int levels)
    {
        var prefix = node == null ? "" : node.Path + ":";
        var children = Categories.Values.Where(c => c.Path.StartsWith(prefix) && c.Path.IndexOf(':', prefix.Length) < 0).ToList();
        return new Dictionary<string, object>
        {
            ["id"] = node?.Id ?? 0,
            ["CategoryName"] = node?.Name ?? "",
            ["hassubcategories"] = children.Count > 0,
            ["subcategories"] = levels > 0 ? children.Select(c => Node(c, levels - 1)).ToList() : new List<Dictionary<string, object>>()
        };
    }
}

class Record(long id)
{
    public long Id { get; } = id;

    public Dictionary<Guid, object> Fields { get; } = new();

    public HashSet<int> CategoryIds { get; } = new();

    public byte[]? Bytes { get; set; }

    public string? MimeType { get; set; }

    public DateTime Modified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Sets each "GUID:Name" member of a JSON object as the value of that field.
    /// </summary>
    public void Set(JsonObject values)
    {
        foreach (var (key, value) in values)
            if (Guid.TryParse(key.Split(':')[0], out var field))
                Fields[field] = value is JsonValue text && text.TryGetValue<string>(out var s) ? s : value?.ToJsonString() ?? "";
        Modified = DateTime.UtcNow;
    }

    public IEnumerable<Category> CategoriesIn(Catalog catalog) =>
        catalog.Categories.Values.Where(c => CategoryIds.Contains(c.Id));

    /// <summary>
    /// The texts a query compares for a field. A category counts with every path above it, so a
    /// query for a path also finds the records below it.
    /// </summary>
    public IEnumerable<string> Texts(Guid field, Catalog catalog)
    {
        if (field == FieldIds.Categories)
            return CategoriesIn(catalog).SelectMany(c => c.Path.Select((ch, i) => ch == ':' ? c.Path[..i] : null).OfType<string>().Append(c.Path)).Distinct();
        var value = Value(field, catalog);
        return value switch
        {
            null => [],
            DateTime date => [date.ToString("s", CultureInfo.InvariantCulture)],
            _ => [Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""]
        };
    }

    /// <summary>
    /// Name, description, notes and keywords: what a quick search looks in.
    /// </summary>
    public IEnumerable<string> QuickSearchTexts(Catalog catalog) =>
        Texts(FieldIds.RecordName, catalog).Concat(Texts(FieldIds.Description, catalog)).Concat(Texts(FieldIds.Notes, catalog))
            .Concat(CategoriesIn(catalog).Where(c => c.Path.StartsWith("$Keywords:")).Select(c => c.Name));

    public object? Value(Guid field, Catalog catalog)
    {
        if (field == FieldIds.Categories)
            return CategoriesIn(catalog).Select(c => new { c.Id, c.Name, c.Path }).ToList();
        if (field == FieldIds.FileSize)
            return Bytes == null ? null : new { value = Bytes.LongLength, displaystring = $"{Bytes.LongLength / 1024.0:0.#} KB" };
        if (field == FieldIds.LastModified)
            return Modified;
        if (field == FieldIds.DynamicThumbnail)
        {
            if (Bytes == null)
                return null;
            var thumbnail = Thumbnail(Bytes, 150);
            return new { width = thumbnail.Width, height = thumbnail.Height, data = Convert.ToBase64String(thumbnail.Jpeg) };
        }
        if (!Fields.TryGetValue(field, out var value))
            return null;
        return field == FieldIds.Rating ? new { Id = value, displaystring = value } : value;
    }

    /// <summary>
    /// The record as a reply gives it: its id and each requested "Name:GUID" field under its name.
    /// </summary>
    public Dictionary<string, object?> Item(Catalog catalog, IEnumerable<string?> fields)
    {
        var item = new Dictionary<string, object?> { ["id"] = Id };
        foreach (var field in fields)
        {
            var parts = field?.Split(':', 2);
            if (parts?.Length == 2 && Guid.TryParse(parts[1], out var guid))
                item[parts[0]] = Value(guid, catalog);
        }
        return item;
    }

    /// <summary>
    /// A JPEG of the image scaled so that its larger side is maxSize.
    /// </summary>
    public static (byte[] Jpeg, int Width, int Height) Thumbnail(byte[] bytes, int maxSize)
    {
        using var image = Image.Load(bytes);
        image.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(maxSize, maxSize), Mode = ResizeMode.Max }));
        using var stream = new MemoryStream();
        image.SaveAsJpeg(stream);
        return (stream.ToArray(), image.Width, image.Height);
    }
}

/// <summary>
/// The query language: terms "{GUID} symbol value", the value quoted or bare, joined by &amp;&amp;
/// and ||, where &amp;&amp; binds first. A leading ! negates a text symbol.
/// </summary>
static class Query
{
    private static readonly Regex Term = new(@"\G\s*(?<join>&&|\|\|)?\s*\{(?<field>[0-9a-fA-F-]+)\}\s*(?<symbol>==|!=|!\?|!\^|!\*|!~|<=|>=|\?|\^|\*|~|<|>)\s*(?:""(?<value>[^""]*)""|(?<value>.*?))\s*(?=&&|\|\||$)");

    /// <summary>
    /// The terms in order, or null when the text is not a query; a blank text has no terms.
    /// </summary>
    public static List<Match>? Parse(string querystring)
    {
        var terms = Term.Matches(querystring).ToList();
        if (string.IsNullOrWhiteSpace(querystring))
            return terms;
        if (terms.Sum(t => t.Length) != querystring.Length || terms.Skip(1).Any(t => !t.Groups["join"].Success) || terms.FirstOrDefault()?.Groups["join"].Success == true)
            return null;
        return terms;
    }

    public static bool Matches(List<Match> terms, Record record, Catalog catalog)
    {
        // Each || closes a group of && terms; the record matches when any group does.
        bool any = false, group = true;
        foreach (var term in terms)
        {
            if (term.Groups["join"].Value == "||")
            {
                any |= group;
                group = true;
            }
            group &= Holds(term, record, catalog);
        }
        return terms.Count == 0 || any || group;
    }

    private static bool Holds(Match term, Record record, Catalog catalog)
    {
        var symbol = term.Groups["symbol"].Value;
        var negated = symbol.StartsWith('!');
        var value = term.Groups["value"].Value;
        var texts = record.Texts(Guid.Parse(term.Groups["field"].Value), catalog);
        var found = texts.Any(text => (negated ? symbol[1..] : symbol) switch
        {
            "==" or "=" => Compare(text, value) == 0,
            "?" or "~" => text.Contains(value, StringComparison.OrdinalIgnoreCase),
            "^" => text.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            "*" => text.Length > 0,
            ">" => Compare(text, value) > 0,
            "<" => Compare(text, value) < 0,
            ">=" => Compare(text, value) >= 0,
            _ => Compare(text, value) <= 0
        });
        return found != negated;
    }

    /// <summary>
    /// Compares as numbers, else as dates, else as text without regard to case.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return x.CompareTo(y);
        if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
            return d.CompareTo(e);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
