/*
 * Fixes the outputs of the compass, clock and HUD text helpers at their boundaries: sector edges,
 * wrap-around at 360 and at midnight, NaN and negative inputs, ties and limits.
 */
using System.Linq;
using Xunit;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Radius;

namespace Cairn.Tests.Core;

public class CompassAndTextTests
{
    [Fact]
    public void BearingsPointsAndDistances()
    {
        // Heading(1, 0) reads 90, and a zero vector gives 0 rather than NaN; with the same
        // convention, Bearing's arguments here give 270.
        Assert.Equal(90f, Compass.Heading(1f, 0f), 3);
        Assert.Equal(0f, Compass.Heading(0f, 0f));
        Assert.Equal(270f, Compass.Bearing(10f, 0f, 0f, 0f), 3);
        // Sector edges: 22.5 already falls in NE, and 350 wraps back into N.
        Assert.Equal("N", Compass.Point(22.4f));
        Assert.Equal("NE", Compass.Point(22.5f));
        Assert.Equal("N", Compass.Point(350f));
        // 359.6 rounds to 360, which wraps to 0.
        Assert.Equal(0, Compass.Degrees(359.6f));
        // Below a kilometre the text is whole metres (869.5 rounds to 870); 2000 becomes
        // kilometres with one decimal; NaN gives an empty string.
        Assert.Equal("870 m", Compass.DistanceText(869.5f));
        Assert.Equal("2.0 km", Compass.DistanceText(2000f));
        Assert.Equal("", Compass.DistanceText(float.NaN));
    }

    [Fact]
    public void StripPositionsParkOutOfSpan()
    {
        // A 90-degree span across 240 units maps 30 degrees to 30/90*240 = 80, and 330 (that is,
        // -30) to -80.
        var right = Compass.OnStrip(30f, 0f, 90, 240);
        Assert.Equal(80f, right.Offset, 3);
        Assert.False(right.Parked);
        Assert.Equal(-80f, Compass.OnStrip(330f, 0f, 90, 240).Offset, 3);
        // 180 lies outside the ±45 span, so it is parked at the left end, -240/2 = -120.
        var behind = Compass.OnStrip(180f, 0f, 90, 240);
        Assert.True(behind.Parked);
        Assert.Equal(-120f, behind.Offset, 3);
        // A parked marker takes ParkedAlpha whatever its offset.
        Assert.Equal(Compass.ParkedAlpha, Compass.MarkerAlpha(true, 0f, 240));
        Assert.Equal(0.625f, Compass.EdgeFade(102f, 240), 3);
    }

    [Fact]
    public void TicksAndMarksAcrossNorth()
    {
        // Span 90 on width 90 maps one degree to one unit; ticks every 15 degrees from -45 to +45
        // show point letters at the compass points and numbers elsewhere.
        var ticks = Compass.Ticks(0f, 90, 90).ToList();
        Assert.Equal(new[] { "NW", "330", "345", "N", "15", "30", "NE" }, ticks.Select(t => t.Label));
        Assert.Equal(-45f, ticks[0].Offset, 3);
        // Over ±15 degrees, seven marks mean a 5-degree step: multiples of 15 are Number, north is
        // Point, the rest are Minor.
        var marks = Compass.Marks(0f, 30, 30).ToList();
        Assert.Equal(new[] { StripMarkKind.Number, StripMarkKind.Minor, StripMarkKind.Minor, StripMarkKind.Point,
            StripMarkKind.Minor, StripMarkKind.Minor, StripMarkKind.Number }, marks.Select(m => m.Kind));
    }

    [Fact]
    public void NearestPinsByDistanceLimitAndId()
    {
        // Distances are b 10, a 10, c 5, far 900; with limit 2 and range 500, c comes first and
        // the tie at 10 goes to a by id.
        var pins = new[] { new MarkerPin("b", 0f, 10f), new MarkerPin("a", 10f, 0f), new MarkerPin("c", 0f, 5f), new MarkerPin("far", 0f, 900f) };
        Assert.Equal(new[] { "c", "a" }, Compass.Nearest(pins, 0f, 0f, 2, 500f).Select(p => p.Id));
        // A range of 0 sets no distance limit, and a count above the pin total returns all four.
        Assert.Equal(4, Compass.Nearest(pins, 0f, 0f, 9, 0f).Count);
    }

    [Fact]
    public void ClockReadsTwentyFourAndTwelveHours()
    {
        // 0.5625 of a day is 13.5 hours; in 12-hour form 0 is 12 AM and 0.5 is 12 PM.
        Assert.Equal("13:30", Clock.Text(0.5625f, true));
        Assert.Equal("1:30 PM", Clock.Text(0.5625f, false));
        Assert.Equal("12:00 AM", Clock.Text(0f, false));
        Assert.Equal("12:00 PM", Clock.Text(0.5f, false));
        // -0.25 wraps to 0.75 (18:00), and NaN reads as midnight.
        Assert.Equal("18:00", Clock.Text(-0.25f, true));
        Assert.Equal("00:00", Clock.Text(float.NaN, true));
    }

    [Fact]
    public void HudTextJoinsItsParts()
    {
        // Day -3 is shown as 0, and with these flags the time part is empty.
        var clock = HudText.Clock(true, false, -3, 0.5f, true);
        Assert.Equal("0", clock.Day);
        Assert.Equal("", clock.Time);
        // Join puts two spaces between parts and drops an empty one; Dot uses a middle dot.
        Assert.Equal("a  b", HudText.Join("a", "b"));
        Assert.Equal("b", HudText.Join("", "b"));
        Assert.Equal("a · b", HudText.Dot("a", "b"));
        Assert.Equal("next", HudText.WithForecast("now", "next", false));
        Assert.Equal("now · next", HudText.WithForecast("now", "next", true));
        Assert.Equal("now", HudText.WithForecast("now", "", true));
        // 123 degrees lies in the SE sector, so the key is compass_se.
        var heading = HudText.Heading(123f);
        Assert.Equal("123", heading.Degrees);
        Assert.Equal("compass_se", heading.PointKey);
        // The first seven values are formatted: 149.5 rounds to 150, the fractions get two
        // decimals, only the sixth is signed (+0.50), and the final 1f has no string.
        var result = new RadiusResult(149.5f, 200f, 0.75f, -0.25f, 0f, 0.5f, 0f, 1f);
        Assert.Equal(new[] { "150", "200", "0.75", "-0.25", "0.00", "+0.50", "0.00" }, HudText.RadiusInputArguments(result));
    }
}
