/*
 * Stores player preferences and reads or writes them as settings.json in a given folder, each
 * public property serialized under its own name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CVNEngine.Player;

public sealed class Settings
{
	public bool Mute { get; set; } = false;
	public bool Fullscreen { get; set; } = false;
	public int TextSpeed { get; set; } = 45;
	public double AutoDelay { get; set; } = 1.5;
	public float MusicVolume { get; set; } = 0.7f;
	public float SoundVolume { get; set; } = 0.8f;
	public float VoiceVolume { get; set; } = 0.9f;
	public bool SkipUnseen { get; set; } = false;
	/// <summary>
	/// No default, so null until set.
	/// </summary>
	public string Language { get; set; }
	public bool LanguageChosen { get; set; } = false;

	public static Settings Load(string folder)
	{
		try
		{
			var path = Path.Combine(folder, "settings.json");
			if (!File.Exists(path))
				return new Settings();
			// A missing file, a file holding the JSON literal null and malformed JSON all give
			// defaults, while I/O errors still throw.
			return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
		}
		catch (JsonException)
		{
			return new Settings();
		}
	}

	public void Save(string folder)
	{
		File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(this));
	}
}
