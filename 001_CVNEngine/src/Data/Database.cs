/*
 * Reads every YAML file in one folder, turning items, shops and maps into typed definitions and
 * any other file into nested dictionaries, lists, doubles, booleans and strings stored under its
 * file name. Load sorts the files by path and passes each text to LoadFile, which picks a loader
 * from the name without its extension. The loaders report a badly shaped node as a ScriptException
 * carrying the "data/" file label and the node's line. A map area's "when" text is parsed into an
 * expression at load time, and TryLookup later walks the plain tables by dotted path.
 */
using System.Globalization;
using CVNEngine.Script;
using YamlDotNet.RepresentationModel;

namespace CVNEngine.Data;

public sealed record MapDef(string Id, string Image, IReadOnlyDictionary<string, MapArea> Areas);

/// <summary>
/// The game's content, loaded from YAML data files: items.yaml, shops.yaml and maps.yaml, and any other file as a plain table.
/// </summary>
public sealed class Database
{
    public Dictionary<string, ItemDef> Items { get; } = new();
    public Dictionary<string, ShopDef> Shops { get; } = new();
    public Dictionary<string, MapDef> Maps { get; } = new();

    /// <summary>
    /// Any other data file's content, as plain nested structures, for expressions to read: <c>rooms.power_off.logs.bad</c>
    /// turns into Tables["rooms"]["power_off"]["logs"]["bad"].
    /// </summary>
    public Dictionary<string, object?> Tables { get; } = new();

    /// <summary>
    /// Loads every .yaml/.yml file in <paramref name="dataDir"/>. With <paramref name="errors"/> supplied, a file that
    /// fails to load adds to <paramref name="errors"/> and is skipped, the rest carry on; without it, the
    /// failure is thrown.
    /// </summary>
    public static Database Load(string dataDir, List<ScriptException>? errors = null)
    {
        var db = new Database();
        // A missing folder gives an empty database rather than an error.
        if (!Directory.Exists(dataDir)) return db;
        // Both extensions are sorted together so files load in a fixed order; if items.yaml and
        // items.yml both exist, both load into Items, and the later one in sort order overwrites
        // entries with the same id.
        foreach (var path in Directory.GetFiles(dataDir, "*.yaml").Concat(Directory.GetFiles(dataDir, "*.yml")).OrderBy(x => x))
        {
            // Error messages use this "data/" label whatever the real folder is.
            var file = "data/" + Path.GetFileName(path);
            try
            {
                db.LoadFile(Path.GetFileNameWithoutExtension(path), file, File.ReadAllText(path));
            }
            catch (ScriptException e) when (errors != null)
            {
                // Without an error list, the filter does not match and the ScriptException
                // propagates unchanged.
                errors.Add(e);
            }
            catch (YamlDotNet.Core.YamlException e)
            {
                // A parse error from YamlDotNet becomes a ScriptException at the parser's reported
                // line, so callers handle one exception type.
                var error = new ScriptException(file, (int)e.Start.Line, "YAML error: " + e.Message);
                if (errors == null) throw error;
                errors.Add(error);
            }
        }
        return db;
    }

