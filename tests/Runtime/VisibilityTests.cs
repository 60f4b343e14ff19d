/*
 * Checks that each removable visibility effect disappears when its setting is on and comes back
 * with the game's own values when the setting is off. Settings are changed through Set and picked
 * up by Apply, which runs time forward past Cairn's once-a-second read. Where an effect is
 * recomputed on environment change, SetEnvironment is called again before asserting. Further tests
 * cover emitters restored on shutdown, post-processing buffers a server may keep, and scene mist,
 * particle mist and snow glint.
 */
using UnityEngine;
using UnityEngine.PostProcessing;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Cairn.Visibility;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class VisibilityTests : CairnRun
{
    /// <summary>
    /// Writes the remove toggle for one effect through the boxed config entry.
    /// </summary>
    static void Set(VisibilityEffect effect, bool remove) => Plugin.Settings.Entry(CairnSettings.Visibility.Remove(effect)).BoxedValue = remove;

    /// <summary>Cairn reads its settings once a second.</summary>
    static void Apply() => Host.Run(1, 1.1f);

    [Fact]
    public void RemovesFogAndSmokeAndGivesTheGamesValuesBack()
    {
        Start();
        var smoke = new GameObject("smoke").AddComponent<Smoke>();
        smoke.m_alpha = 0.8f;
        var clear = EnvMan.instance.GetCurrentEnvironment();
        Set(VisibilityEffect.DistanceFog, true);
        Set(VisibilityEffect.Smoke, true);
        Apply();
        // Reapplying the environment makes the fog and smoke values be recomputed under the new
        // settings.
        EnvMan.instance.SetEnvironment(clear);
        Assert.Equal(0f, RenderSettings.fogDensity);
        Assert.Equal(0f, smoke.GetAlpha());

        Set(VisibilityEffect.DistanceFog, false);
        Set(VisibilityEffect.Smoke, false);
        // With removal off, smoke strength 0.5 scales the 0.8 alpha set above to the expected 0.4.
        Plugin.Settings.Entry(CairnSettings.VisibilityStrength.Smoke).BoxedValue = 0.5f;
        Apply();
        EnvMan.instance.SetEnvironment(clear);
        // The game's daytime fog density for this environment comes back unchanged.
        Assert.Equal(clear.m_fogDensityDay, RenderSettings.fogDensity);
        Assert.Equal(0.4f, smoke.GetAlpha(), 4);
    }

    [Fact]
    public void ShutdownRestoresOnlyTheEmittersCairnDisabled()
    {
        Start();
        // Two emitters: one Cairn will disable and one the game already disabled.
        var misty = new EnvSetup { m_name = "Misty", m_psystems = new[] { new GameObject("Mist"), new GameObject("Mist2") } };
        var ours = misty.m_psystems[0].AddComponent<MistEmitter>();
        var games = misty.m_psystems[1].AddComponent<MistEmitter>();
        games.enabled = false;
        Set(VisibilityEffect.MistEmitters, true);
        Apply();
        EnvMan.instance.SetEnvironment(misty);
        Assert.False(ours.enabled);

        // Destroying Cairn's object runs its shutdown, which re-enables only the emitter it had
        // turned off.
        Object.Destroy(Cairn.gameObject);
        Assert.True(ours.enabled);
        Assert.False(games.enabled);
    }

    [Fact]
    public void PostProcessingSkipsRemovedBuffersAndServersCanKeepEffects()
    {
        Start();
        var post = new GameObject("camera").AddComponent<PostProcessingBehaviour>();
        Set(VisibilityEffect.AmbientOcclusion, true);
        Apply();
        // The ambient-occlusion buffer is skipped, so only the fog model is rendered.
        post.OnPreRender();
        Assert.Equal(new[] { typeof(FogModel) }, post.Buffers);

        // Turning off the server allowance for ambient occlusion brings its buffer back even
        // though the remove setting is still on.
        Plugin.Settings.Entry(CairnSettings.VisibilityServer.Allow(VisibilityEffect.AmbientOcclusion)).BoxedValue = false;
        Apply();
        post.OnPreRender();
        Assert.Contains(typeof(AmbientOcclusionModel), post.Buffers);
    }

    [Fact]
    public void SceneMistParticleMistAndSnowGlintFollowTheirToggles()
    {
        Start();
        // Placed under EnvMan so it is found as the scene's ocean mist.
        var ocean = new GameObject("OceanMist");
        ocean.transform.SetParent(EnvMan.instance.transform, false);
        var mist = new GameObject("mist").AddComponent<ParticleMist>();
        mist.m_ps = new GameObject("ps").AddComponent<ParticleSystem>();
        mist.m_ps.particleCount = 5;
        int glint = Shader.PropertyToID(VisibilityTargets.SnowGlintProperty);
        // The glint starts at 1 so its drop to 0 can be seen.
        Shader.SetGlobalFloat(glint, 1f);
        Set(VisibilityEffect.OceanMist, true);
        Set(VisibilityEffect.ParticleMist, true);
        Set(VisibilityEffect.SnowGlint, true);
        Apply();
        // An extra frame lets per-frame effects take hold before the assertions.
        Host.Run();
        Assert.False(ocean.activeSelf);
        Assert.Equal(0, mist.m_ps.particleCount);
        Assert.Equal(0f, Shader.GetGlobalFloat(glint));

        Set(VisibilityEffect.OceanMist, false);
        Set(VisibilityEffect.ParticleMist, false);
        Apply();
        Assert.True(ocean.activeSelf);
        // With removal off, the particle system is expected to report a count of 1.
        Assert.Equal(1, mist.m_ps.particleCount);
    }
}
