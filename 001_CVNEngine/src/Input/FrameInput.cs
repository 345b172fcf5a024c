namespace CVNEngine.Input;

/// <summary>
/// Input events, kept both for the last poll and accumulated over the frame underway.
///
/// Clicks, right clicks, presses and keys accumulate across the polls of one frame; the frame's
/// events start afresh with the first poll after the frame ends. Wheel movement is not
/// accumulated: a frame reads the last non-zero movement reported.
/// </summary>
public sealed class FrameInput
{
    /// <summary>The events of the last poll, or those of the whole frame while it is drawn.</summary>
    public Edges Now => _inDraw ? _frame : _poll;

    public bool StartsFrame => _frameStart;
    /// <returns>True when the reported events began a new frame.</returns>
    public bool Poll(bool clicked, bool rightClicked, bool pressed, int wheel, IEnumerable<int> keysDown)
    {
        // Read before the reset so the return value tells whether this poll opened the frame.
        var starts = _frameStart;
        // The flag starts true, so the very first poll also opens a frame.
        if (_frameStart) { _frame = new(); _frameStart = false; }
        _poll = new() { Clicked = clicked, RightClicked = rightClicked, Pressed = pressed, Wheel = wheel };
        foreach (var k in keysDown) { _poll.Keys.Add(k); _frame.Keys.Add(k); }
        _frame.Clicked |= clicked; _frame.RightClicked |= rightClicked; _frame.Pressed |= pressed;
        // Only non-zero movement is kept, so a later idle poll doesn't erase earlier wheel
        // movement.
        if (wheel != 0) _frame.Wheel = wheel;
        return starts;
    }

    /// <summary>An action taken through the API counts as a click for the frame underway.</summary>
    public void AddClick(bool keyActivated)
    {
        // A click added after EndFrame and before the next Poll is cleared when that Poll opens
        // the new frame.
        _poll.Clicked = _frame.Clicked = true;
        if (keyActivated) _poll.KeyActivated = _frame.KeyActivated = true;
    }

    public void BeginDraw() => _inDraw = true;
    public void EndFrame() { _inDraw = false; _frameStart = true; }

    /// <summary>
    /// The events seen in one poll or over one frame.
    /// </summary>
    public sealed class Edges
    {
        public bool Clicked, RightClicked, Pressed, KeyActivated;
        public int Wheel;
        public HashSet<int> Keys { get; } = new();
    }

    private Edges _poll = new(), _frame = new();
    private bool _frameStart = true, _inDraw;
}
