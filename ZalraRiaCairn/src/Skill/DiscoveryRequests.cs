namespace ZalraRia.Cairn.Skill;

using System;
using System.Collections.Generic;

/// <summary>
/// Remembers recent pin discovery requests, so a pin that matches a request inside the window
/// counts as a natural discovery.
/// </summary>
public sealed class DiscoveryRequests
{
  /// <summary>How long a request stays matchable, in seconds.</summary>
  public const float WindowSeconds = 30f;

  /// <summary>
  /// A matched request is not removed, so one request can match several pins until it ages out.
  /// Duplicate requests are kept.
  /// </summary>
  readonly List<(string Name, int Type, float At)> pending = [];

  public void Record(string pinName, int pinType, float now)
  {
    // A null name is not stored, so it can never match.
    if (pinName == null)
    {
      return;
    }

    // Pruning on every record keeps the list no longer than one window's worth of requests.
    Prune(now);
    pending.Add((pinName, pinType, now));
  }

  /// <summary>A pin matches a request of the same name and type inside the window.</summary>
  public bool Natural(string pinName, int pinType, float now)
  {
    if (pinName == null)
    {
      return false;
    }

    Prune(now);
    // Names compare ordinally, so case must match exactly.
    foreach ((string Name, int Type, float) request in pending)
    {
      if (request.Type == pinType
        && string.Equals(request.Name, pinName, StringComparison.Ordinal))
      {
        return true;
      }
    }

    return false;
  }

  public void Clear() => pending.Clear();

  void Prune(float now)
  {
    // Requests older than the window, or more than the window in the future after a clock change,
    // are dropped; a clock that is not a number drops them all.
    pending.RemoveAll(r => float.IsNaN(now) || now - r.At > WindowSeconds || now < r.At - WindowSeconds);
  }
}
