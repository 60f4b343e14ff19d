namespace ZalraRia.Cairn.Hud;

/// <summary>
/// Keeps a Status Row on screen through the closes around a window rebuild. A scale change
/// closes and rebuilds the windows, so for the frames of that transition the rows would
/// flicker off and on once per change. Only a close that the window follows within a few
/// frames is held over.
/// </summary>
public sealed class StatusRowHold
{
    /// <summary>Frames the hold runs for once the window closes under it: 67ms at 30 frames a second.</summary>
    public const int ReleaseFrames = 2;

    private bool holding;
    private int lastOpenFrame;

    public bool Holding(bool windowOpen, int frame)
    {
        if (windowOpen)
        {
            holding = true;
            lastOpenFrame = frame;
            return true;
        }

        // The frame check rejects a frame number that goes backwards. The hold lasts through frame
        // lastOpen + 2 and then drops until the window reopens.
        if (holding && frame >= lastOpenFrame && frame - lastOpenFrame <= ReleaseFrames)
        {
            return true;
        }

        holding = false;
        return false;
    }

    public void Reset() => holding = false;
}
