namespace CVNEngine.Script;

public sealed record LayeredImageDef(
    string Name,
    IReadOnlyList<LayerDef> Layers,
    IReadOnlyDictionary<string, LayerGroup> Groups,
    SourcePos Pos)
{
    /// <summary>The image name of a layer for an attribute. The variant is the one given or the group's.
    /// A multiple group's name is not part of it.</summary>
    public string AutoName(string group, string attr, string? variant = null)
    {
        LayerGroup? g = group is not null && Groups.TryGetValue(group, out LayerGroup? gd) ? gd : null;
        variant ??= g?.Variant;
        List<string> parts = new() { Name.Replace(' ', '_') };
        // Unknown groups still add their name, since only a known multiple group skips it.
        // Example: Name "eileen happy", group "mouth", variant "v", attr "smile" gives
        // "eileen_happy_mouth_v_smile".
        if (group is not null && g?.Multiple != true) parts.Add(group);
        if (variant is not null) parts.Add(variant);
        parts.Add(attr);
        return string.Join('_', parts);
    }

    /// <summary>The group an attribute is in: an explicit attribute layer wins, then an auto name among the image names.</summary>
    public string? GroupOf(string attr, IEnumerable<string>? imageNames = null)
    {
        // Explicit attribute layers are checked first, so they win over auto-name matches.
        foreach (LayerDef l in Layers)
            if (l.Kind is "attribute" && l.Attr == attr) return l.Group;
        if (imageNames is not null)
            foreach (LayerGroup g in Groups.Values.Where(g => g.Auto))
                if (imageNames.Any(n => n.Equals(AutoName(g.Name, attr, null), StringComparison.OrdinalIgnoreCase)))
                    return g.Name;
        return null;
    }

    public bool Knows(string attr, IEnumerable<string>? imageNames = null) =>
        Layers.Any(l => l.Kind is "attribute" && l.Attr == attr) ||
        (imageNames is not null && Groups.Values.Any(g => g.Auto &&
            imageNames.Any(n => n.Equals(AutoName(g.Name, attr, null), StringComparison.OrdinalIgnoreCase))));

    /// <summary>A change of the attribute set: a group that isn't multiple holds one attribute, and the others are pushed out.</summary>
    public List<string> Merge(IReadOnlyList<string> old, IReadOnlyList<string> changes,
        IEnumerable<string>? imageNames = null)
    {
        List<string> result = old.ToList();
        foreach (string change in changes)
        {
            // A "-" prefix removes the named attribute's first occurrence, without any group
            // check.
            if (change.StartsWith('-')) { result.Remove(change[1..]); continue; }
            string? group = GroupOf(change, imageNames);
            if (group is not null &&
                (!Groups.TryGetValue(group, out LayerGroup? g) || !g.Multiple))
                result.RemoveAll(a => a != change && GroupOf(a, imageNames) == group);
            // Existing order is kept and new attributes go last, without duplicates.
            if (!result.Contains(change)) result.Add(change);
        }
        return result;
    }
}
