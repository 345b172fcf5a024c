namespace CVNEngine.Project;

/// <summary>
/// Every file in a game's folder (<c>images/</c>, <c>audio/</c>, <c>gui/</c>...), indexed for lookup.
///
/// Images are found by tag, audio by path, and hotspots by name. Names
/// match case-insensitively and ignore extensions, so
/// <c>images/Holy Knight.png</c> serves <c>show holy knight</c>.
/// </summary>
public sealed class AssetCatalog
{
    public string Root { get; }
    public Dictionary<string, string> Images { get; } = new(StringComparer.OrdinalIgnoreCase); // tag -> file
    private readonly HashSet<string> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checked against a lowercased extension, so entries must stay lowercase; "Photo.PNG" still
    /// matches.
    /// </summary>
    public static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];
    public static readonly string[] AudioExtensions = [".ogg", ".wav", ".mp3"];

    public AssetCatalog(string root)
    {
        Root = root;
        // A missing root gives an empty catalog rather than an error.
        if (!Directory.Exists(root)) return;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Forward slashes on every platform, so the "images/" check and HasFile also match on
            // Windows.
            string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
            _files.Add(rel);
            if (rel.StartsWith("images/", StringComparison.OrdinalIgnoreCase)
                && ImageExtensions.Contains(Path.GetExtension(rel).ToLowerInvariant()))
            {
                // Drops the 7 characters of "images/".
                string name = rel[7..];
                // Hotspot masks are not tags; they are reached by path through HotspotMask.
                if (!name.StartsWith("hotspots/", StringComparison.OrdinalIgnoreCase))
                {
                    // Subfolders become words: "images/Holy Knight/happy.png" gives the tag "holy
                    // knight happy".
                    string tag = Path.ChangeExtension(name, null).Replace('/', ' ').Trim();
                    Images[NormalizeName(tag)] = rel; // last wins, as an in-place replacement would
                }
            }
        }
    }

    /// <summary>
    /// Tags match case-insensitively and ignore how many spaces they hold.
    /// "The  Princess Comes" finds <c>the princess comes.png</c>.
    /// </summary>
    public static string NormalizeName(string name) =>
        string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    public bool HasImage(string name) => Images.ContainsKey(NormalizeName(name));

    /// <summary>The file a tag resolves to, for reading it.</summary>
    public string ImagePath(string name) => Images.TryGetValue(NormalizeName(name), out var f) ? f : null;
    /// <summary>
    /// Case-insensitive, like the set it checks.
    /// </summary>
    public bool HasFile(string relativePath) => _files.Contains(relativePath.Replace('\\', '/'));

    /// <summary>A tag that is exactly this, or this and more: the rule <c>show</c> applies to an image.</summary>
    public bool HasTag(string tag) =>
        Images.Keys.Any(k => k == NormalizeName(tag) || k.StartsWith(NormalizeName(tag) + " "));

    /// <summary>Every tag under this prefix -- the attribute match a <c>show</c> gives.</summary>
    public IEnumerable<string> ImagesForTag(string tag) =>
        Images.Keys.Where(k => k == NormalizeName(tag) || k.StartsWith(NormalizeName(tag) + " "));

    /// <summary>The mask a hotspot is drawn over.</summary>
    public string HotspotMask(string id) => $"images/hotspots/{id}.png";

    public string AudioPath(string file)
    {
        // An exact path wins, then the same path under audio/. Without an extension the extension
        // loop is outer, so "theme.ogg" in any folder beats "theme.mp3".
        foreach (var candidate in new[] { file, "audio/" + file })
            if (HasFile(candidate)) return candidate;
        if (!Path.HasExtension(file))
        {
            foreach (string ext in new[] { ".ogg", ".opus", ".mp3", ".wav", ".flac" })
                foreach (string dir in new[] { "", "audio/", "music/", "sfx/", "voice/" })
                    if (HasFile(dir + file + ext)) return dir + file + ext;
        }
        // Null when nothing matches.
        return null;
    }
}
