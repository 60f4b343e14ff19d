/*
 * Unit tests for weather classification and forecast arithmetic: mapping environment names to
 * categories, timing within the weather cycle, weighted selection from a pool, the chain of
 * upcoming changes, and the wind readout. The shared Pool has weights 2, 3 and 9, and the last
 * entry is flagged so it only takes part when the first override flag is set.
 */
using System.Linq;
using Xunit;
using ZalraRia.Cairn.Hud;

namespace Cairn.Tests.Core;

public class WeatherTests
{
    [Fact]
    public void CategoriesByNameAliasAndFallback()
    {
        // " snowstorm " is trimmed and matched as an alias, and "Misty Winter" maps to Mist. The
        // interior flag forces Indoors. The float picks the fallback: 0.01 stays Clear and 0.02
        // gives Cloudy, and an empty name with the last flag set is Cloudy too.
        Assert.Equal(WeatherCategory.Blizzard, WeatherCategories.Of(" snowstorm ", 0f, false));
        Assert.Equal(WeatherCategory.Mist, WeatherCategories.Of("Misty Winter", 0f, false));
        Assert.Equal(WeatherCategory.Indoors, WeatherCategories.Of("Clear", 0f, false, interior: true));
        Assert.Equal(WeatherCategory.Clear, WeatherCategories.Of("Swamp Summer", 0.01f, false));
        Assert.Equal(WeatherCategory.Cloudy, WeatherCategories.Of("Unknown", 0.02f, false));
        Assert.Equal(WeatherCategory.Cloudy, WeatherCategories.Of("", 0f, true));
        // BaseName drops the trailing season word. EventToken maps a Tempest_ name to its token
        // and returns null for ordinary weather.
        Assert.Equal("Rain", WeatherCategories.BaseName("Rain Winter"));
        Assert.Equal("blizzard", WeatherCategories.EventToken("Tempest_Whiteout"));
        Assert.Null(WeatherCategories.EventToken("Snow"));
    }

    [Fact]
    public void CycleArithmetic()
    {
        // At 250 in a 100-second period, 50 seconds remain, and exactly on a boundary (200) a full
        // 100 remain. A negative period gives 0. MinutesUntil rounds up: 61 s is 2, 60 s is 1, 0
        // is 0.
        Assert.Equal(50, WeatherForecast.SecondsUntilChange(250, 100));
        Assert.Equal(100, WeatherForecast.SecondsUntilChange(200, 100));
        Assert.Equal(0, WeatherForecast.Period(-5, 0));
        Assert.Equal(2, WeatherForecast.MinutesUntil(61));
        Assert.Equal(1, WeatherForecast.MinutesUntil(60));
        Assert.Equal(0, WeatherForecast.MinutesUntil(0));
    }

    static readonly ForecastEntry[] Pool =
    {
        new("Clear", 2f, false, false), new("Rain", 3f, false, false), new("Ashrain", 9f, true, false),
    };

    [Fact]
    public void SelectionDrawsByWeightThenOverrides()
    {
        // The sum is 5 because Ashrain is left out without its flag. A roll of 2 still picks
        // Clear, 2.5 falls in Rain's range, and the same roll returns Ashrain once its flag is
        // set. A roll of 99 picks nothing.
        Assert.Equal(5f, WeatherForecast.WeightSum(Pool));
        Assert.Equal("Clear", WeatherForecast.Select(Pool, 2f, false, false));
        Assert.Equal("Rain", WeatherForecast.Select(Pool, 2.5f, false, false));
        Assert.Equal("Ashrain", WeatherForecast.Select(Pool, 2.5f, true, false));
        Assert.Null(WeatherForecast.Select(Pool, 99f, false, false));
        // Filtered keeps the matching entries. When nothing matches it falls back to the named
        // entry, and with an empty fallback name it returns the same array.
        Assert.Equal(new[] { "Rain" }, WeatherForecast.Filtered(Pool, n => n == "Rain", "Clear").Select(e => e.Name));
        Assert.Equal(new[] { "Clear" }, WeatherForecast.Filtered(Pool, n => false, "Clear").Select(e => e.Name));
        Assert.Same(Pool, WeatherForecast.Filtered(Pool, n => false, ""));
    }

    [Fact]
    public void UpcomingChangesStopAtAGap()
    {
        // Trace: 570 lies in period 0 of a 600-second cycle, so period 1 starts 30 s ahead and
        // period 2 starts 630 s ahead, and both roll 3, which is Rain. Period 3 rolls 99, which
        // selects nothing, so the chain stops at two entries.
        var changes = WeatherForecast.Upcoming(570, 600, 5, Pool, false, false, p => p == 3 ? 99f : 3f, null!, "");
        Assert.Equal(new long[] { 30, 630 }, changes.Select(c => c.SecondsUntil));
        Assert.All(changes, c => Assert.Equal("Rain", c.Name));
        // A count of 0 yields no changes.
        Assert.Empty(WeatherForecast.Upcoming(0, 600, 0, Pool, false, false, p => 0f, null!, ""));
    }

    [Fact]
    public void WindIntensityPointAndPercent()
    {
        // Dead-still wind still reports an intensity of 0.05. π/2 radians reads as E. A percent of
        // 12.5 rounds to 13, and 3 is capped at 100.
        var calm = WeatherForecast.Wind(0f, 1f, new float[8]);
        Assert.Equal(0.05f, calm.Intensity, 3);
        Assert.Equal(0.5f, WeatherForecast.Wind(0f, 1f, new[] { 0f, 0.5f, 0f, 0.5f, 0f, 0.5f, 0f, 0.5f }).Intensity, 3);
        Assert.Equal("E", WeatherForecast.WindPoint((float)System.Math.PI / 2f));
        Assert.Equal(13, WeatherForecast.WindPercent(0.125f));
        Assert.Equal(100, WeatherForecast.WindPercent(3f));
        Assert.Equal(4, WeatherForecast.WindSeed(1000, 1000, 4));
    }
}
