namespace CVNEngine.Project;

/// <summary>
/// A game's basic settings: its title, identity, screen size, fonts,
/// title screen and where its script starts.
/// </summary>
public sealed class GameConfig
{
    /// <summary>
    /// Each default here is what a game gets when it leaves that setting out.
    /// </summary>
    public string Title { get; set; } = "Untitled";
    public string Id { get; set; } = "untitled";
    public string Version { get; set; } = "1.0";
    /// <summary>
    /// The default screen is 1920 by 1080.
    /// </summary>
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;

    /// <summary>The font the game's text is drawn with.</summary>
    public string Font { get; set; }
    /// <summary>The title screen's background image (relative to the game folder).</summary>
    public string TitleBackground { get; set; }
    public string TitleMusic { get; set; }

    /// <summary>Where <c>start</c> begins.</summary>
    public string Start { get; set; } = "start";
}
