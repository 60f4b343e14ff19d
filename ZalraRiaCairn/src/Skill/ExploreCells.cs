namespace ZalraRia.Cairn.Skill;

using System;

/// <summary>
/// The count of cells a detect reveals that were not explored before: the cells inside the disc
/// around the position, with the radius in cells rounded up, in bounds only, unexplored only.
/// </summary>
public static class ExploreCells
{
  /// <param name="px">The player's cell column.</param>
  /// <param name="py">The player's cell row.</param>
  /// <param name="radius">The detect radius in world metres.</param>
  /// <param name="pixelSize">Metres per cell.</param>
  /// <param name="textureSize">The texture's size per side.</param>
  /// <param name="explored">Whether the cell at the given index is already revealed.</param>
  public static int CountNew(int px, int py, float radius, float pixelSize, int textureSize, Func<int, bool> explored)
  {
    if (explored == null)
    {
      throw new ArgumentNullException(nameof(explored));
    }

    // The negated comparison also rejects a NaN cell size. Bad sizes count nothing rather than
    // throw.
    if (textureSize <= 0 || !(pixelSize > 0f) || float.IsInfinity(pixelSize) || float.IsNaN(radius)
      || float.IsInfinity(radius))
    {
      return 0;
    }

    // A negative radius counts as zero, so only the player's own cell is tested. Example: 100 m at
    // 12 m per cell is 8.33, rounded up to 9 cells.
    int cell = (int)Math.Ceiling(Math.Max(0f, radius) / pixelSize);
    long squared = (long)cell * cell;
    int count = 0;
    // The loops are clipped to the texture, so cells off its edge are never tested.
    for (int y = Math.Max(0, py - cell); y <= Math.Min(textureSize - 1, py + cell); y++)
    {
      for (int x = Math.Max(0, px - cell); x <= Math.Min(textureSize - 1, px + cell); x++)
      {
        long dx = x - px;
        long dy = y - py;
        // Cells are indexed row by row, y * textureSize + x.
        if (dx * dx + dy * dy <= squared && !explored(y * textureSize + x))
        {
          count++;
        }
      }
    }

    return count;
  }
}
