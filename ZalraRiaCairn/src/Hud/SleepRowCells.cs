using System;

namespace ZalraRia.Cairn.Hud;

public readonly struct SleepRowCells
{
    public const float Moon = 18f;
    public const float Bed = 20f;
    public const float Gap = 3f;
    public const float CountMinWidth = 26f;
    public const float BoostGap = 8f;
    public const float BoostWidth = 36f;
    public const float Rivet = 9f;
    public const float RivetInset = 3f;
    public const float Edge = 14f;     // The floor for MoonX whatever the panel width.
    /// <summary>
    /// The group is 18 + 3 + 20 + 3 + 26 + 8 + 36 = 114 wide.
    /// </summary>
    public const float GroupWidth = Moon + Gap + Bed + Gap + CountMinWidth + BoostGap + BoostWidth;

    public SleepRowCells(float width, float height)
    {
        // Example: width 240 puts MoonX at (240 - 114) / 2 = 63; a panel narrower than 142 is held
        // at 14.
        MoonX = Math.Max(Edge, (width - GroupWidth) / 2f);   // The group is centred, never closer than Edge to the left.
        BedX = MoonX + Moon + Gap;
        CountX = BedX + Bed + Gap;
        CountWidth = CountMinWidth;
        BoostX = CountX + CountWidth + BoostGap;
    }

    public float MoonX { get; }
    public float BedX { get; }
    public float CountX { get; }
    public float CountWidth { get; }
    public float BoostX { get; }
}
