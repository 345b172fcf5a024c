using System.Globalization;
using CVNEngine.Data;
using CVNEngine.Plugins;
using CVNEngine.Runtime;
using CVNEngine.Script;
using YamlDotNet.RepresentationModel;

namespace CVNEngine.Project;

/// <summary>
/// A game folder, loaded: its <c>game.yaml</c>, its C# under <c>code/</c>, its data tables,
/// its scripts (and translations) compiled and checked, and its assets indexed.
///
/// Loading never throws on a bad project: every problem goes into <see cref="Errors"/>, and
/// <see cref="Config"/> keeps its defaults for whatever it couldn't read, since the player sizes
/// its window from it before it looks at <see cref="Ok"/>.
/// </summary>
public sealed class GameProject
{
    /// <summary>The script extensions, as the launcher opens them and as the language calls itself.</summary>
    private static readonly string[] ScriptExtensions = [".vns", ".rpy", ".cvns"];

    /// <summary>The game folder, as a full path.</summary>
    public string Root { get; }
    public GameConfig Config { get; } = new();
    public List<ScriptException> Errors { get; } = new();

    /// <summary>Null when the scripts didn't compile.</summary>
    public GameProgram? Program { get; private set; }
    public Database Database { get; private set; } = new();
    /// <summary>images/, audio/ and gui/ sit directly in the game folder.</summary>
    public AssetCatalog Assets { get; }

    /// <summary>The built-in functions, then the game's plugins and C# functions.</summary>
    private readonly PluginRegistry _registry = new();

    public bool Ok => Errors.Count == 0 && Program != null;

    private GameProject(string root)
    {
        Root = root;
        Assets = new AssetCatalog(root);
    }

    public static GameProject Load(string folder)
    {
        var p = new GameProject(Path.GetFullPath(folder));
        try { p.LoadAll(); }
        catch (Exception e)
        {
            // A file that can't be read (or read as what it should be) is one more problem to
            // show, not a crash: the launcher and the player catch nothing here.
            p.Errors.Add(new ScriptException("<game>", 0, e.Message));
        }
        return p;
    }

    private void LoadAll()
    {
        ReadConfig();

        BuiltinFunctions.Register(_registry);
        // The game's C# comes before the scripts: a plugin's statements don't parse until it has
        // registered them.
        var code = GameCodeCompiler.Load(Root, Errors);
        string engine = _registry.CurrentOwner;
        foreach (var plugin in code.Plugins)
        {
            _registry.CurrentOwner = plugin.Name;
            try { plugin.Register(_registry); }
            catch (Exception e) { Errors.Add(new ScriptException("code/", 0, $"{plugin.Name}: {e.Message}")); }
        }
        _registry.CurrentOwner = engine;
        GameCodeCompiler.RegisterFunctions(code, _registry, Errors);

        Database = Database.Load(Path.Combine(Root, "data"), Errors);

        // Plugins keep their scripts in scripts/plugins/<id>/, so subfolders count.
        var files = new List<(string Path, string Source)>();
        foreach (string dir in new[] { "scripts", "tl" })
        {
            string full = Path.Combine(Root, dir);
            if (!Directory.Exists(full)) continue;
            foreach (string file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                if (ScriptExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    files.Add((Path.GetRelativePath(Root, file).Replace('\\', '/'), File.ReadAllText(file)));
        }
        var compiled = Compiler.Compile(files, _registry.Commands.Keys.ToHashSet());
        Errors.AddRange(compiled.Errors);

        if (compiled.Ok)
        {
            Program = compiled.Program;
            Errors.AddRange(new Validator(Program, Database, _registry, Assets).Validate(Config.Start));
        }
    }

    /// <summary>game.yaml into <see cref="Config"/>; keys it doesn't know (the launcher's icon) are left alone.</summary>
    private void ReadConfig()
    {
        string[] known = ["title", "id", "version", "width", "height", "font", "title_background", "title_music", "start"];
        const string file = "game.yaml";
        string path = Path.Combine(Root, file);
        if (!File.Exists(path))
        {
            Errors.Add(new ScriptException(file, 0, "there is no game.yaml in " + Root));
            return;
        }
        var yaml = new YamlStream();
        try { yaml.Load(new StringReader(File.ReadAllText(path))); }
        catch (YamlDotNet.Core.YamlException e)
        {
            Errors.Add(new ScriptException(file, (int)e.Start.Line, "YAML error: " + e.Message));
            return;
        }
        if (yaml.Documents.Count == 0) return;
        if (yaml.Documents[0].RootNode is not YamlMappingNode map)
        {
            Errors.Add(new ScriptException(file, (int)yaml.Documents[0].RootNode.Start.Line, "game.yaml should be a list of 'key: value' entries"));
            return;
        }
        foreach (var (k, v) in map.Children)
        {
            if (k is not YamlScalarNode { Value: { } key } || !known.Contains(key)) continue;
            int line = (int)v.Start.Line;
            if (v is not YamlScalarNode { Value: { } value })
            {
                Errors.Add(new ScriptException(file, line, $"'{key}' should be a single value"));
                continue;
            }
            switch (key)
            {
                case "title": Config.Title = value; break;
                case "id": Config.Id = value; break;
                case "version": Config.Version = value; break;
                case "font": Config.Font = value; break;
                case "title_background": Config.TitleBackground = value; break;
                case "title_music": Config.TitleMusic = value; break;
                case "start": Config.Start = value; break;
                case "width" or "height":
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        Errors.Add(new ScriptException(file, line, $"'{key}' should be a whole number of pixels, not '{value}'"));
                    else if (key == "width") Config.Width = n;
                    else Config.Height = n;
                    break;
            }
        }
    }

    /// <summary>A runtime ready to <c>Start</c>, with the game's image names for side images and layered images.</summary>
    public VnRuntime CreateRuntime(PersistentData? persistent) =>
        new(Program!, Database, _registry, persistent) { ImageNames = () => Assets.Images.Keys };
}
