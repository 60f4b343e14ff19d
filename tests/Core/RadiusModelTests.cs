/*
 * Traces the radius model through its terms: land or ship base, altitude, forest by biome,
 * daylight and weather penalties with their reduction factors, the min/max clamp, interiors, and
 * the disabled path that scales the game's own radius.
 */
using Xunit;
using ZalraRia.Cairn.Radius;

namespace Cairn.Tests.Core;

public class RadiusModelTests
{
    // Land 200, sea 300, altitude bonus 1, forest penalty 0.3, daylight 0.5, weather 0.5.
    static readonly RadiusValues Values = new(0f, 10000f, 200f, 300f, 1f, 0.3f, 0.5f, 0.5f);

    // A light of magnitude 1 makes the light term zero.
    static RadiusInputs Open() => new() { DirectionalLight = new Rgb(1f, 0f, 0f) };

    /// <summary>
    /// Uses the shared values and no reduction factors unless others are passed.
    /// </summary>
    static float Radius(RadiusInputs inputs, RadiusValues? values = null, RadiusFactors? factors = null) =>
        RadiusModel.Compute(inputs, values ?? Values, factors ?? RadiusFactors.None).Radius;

    [Fact]
    public void LandSeaAndAltitude()
    {
        Assert.Equal(200f, Radius(Open()), 3);
        var ship = Open();
        ship.ShipNearby = true;
        // Ship uses the sea base and the first factor: 300*2 = 600.
        Assert.Equal(600f, Radius(ship, factors: new RadiusFactors(2f, 3f, 0f, 0f)), 3);
        var hill = Open();
        hill.Altitude = 200f;
        // Altitude 200 triples the open land radius, and mist pulls it down to 350.
        Assert.Equal(600f, Radius(hill), 3);
        hill.ParticleSystems = new[] { "mist" };
        Assert.Equal(350f, Radius(hill), 3);
    }

    [Fact]
    public void ForestTermsByBiome()
    {
        var forest = Open();
        forest.Biome = RadiusBiome.BlackForest;
        // Black Forest cuts the radius without InForest; Meadows needs InForest for the 0.3
        // penalty (200*0.7 = 140).
        Assert.Equal(115f, Radius(forest), 3);
        forest.Biome = RadiusBiome.Meadows;
        Assert.Equal(200f, Radius(forest), 3);
        forest.InForest = true;
        Assert.Equal(140f, Radius(forest), 3);
        forest.Biome = RadiusBiome.Plains;
        Assert.Equal(210f, Radius(forest), 3);
        forest.ForestFactor = 0.5f;
        Assert.Equal(150f, Radius(forest), 3);
    }

    [Fact]
    public void DaylightAndWeatherPenaltiesWithTheirReductions()
    {
        var night = new RadiusInputs { DirectionalLight = new Rgb(0.4f, 0f, 0f) };
        // Light 0.4 leaves a light term of 0.6; times daylight 0.5 is a 0.3 penalty, 200*0.7 =
        // 140; the fourth factor halves it, 200*0.85 = 170.
        Assert.Equal(140f, Radius(night), 3);
        Assert.Equal(170f, Radius(night, factors: new RadiusFactors(1f, 1f, 0f, 0.5f)), 3);
        var foggy = Open();
        foggy.FogDensity = 0.05f;
        foggy.ParticleSystems = new[] { "Mist" };
        // Fog with mist takes the full weather 0.5, giving 100; the third factor 0.2 shrinks that
        // to 0.4, giving 120.
        Assert.Equal(100f, Radius(foggy), 3);
        Assert.Equal(120f, Radius(foggy, factors: new RadiusFactors(1f, 1f, 0.2f, 0f)), 3);
    }

    [Fact]
    public void ClampsAndInteriors()
    {
        Assert.Equal(150f, Radius(Open(), Values.With(maximum: 150f)), 3);
        Assert.Equal(250f, Radius(Open(), Values.With(minimum: 250f)), 3);
        // With minimum 500 over maximum 100, the maximum wins.
        Assert.Equal(100f, Radius(Open(), Values.With(minimum: 500f, maximum: 100f)), 3);
        var dark = new RadiusInputs { FogDensity = 1f, ParticleSystems = new[] { "Mist", "Mist" } };
        // With both penalties at full, the multiplier stops at 0.2.
        Assert.Equal(0.2f, RadiusModel.Compute(dark, new RadiusValues(0f, 10000f, 200f, 300f, 1f, 0.3f, 1f, 1f), RadiusFactors.None).Multiplier, 3);
        var inside = Open();
        inside.Interior = true;
        // An interior ignores the maximum of 10 here, giving 40, and gives 10 when land is 30.
        Assert.Equal(40f, Radius(inside, Values.With(maximum: 10f)), 3);
        Assert.Equal(10f, Radius(inside, Values.With(land: 30f)), 3);
    }

    [Fact]
    public void DisabledKeepsTheGameRadiusWithFactors()
    {
        var factors = new RadiusFactors(2f, 1.5f, 0f, 0f);
        // The second factor scales land (100*1.5 = 150) and the first scales ship (100*2 = 200);
        // NaN yields 0.
        Assert.Equal(150f, RadiusModel.Disabled(100f, false, factors));
        Assert.Equal(200f, RadiusModel.Disabled(100f, true, factors));
        Assert.Equal(0f, RadiusModel.Disabled(float.NaN, false, factors));
        // Held() replaces the configured 900 land radius with 200.
        Assert.Equal(200f, new RadiusValues(0f, 9000f, 900f, 900f, 0f, 0f, 0f, 0f).Held().Land);
    }
}
