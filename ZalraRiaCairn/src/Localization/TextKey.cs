namespace ZalraRia.Cairn.Localization;

/// <summary>
/// A localized-string key and how many positional arguments it takes.
/// </summary>
public readonly struct TextKey
{
  /// <summary>
  /// Arguments is stored as given and not checked against the text's placeholders.
  /// </summary>
  public TextKey(string key, int arguments = 0)
  {
    Key = key;
    Arguments = arguments;
  }

  public string Key { get; }

  /// <summary>The number of positional arguments ({0} through {n-1}), zero for a plain string.</summary>
  public int Arguments { get; }

  public override string ToString() => Key;
}
