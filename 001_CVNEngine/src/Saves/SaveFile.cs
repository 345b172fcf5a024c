using System.Text.Json;
using System.Text.Json.Serialization;
using CVNEngine.Runtime;

namespace CVNEngine.Saves;

/// <summary>A saved game's file: what it says about itself, then the game's state.</summary>
public sealed class SaveFile
{
    public SaveInfo Info { get; set; } = new();
    public GameState State { get; set; } = new();
}

/// <summary>Where save files live and the game's data alongside them.</summary>
public sealed class SaveManager
{
    public const int FormatVersion = 1;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Folder { get; }

    public SaveManager(string folder)
    {
        Folder = folder;
        // Nothing happens if the folder already exists; otherwise it is created so the first save
        // and the first listing have a folder.
        Directory.CreateDirectory(folder);
    }

    public static string DefaultFolder(string gameId) =>
        Brand.DataFolder(Environment.SpecialFolder.ApplicationData, gameId, "saves");

    private string PathFor(string slot) => Path.Combine(Folder, slot + ".json");
    public string ThumbnailPath(string slot) => Path.Combine(Folder, slot + ".png");

    /// <summary>Saves to a slot through a temporary file and a rename, so a crash mid-write never leaves a half save.</summary>
    public void Save(string slot, VnRuntime runtime, string? preview)
    {
        GameState state = runtime.StateForSave();
        var file = new SaveFile
        {
            Info = new SaveInfo
            {
                Slot = slot,
                SavedAt = DateTime.Now,
                ProgramHash = runtime.Program.Hash,
                Preview = preview,
                Label = state.IpLabel,
            },
            State = state,
        };
        // The temporary file ends in ".tmp", so a stray one left by a crash never matches List's
        // "*.json".
        string tmp = PathFor(slot) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
        File.Move(tmp, PathFor(slot), overwrite: true);
    }

    public bool Exists(string slot) => File.Exists(PathFor(slot));

    public SaveFile? Read(string slot)
    {
        if (!Exists(slot)) return null;
        var file = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(PathFor(slot)), Json);
        if (file == null) return null;
        // Saves of the current or an older format are read. A newer one throws instead of
        // returning null, so it is not taken for an empty slot.
        if (file.Info.Version > FormatVersion)
        {
            throw new InvalidDataException("this save was made by a newer version of the game");
        }
        // The state is read again with its own serializer options.
        file.State = GameState.Deserialize(JsonSerializer.Serialize(file.State, GameState.Json));
        return file;
    }

    /// <summary>
    /// Replaces everything the runtime has done. Returns what to show after loading — or
    /// throws, in which case the caller carries on where it is.
    /// </summary>
    public RuntimeEvent Load(string slot, VnRuntime runtime)
    {
        // An empty slot throws like any other failure, so the caller stays where it is.
        SaveFile file = Read(slot) ?? throw new FileNotFoundException("no save in slot " + slot);
        return runtime.Restore(file.State, file.Info.ProgramHash);
    }

    /// <summary>
    /// Makes room in a slot by moving each save, with its thumbnail, to the next one up,
    /// dropping the oldest.
    /// </summary>
    public void Rotate(string prefix, int count)
    {
        // The oldest slot is cleared first, both save and thumbnail, so a thumbnail left there
        // cannot end up paired with the save moved in.
        Delete($"{prefix}-{count}");
        // Counting down moves each save before the one below lands on its slot. With count 3: p-2
        // goes to p-3, then p-1 goes to p-2, leaving p-1 free.
        for (int k = count - 1; k >= 1; k--)
        {
            foreach (string ext in new[] { ".json", ".png" })
            {
                string from = Path.Combine(Folder, $"{prefix}-{k}{ext}");
                if (File.Exists(from))
                {
                    File.Move(from, Path.Combine(Folder, $"{prefix}-{k + 1}{ext}"), overwrite: true);
                }
            }
        }
    }

    public void Delete(string slot)
    {
        // File.Delete does nothing for a missing file, so deleting an empty slot or one without a
        // thumbnail is fine.
        File.Delete(PathFor(slot));
        File.Delete(ThumbnailPath(slot));
    }

    /// <summary>
    /// Every save in the folder, skipping the persistent file and any file that does not read
    /// as a save.
    /// </summary>
    public IEnumerable<SaveInfo> List()
    {
        foreach (string path in Directory.GetFiles(Folder, "*.json"))
        {
            // The persistent data lives in the same folder under this name.
            if (Path.GetFileName(path) == "persistent.json") continue;
            SaveInfo? info = null;
            try { info = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path), Json)?.Info; }
            catch (JsonException) { continue; }     // a file that is not a save
            if (info == null) continue;
            // The slot is taken from the file name, since Rotate moves files without rewriting the
            // slot stored inside them.
            info.Slot = Path.GetFileNameWithoutExtension(path);
            yield return info;
        }
    }

    public PersistentData LoadPersistent()
    {
        string file = Path.Combine(Folder, "persistent.json");
        if (!File.Exists(file)) return new PersistentData();
        try
        {
            // A file holding only "null" gives empty data.
            var data = JsonSerializer.Deserialize<PersistentData>(File.ReadAllText(file)) ?? new PersistentData();
            // The keys are copied first so the values can be replaced while looping.
            foreach (string key in data.Values.Keys.ToList()) data.Values[key] = Values.Normalize(data.Values[key]);
            return data;
        }
        catch (JsonException) { return new PersistentData(); }
    }

    public void SavePersistent(PersistentData data)
    {
        File.WriteAllText(Path.Combine(Folder, "persistent.json"), JsonSerializer.Serialize(data));
    }
}
