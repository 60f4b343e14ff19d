namespace ZalraRia.Cairn.Skill;

/// <summary>
/// Tracks what is revealing fog cells right now. Scopes nest: entering returns the previous source,
/// which is given back on exit.
/// </summary>
public sealed class ExploreScope
{
  /// <summary>The innermost source, or the default outside every scope.</summary>
  public ExploreSource Current { get; private set; }

  /// <summary>Enter a scope, getting the previous source to give back in Exit.</summary>
  public ExploreSource Enter(ExploreSource source)
  {
    // Handing back the old source lets nested scopes restore it in reverse order. Exiting out of
    // order leaves whatever source was passed last.
    ExploreSource previous = Current;
    Current = source;
    return previous;
  }

  public void Exit(ExploreSource previous) => Current = previous;
}