    /// <summary>Loads one data file's text under the given name.</summary>
    public void LoadFile(string name, string file, string text)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        // An empty file adds nothing, and only the first document of a multi-document file is
        // read.
        if (stream.Documents.Count == 0) return;
        var root = stream.Documents[0].RootNode;
        switch (name)
        {
            case "items":
                LoadItems(file, root);
                break;
            case "shops":
                LoadShops(file, root);
                break;
            case "maps":
                LoadMaps(file, root);
                break;
            default:
                Tables[name] = ToValue(root);
                break;
        }
    }

    private static YamlMappingNode Map(string file, YamlNode n, string what)
        => n as YamlMappingNode ?? throw new ScriptException(file, (int)n.Start.Line, what + " should be a list of 'key: value' entries");

    /// <summary>
    /// Gives null both for a missing key and for a key whose value is a list or mapping.
    /// </summary>
    private static string? Str(YamlMappingNode m, string key)
        => m.Children.TryGetValue(new YamlScalarNode(key), out var v) && v is YamlScalarNode s ? s.Value : null;

    /// <summary>
    /// A sequence keeps only its scalar entries, with null scalars as ""; a lone scalar such as
    /// "tags: food" becomes ["food"]; a missing key or a mapping gives an empty list.
    /// </summary>
    private static List<string> List(YamlMappingNode m, string key)
        => m.Children.TryGetValue(new YamlScalarNode(key), out var v)
            ? v is YamlSequenceNode seq
                ? seq.Children.OfType<YamlScalarNode>().Select(x => x.Value ?? "").ToList()
                : v is YamlScalarNode s && s.Value != null ? new List<string> { s.Value } : new List<string>()
            : new List<string>();

    private void LoadItems(string file, YamlNode root)
    {
        foreach (var (k, v) in Map(file, root, "items.yaml").Children)
        {
            var id = ((YamlScalarNode)k).Value!;
            var m = Map(file, v, $"item '{id}'");
            double price = 0;
            // A missing price stays 0; "1.5" parses to 1.5 in every culture, while "abc" throws at
            // the item's line.
            if (Str(m, "price") is { } pr && !double.TryParse(pr, NumberStyles.Float, CultureInfo.InvariantCulture, out price))
                throw new ScriptException(file, (int)v.Start.Line, $"item '{id}' has a price that isn't a number");
            Items[id] = new ItemDef(id, Str(m, "name") ?? id, price, List(m, "tags"), Str(m, "description"), Str(m, "icon"));
        }
    }

    private void LoadShops(string file, YamlNode root)
    {
        foreach (var (k, v) in Map(file, root, "shops.yaml").Children)
        {
            var id = ((YamlScalarNode)k).Value!;
            var m = Map(file, v, $"shop '{id}'");
            Shops[id] = new ShopDef(id, Str(m, "title"), Str(m, "background"), List(m, "items"));
        }
    }

    private void LoadMaps(string file, YamlNode root)
    {
        foreach (var (k, v) in Map(file, root, "maps.yaml").Children)
        {
            var id = ((YamlScalarNode)k).Value!;
            var m = Map(file, v, $"map '{id}'");
            // The image is the only required map field.
            var image = Str(m, "image") ?? throw new ScriptException(file, (int)v.Start.Line, $"map '{id}' needs an image");
            var areas = new Dictionary<string, MapArea>();
            if (m.Children.TryGetValue(new YamlScalarNode("areas"), out var a))
                foreach (var (ka, va) in Map(file, a, $"areas of map '{id}'").Children)
                {
                    var aid = ((YamlScalarNode)ka).Value!;
                    var am = Map(file, va, $"area '{aid}'");
                    Expr? when = null;
                    if (Str(am, "when") is { } w)
                    {
                        var line = (int)va.Start.Line;
                        // The area's line is passed to the tokenizer and reader, so syntax errors
                        // in the condition point at that area.
                        var reader = new TokenReader(Tokenizer.Tokenize(w, file, line, 0), file, line);
                        when = reader.ParseExpression();
                        // Rejects trailing tokens, so text holding more than one expression fails
                        // to load.
                        reader.ExpectEnd();
                    }
                    // The label falls back to the area id.
                    areas[aid] = new MapArea(aid, Str(am, "label") ?? aid, Str(am, "mask"), when, Str(am, "name"));
                }
            Maps[id] = new MapDef(id, image, areas);
        }
    }

    private static object? ToValue(YamlNode n) => n switch
    {
        YamlScalarNode s => ScalarValue(s.Value),
        YamlSequenceNode seq => seq.Children.Select(ToValue).ToList(),
        YamlMappingNode map => map.Children.ToDictionary(kv => ((YamlScalarNode)kv.Key).Value!, kv => ToValue(kv.Value)),
        _ => null
    };

    /// <summary>
    /// Scalars are converted by text alone, so "3" becomes 3.0 even when quoted, "TRUE" and "yes"
    /// stay strings, and "~" gives null.
    /// </summary>
    private static object? ScalarValue(string? s)
    {
        if (s == null || s == "~" || s == "null") return null;
        if (s == "true" || s == "True") return true;
        if (s == "false" || s == "False") return false;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : s;
    }

    /// <summary>
    /// Dotted-path lookup into tables. Returns false when the root isn't loaded or a key is missing.
    /// </summary>
    public bool TryLookup(string path, out object? value)
    {
        value = null;
        var parts = path.Split('.');
        // A single-part path such as "rooms" returns the whole table.
        if (!Tables.TryGetValue(parts[0], out object? cur)) return false;
        foreach (var part in parts.Skip(1))
        {
            // Only dictionaries can be stepped into; a list or scalar partway along the path makes
            // the lookup fail.
            if (cur is Dictionary<string, object?> d && d.TryGetValue(part, out var next)) cur = next;
            else return false;
        }
        value = cur;
        return true;
    }

    /// <summary>
    /// Builds the same kind of dictionary the plain tables hold, with tags copied into a list of
    /// objects.
    /// </summary>
    public Dictionary<string, object?> ItemAsValue(ItemDef i) => new()
    {
        ["id"] = i.Id,
        ["name"] = i.Name,
        ["price"] = i.Price,
        ["tags"] = i.Tags.Cast<object?>().ToList(),
        ["description"] = i.Description,
        ["icon"] = i.Icon
    };
}
