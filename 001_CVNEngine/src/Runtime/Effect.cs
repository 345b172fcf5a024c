namespace CVNEngine.Runtime;

/// <summary>Something the runtime asks the player to carry out: a transition, a hide, a sound, a notice or a UI action.</summary>
public abstract record Effect;

public sealed record TransitionEffect(TransitionSpec Spec) : Effect
{
    /// <summary>
    /// Computed on each read, so it always matches Spec.Kind.
    /// </summary>
    public string Name => Spec.Kind;
}

/// <summary>
/// Holds the sprite state that the effect hides.
/// </summary>
public sealed record HideEffect(SpriteState Sprite) : Effect;
