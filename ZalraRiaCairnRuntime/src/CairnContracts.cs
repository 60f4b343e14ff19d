/*
 * Adjusts the game's HUD and links Cairn to other components through capabilities and conversions.
 * A Harmony postfix on the status-effect update narrows the icon rows around an occupied HUD area,
 * and it holds that width while a window is open. A weather-event ticker reads a detail or basic
 * capability into a warning line each frame. A separate present step raises a centre notice from
 * that tick's results. Registration offers Cairn's live values as capabilities. The import class
 * registers one-time conversions that snapshot and hash source files at preview and recheck them
 * at apply, and it queues marker choices until a matching character and world are loaded.
 */
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Meadworks.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cairn.Runtime
{
    /// Gives status effects more rows when a full row would run into the
    /// occupied part of the HUD. The icons are laid out leftwards from the
    /// list root in steps of the game's spacing.
    ///
    /// While a game window is open the width is held, not recomputed, and it
    /// can only stay the same or narrow; the held width is released once the
    /// window closes.
    public static class CairnStatusRoom
    {
        /// <summary>
        /// The postfix runs after the game has placed the status icons on each update, so Apply can
        /// move them into narrower rows.
        /// </summary>
        [HarmonyPatch(typeof(global::Hud), nameof(global::Hud.UpdateStatusEffects))]
        internal static class Patches
        {
            /// <summary>
            /// Priority.Last orders this postfix after other Harmony postfixes on the same method,
            /// so the positions written here are the ones that stay.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix(global::Hud __instance)
            {
                // Any failure sends the icons back to the game's configured layout and clears the
                // held width, so a half-finished adjustment is not left on screen.
                try { Apply(__instance); }
                catch (Exception e)
                {
                    Reset();
                    // Only the exception type name is logged, and only when a log exists.
                    Plugin.Log?.Warning("Cairn status effect room: " + e.GetType().Name);
                }
            }
        }

        // Four world corners, reused for every GetWorldCorners call.
        private static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Each non-held Apply is decided by this object from the window state and the frame
        /// number; its exact rule lives in StatusRowHold.
        /// </summary>
        private static readonly StatusRowHold hold = new StatusRowHold();

        /// <summary>
        /// True while the icons sit at a width other than the configured one. It lets Apply skip
        /// work when the game's own layout stands, and it tells Reset whether positions need
        /// restoring.
        /// </summary>
        private static bool adjusted;
        /// <summary>
        /// This is the last width measured with no window open. Zero means none is recorded, as
        /// after Reset, and then a held frame uses the configured width.
        /// </summary>
        private static int heldPerRow;

        /// <summary>
        /// A window counts as open for the inventory, the menu or the minimap, or when the kit
        /// windows flag reports the HUD as blocked. A failure reading that flag counts as no
        /// window.
        /// </summary>
        private static bool WindowOpen()
        {
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return true;

            try { return Cyribex.Crucible.UI.KitWindows.HudBlocked; }
            catch { return false; }
        }

        /// <summary>
        /// Example: with 8 configured, a measured width of 5 is recorded and placed, and adjusted
        /// becomes true. If a window then opens, the held width is min(5, 8) = 5. Once the width
        /// measures 8 again, the icons are placed back once and adjusted clears.
        /// </summary>
        private static void Apply(global::Hud hud)
        {
            if (hud == null || hud.m_statusEffectListRoot == null) return;

            var effects = hud.m_statusEffects;
            // The floor of 1 keeps a zero or negative game setting from dividing by zero in Place.
            int configured = Math.Max(1, hud.m_effectsPerRow);
            int per = configured;
            var canvas = hud.m_rootObject != null ? hud.m_rootObject.transform as RectTransform : null;

            // Holding is asked on every update, whatever the branch, so it sees each frame's
            // window state.
            bool held = hold.Holding(WindowOpen(), Time.frameCount);
            if (held)
            {
                // Taking the minimum with the configured count keeps a held width from ever being
                // wider than the game's current setting.
                per = heldPerRow > 0 ? Math.Min(heldPerRow, configured) : configured;
            }
            else if (effects.Count > 1 && canvas != null && effects[0] != null)
            {
                // The tuple's bool is passed through as it stands. Items 2 and 4 give a horizontal
                // start and start-plus-extent, and Items 3 and 5 give the same for the vertical.
                var hudArea = CairnHud.Occupied();

                // Unity fills corners in the order bottom-left, top-left, top-right, bottom-right,
                // so index 0 and index 2 are opposite corners of the first icon.
                effects[0].GetWorldCorners(corners);
                var lowerLeft = canvas.InverseTransformPoint(corners[0]);
                var upperRight = canvas.InverseTransformPoint(corners[2]);
                // The x value is the icon centre measured from the canvas's left edge. The y value
                // is the distance down from the canvas top to the icon's upper edge. Example: xMin
                // -960 and a centre at 800 give 1760; yMax 540 and a top at 500 give 40.
                float screenX = (lowerLeft.x + upperRight.x) * 0.5f - canvas.rect.xMin;
                float screenY = canvas.rect.yMax - Mathf.Max(lowerLeft.y, upperRight.y);

                // The icons are children of the list root, so one icon's own
                // pitch is that root's scale. The game's spacing is in the
                // root's pixels; the corners are the canvas's.
                var root = hud.m_statusEffectListRoot;
                // A canvas scale of zero falls back to a ratio of 1 rather than dividing by it.
                // Example: a root scale of 1.0 over a canvas scale of 0.8 gives a ratio of 1.25,
                // so a spacing of 40 becomes a pitch of 50.
                float ratio = canvas.lossyScale.x != 0f
                    ? root.lossyScale.x / canvas.lossyScale.x : 1f;
                float pitch = hud.m_statusEffectSpacing * ratio;

                // The icon row is passed as the vertical span from its top down by one pitch,
                // after the configured count, the first icon's x and the occupied area's spans.
                per = Hud.HudLayout.StatusEffectsPerRow(
                    configured,
                    screenX,
                    pitch,
                    hudArea.Item1, hudArea.Item2 + hudArea.Item4,
                    hudArea.Item3, hudArea.Item3 + hudArea.Item5,
                    screenY, screenY + pitch);
            }

            // Held frames reuse the recorded value instead of overwriting it, so the width
            // measured before the window opened survives until it closes.
            if (!held) heldPerRow = per;

            // Nothing is done while the game's own layout is correct. When a narrowed layout must
            // be undone, Place runs once more with the configured count and adjusted then clears.
            if (per == configured && !adjusted) return;

            Place(hud, per);
            adjusted = per != configured;
        }

        /// <summary>
        /// Columns step leftwards from x = -4 and rows step downwards, both by the game's spacing.
        /// Example: with 3 per row and a spacing of 46, icon 7 lands in row 2, column 1, at (-50,
        /// -92). Null entries still take up their slot.
        /// </summary>
        private static void Place(global::Hud hud, int perRow)
        {
            var effects = hud.m_statusEffects;
            for (int i = 0; i < effects.Count; i++)
            {
                var e = effects[i];
                if (e == null) continue;

                int row = i / perRow, col = i - row * perRow;
                var pos = new Vector2(-4f - col * hud.m_statusEffectSpacing,
                                      -row * hud.m_statusEffectSpacing);
                // Only positions that change are assigned.
                if (e.anchoredPosition != pos) e.anchoredPosition = pos;
            }
        }

        /// Returns the icons to the game's configured per-row layout and
        /// clears the held width.
        public static void Reset()
        {
            var hud = global::Hud.instance;
            // Icons are repositioned only if they were moved, and only when a HUD instance exists;
            // the state is cleared either way.
            if (adjusted && hud != null) Place(hud, Math.Max(1, hud.m_effectsPerRow));
            adjusted = false;
            hold.Reset();
            heldPerRow = 0;
        }
    }

    /// Fills the weather-event warning line the HUD shows, from the detail
    /// contract when it is offered and from the basic weather events contract
    /// otherwise, and raises a centre notice when the warning changes.
    public static class CairnTempest
    {
        /// <summary>
        /// These are the seconds of unscaled time between capability lookups.
        /// </summary>
        private const float LookInterval = 5f;

        /// <summary>
        /// Line is rebuilt on every Tick and stays None whenever any condition for showing a
        /// warning fails.
        /// </summary>
        public static TempestLine Line { get; private set; } = TempestLine.None;

        private static Func<Tuple<int, int, float, int, bool, int>> provider;
        private static Func<Tuple<int, int, float, int, bool, int, string>> detail;
        private static float nextLook;
        /// <summary>
        /// Starting at -1 makes the first Tick see a new generation and reset the notice.
        /// </summary>
        private static long session = -1L;
        private static readonly TempestNotice notice = new TempestNotice();

        /// <summary>
        /// A warning line formats its text key with the translated event name and the countdown. A
        /// clearing line uses the event name only, and an active line translates its key alone. Any
        /// other kind gives an empty string.
        /// </summary>
        public static string Text(TempestLine line)
        {
            switch (line.Kind)
            {
                case TempestLineKind.Warning:
                    return CairnText.Format(line.TextKey,
                        CairnText.Text(line.EventKey), line.Countdown);
                case TempestLineKind.Active:
                    return CairnText.Text(line.TextKey);
                case TempestLineKind.Clearing:
                    return CairnText.Format(line.TextKey,
                        CairnText.Text(line.EventKey));
                default: return "";
            }
        }

        public static void Tick(CyribexLog log)
        {
            // Clearing Line first means every early return below leaves no warning shown.
            Line = TempestLine.None;

            var s = Plugin.Settings;
            var p = Player.m_localPlayer;
            if (!Plugin.Ready || s == null || p == null) return;
            if (CairnModules.StepAside.SteppedAside(CairnModule.Hud)) return;

            long generation = Cyribex.Crucible.Plugin.Session.Generation;
            // A new session generation resets the notice state, so a change announced in the
            // previous session does not carry over.
            if (generation != session) { session = generation; notice.Reset(); }

            if (!s.Get(CairnSettings.Hud.Enabled) || !s.Get(CairnSettings.Hud.TempestWarnings)) return;
            if (!Read(out var reading) || !reading.Running) return;
            int biome = (int)p.GetCurrentBiome();
            bool reaches = TempestWarning.Reaches(reading.Biomes, biome, reading.LocalAffected);
            // An empty token, which is what the basic contract always yields, is passed as null.
            Line = TempestWarning.Line(true, (TempestKind)reading.Kind, reading.Phase, reading.SecondsLeft,
                reading.Biomes, biome, reading.LocalAffected,
                reading.Token.Length > 0 ? reading.Token : null);
            // These record what this tick saw for Present, which reads them only while Line has a
            // kind other than None.
            pendingRevision = reading.Revision;
            pendingPhase = reading.Phase;
            pendingReaches = reaches;
        }

        private static int pendingRevision;
        private static TempestPhase pendingPhase;
        private static bool pendingReaches;

        /// <summary>
        /// Look runs first so that a newly available contract is used on the same call. The detail
        /// contract wins whenever it resolved. The basic state is copied into the same reading
        /// shape with an empty token.
        /// </summary>
        static bool Read(out TempestReading reading)
        {
            Look();
            if (detail != null) return TempestDetail.TryRead(detail, out reading);
            reading = default;
            if (!WeatherEventsContract.TryRead(provider, out var state)) return false;
            reading = new TempestReading((int)state.Kind, state.Phase, state.SecondsLeft,
                state.Biomes, state.LocalAffected, state.Revision, "");
            return true;
        }

        public static void Reset()
        {
            // Clearing nextLook lets the next Look resolve at once. Setting session to -1 forces a
            // notice reset on the next Tick.
            provider = null; detail = null; nextLook = 0f; session = -1L; notice.Reset(); Line = TempestLine.None;
            pendingReaches = false;
        }

        /// <summary>
        /// A centre notice is raised only while a line is shown, centre notices are enabled, and
        /// notice.Update returns true for this tick's revision, phase and reach.
        /// </summary>
        public static void Present(CyribexLog log)
        {
            if (Line.Kind != TempestLineKind.None && TempestNotice.CentreEnabled &&
                notice.Update(pendingRevision, pendingPhase, pendingReaches))
                CairnText.Centre(CairnText.Format("tempest_notice",
                    CairnText.Text(Line.EventKey)), log);
        }

        static void Look()
        {
            // detail is the resolver retry mechanism: one non-throwing lookup
            // per interval until present, then never another.
            if (detail != null || Time.unscaledTime < nextLook) return;
            // The next time is set before the lookup, so a lookup that throws still waits out the
            // full interval. Example: a look at t = 0 blocks the calls at t = 3 and allows the
            // next one at t = 5.
            nextLook = Time.unscaledTime + LookInterval;
            try
            {
                Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("meadworks.weather.events.detail",
                    TempestDetail.ContractVersion, out detail);
            }
            catch (Exception) { detail = null; }

            // Never downgrade: a valid detail contract outranks the basic one.
            if (detail != null || provider != null) return;
            try
            {
                // The basic contract is looked up only while neither contract is held. After it
                // resolves, only the detail contract is still retried.
                Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("meadworks.weather.events",
                    WeatherEventsContract.ContractVersion, out provider);
            }
            catch (Exception) { provider = null; }
        }
    }

    /// Registers Cairn's capability offers with Meadworks.
    public static class CairnContracts
    {
        /// <summary>
        /// A null registration is rejected. The delegates are method groups and lambdas, so each
        /// call from a consumer reads the current value. The explore radius ownership claim always
        /// answers true.
        /// </summary>
        public static void Register(ProductRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException("registration");
            registration.AddCapability<Func<float>>("meadworks.explore.current",
                ExploreCurrentContract.ContractVersion, CairnRadius.Current);
            registration.AddCapability<Func<bool>>("meadworks.cairn.weather_display",
                WeatherDisplayCapability.ContractVersion, CairnHud.ShowingWeather);
            registration.AddCapability<Func<bool>>("meadworks.cairn.sleep_display",
                SleepDisplay.ContractVersion, CairnHud.ShowingSleep);
            registration.AddCapability<Func<bool>>(FeatureOwnerContract.Id("explore_radius"),
                FeatureOwnerContract.ContractVersion, () => true);
            registration.AddCapability<Func<Tuple<bool, float, float, float, float>>>(
                "meadworks.hud.occupied", HudOccupiedContract.ContractVersion, CairnHud.Occupied);
        }
    }

    /// Offers other mods' settings and TimeWeatherHud marker choices as
    /// one-time conversions through Meadworks. Imported marker choices are
    /// queued and saved once the matching character and world are loaded.
    public sealed class CairnImport : IDisposable
    {
        /// <summary>
        /// This id is used for the marker file's availability check, as its snapshot id, and as its
        /// entry in the list of imported sources.
        /// </summary>
        private const string MarkerSource = "TimeWeatherHudMarkers";
        private readonly ConfigFile config;
        private readonly CairnConfig settings;
        private readonly CyribexLog log;
        /// <summary>
        /// Once set, Available reports nothing, Apply refuses previews, and Tick stops.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// This is the unscaled time of the next pending-marker check. Apply sets it to zero so
        /// that the next Tick checks at once.
        /// </summary>
        private float nextMarkers;
        private readonly List<IDisposable> registrations = new List<IDisposable>();

        /// <summary>
        /// One conversion is registered for each ImportSource value, with an id of "cairn."
        /// followed by the lowercased value name, plus one for the marker file. All of them share
        /// Apply, and every returned handle is kept for Dispose.
        /// </summary>
        public CairnImport(ConfigFile config, CairnConfig settings, CyribexLog log)
        {
            this.config = config; this.settings = settings; this.log = log;
            foreach (ImportSource s in Enum.GetValues(typeof(ImportSource)))
            {
                var source = s; var module = Source(source);
                registrations.Add(CyribexConversion.Register(new ConversionRegistration(
                    "cairn." + source.ToString().ToLowerInvariant(), "com.meadworks.cairn", module.Guid, module.Name,
                    () => Available(source.ToString(), PathFor(source)), () => Prepare(source),
                    (document, resolutions, backup) => Apply(document, backup))));
            }
            registrations.Add(CyribexConversion.Register(new ConversionRegistration(
                "cairn.timeweatherhudmarkers", "com.meadworks.cairn", ModuleStepAside.TimeWeatherHud.Guid,
                "TimeWeatherHud markers", () => Available(MarkerSource, MarkersPath), PrepareMarkers,
                (document, resolutions, backup) => Apply(document, backup))));
        }
        /// <summary>
        /// Dispose is idempotent: handles are disposed only on the first call.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            foreach (var r in registrations) r.Dispose(); registrations.Clear();
        }
        /// <summary>
        /// The queue is checked every 2 seconds. It needs queued text, a player and a world, and a
        /// set for this world name and character name. Example: a failure at t = 100 delays the
        /// next attempt to t = 130.
        /// </summary>
        public void Tick()
        {
            if (disposed || Time.unscaledTime < nextMarkers) return;
            nextMarkers = Time.unscaledTime + 2f;
            string raw = settings.Get(CairnSettings.Import.PendingMarkers);
            var player = Player.m_localPlayer; var znet = ZNet.instance;
            var world = znet != null ? znet.GetWorld() : null;
            if (raw.Length == 0 || player == null || znet == null || world == null) return;
            var markers = MarkerImport.Parse(raw);
            string playerName = player.GetPlayerName();
            var set = markers.For(world.m_name, playerName);
            if (set == null) return;
            string key = MarkerChoices.DataKey(znet.GetWorldUID());
            string previousData = null;
            // The current custom data entry is captured before saving, so the catch block can
            // restore it or remove it.
            bool hadData = player.m_customData.TryGetValue(key, out previousData);
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "Meadworks", "cairn");
                Directory.CreateDirectory(dir);
                // CreateNew with a fresh GUID name means each import writes its own backup and
                // never overwrites an earlier one.
                string backup = Path.Combine(dir, "markers-import-" + Guid.NewGuid().ToString("N") + ".bak");
                using (var writer = new StreamWriter(new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                    writer.Write(key + "\n" + (hadData ? previousData : "<absent>"));
                CairnMarkers.Save(set.Choices);
                // The applied set is removed from the queue by amending the setting. A refusal
                // throws, so the choices already saved are rolled back below.
                if (!CyribexConfig.Amend((ConfigEntry<string>)settings.Entry(CairnSettings.Import.PendingMarkers),
                    "com.meadworks.cairn", ConfigScope.Local, markers.Without(world.m_name, playerName), null, true).Applied)
                    throw new InvalidOperationException("Marker queue update refused.");
                log.Info("Imported Cairn marker choices for the current character/world; previous choices backed up at " + backup + ".");
            }
            catch (Exception e)
            {
                if (hadData) player.m_customData[key] = previousData;
                else player.m_customData.Remove(key);
                // Saving on set is turned off so that putting back the raw queue does not write
                // the config file. The finally block restores the flag even if the assignment
                // throws.
                bool saveOnSet = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
                try { settings.Entry(CairnSettings.Import.PendingMarkers).BoxedValue = raw; }
                finally { config.SaveOnConfigSet = saveOnSet; }
                nextMarkers = Time.unscaledTime + 30f;
                log.Warning("Marker import retained for retry: " + e.GetType().Name + ": " + e.Message);
            }
        }
        /// <summary>
        /// Sources is indexed by the enum's integer value, so its order must follow ImportSource.
        /// </summary>
        static ModuleSource Source(ImportSource source) { return ModuleStepAside.Sources[(int)source]; }
        static string PathFor(ImportSource source) { return Path.Combine(Paths.ConfigPath, SourceImport.FileName(source)); }
        static string MarkersPath { get { return Path.Combine(Paths.ConfigPath, SourceImport.MarkersFileName); } }
        /// <summary>
        /// The file counts as a server file only under the dedicated or local-authority roles.
        /// </summary>
        static bool ServerFile() { return Cyribex.Crucible.Plugin.Session.Role == SessionRole.Dedicated || Cyribex.Crucible.Plugin.Session.Role == SessionRole.LocalAuthority; }
        string Imported { get { return settings.Get(CairnSettings.Import.ImportedSources); } }
        /// <summary>
        /// A source is offered only if its file exists and its id is absent from the
        /// comma-separated imported list. Example: with "A,B" recorded, "B" is not offered. An
        /// empty list splits to one empty string, which matches no id.
        /// </summary>
        bool Available(string id, string path)
        {
            return !disposed && File.Exists(path) && !Imported.Split(',').Contains(id);
        }
        sealed class Snapshot { internal string Path = "", Id = "", Text = "", Hash = ""; }
        /// <summary>
        /// A preview without a plan is a marker preview. Its text lists each world/character set
        /// with its choice count, then the parser's notes; otherwise the plan's report is used.
        /// </summary>
        sealed class Preview
        {
            internal CairnImport Owner; internal Snapshot[] Sources = Array.Empty<Snapshot>();
            internal bool ServerFile; internal ImportPlan Plan; internal MarkerImport Markers;
            public override string ToString()
            {
                if (Plan == null) return "Source: TimeWeatherHud markers\n" +
                    string.Join("\n", Markers.Sets.Select(s => s.World + "/" + s.Character + ": " + s.Choices.Entries.Count + " choices (applied on matching character/world load)")) +
                    "\n" + string.Join("\n", Markers.Notes.Select(n => n.ToString()));
                return Plan.Report();
            }
        }
        /// <summary>
        /// Files over 1048576 bytes are refused before they are read. Text and Hash come from the
        /// same byte array, so the preview and the later check describe a single read.
        /// </summary>
        static Snapshot Read(string id, string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 1048576) throw new InvalidDataException("Import source exceeds 1 MiB.");
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    var data = bytes.ToArray();
                    using (var hash = SHA256.Create())
                    using (var reader = new StreamReader(new MemoryStream(data)))
                        return new Snapshot { Id = id, Path = path, Text = reader.ReadToEnd(),
                            Hash = BitConverter.ToString(hash.ComputeHash(data)) };
                }
            }
        }
        object Prepare(ImportSource source)
        {
            if (!Available(source.ToString(), PathFor(source))) throw new InvalidOperationException("Source is unavailable or already imported.");
            var selected = new List<ImportSource> { source };
            // NoFogBruh and BetterFog are imported together when both are available. Sorting keeps
            // their order the same whichever one started the import.
            if (source == ImportSource.NoFogBruhConfig || source == ImportSource.BetterFogConfig)
            {
                ImportSource other = source == ImportSource.NoFogBruhConfig ? ImportSource.BetterFogConfig : ImportSource.NoFogBruhConfig;
                if (Available(other.ToString(), PathFor(other))) selected.Add(other);
            }
            // Sorting by enum value gives the same snapshot and plan order whichever source
            // started the import.
            selected.Sort();
            var snapshots = selected.Select(s => Read(s.ToString(), PathFor(s))).ToArray();
            // The role is captured in the preview, so Apply can refuse it if the session role has
            // since changed.
            bool server = ServerFile();
            return new Preview { Owner = this, Sources = snapshots, ServerFile = server,
                Plan = SourceImport.Combine(snapshots.Select(s => SourceImport.Plan((ImportSource)Enum.Parse(typeof(ImportSource), s.Id), s.Text, server))) };
        }
        object PrepareMarkers()
        {
            if (!Available(MarkerSource, MarkersPath)) throw new InvalidOperationException("Marker source is unavailable or already imported.");
            var snapshot = Read(MarkerSource, MarkersPath);
            return new Preview { Owner = this, Sources = new[] { snapshot }, ServerFile = ServerFile(),
                Markers = MarkerImport.Parse(snapshot.Text) };
        }
        /// <summary>
        /// The checks run in this order: the preview belongs to this live instance, a backup is
        /// requested, the role is not Client, the role is unchanged, and every source is still
        /// available with the same SHA-256 hash. Any failure throws before anything is written.
        /// </summary>
        object Apply(object document, bool backup)
        {
            var preview = document as Preview;
            if (preview == null || preview.Owner != this || disposed) throw new ArgumentException("Wrong or expired Cairn preview.");
            if (!backup) throw new InvalidOperationException("Cairn import requires a backup.");
            if (Cyribex.Crucible.Plugin.Session.Role == SessionRole.Client) throw new InvalidOperationException("Disconnect before importing: remote config overlays must not replace this machine's preferences.");
            if (preview.ServerFile != ServerFile()) throw new InvalidOperationException("Session changed; preview again.");
            foreach (var snapshot in preview.Sources)
                if (!Available(snapshot.Id, snapshot.Path) || Read(snapshot.Id, snapshot.Path).Hash != snapshot.Hash)
                    throw new InvalidOperationException("Source changed; preview again.");
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            var entries = new List<ConfigEntryBase>();
            if (preview.Plan != null) foreach (var value in preview.Plan.Values)
            {
                // Single throws if a plan value's setting id matches no setting or more than one.
                // Every setting must also pass the authority check for its scope.
                var setting = CairnSettings.All.Single(s => s.Id == value.SettingId);
                var entry = settings.Entry(setting);
                if (!CyribexAuthority.Decide("com.meadworks.cairn", CairnConfig.Map(setting.Scope), true).Allowed)
                    throw new InvalidOperationException("Import blocked: " + setting.Key);
                values.Add(setting.Id, value.Value); entries.Add(entry);
            }
            if (preview.Markers != null)
            {
                // New marker sets are merged into whatever is already queued rather than replacing
                // it.
                values.Add(CairnSettings.Import.PendingMarkers.Id, MarkerImport.Parse(settings.Get(CairnSettings.Import.PendingMarkers)).Merge(preview.Markers).Serialize());
                entries.Add(settings.Entry(CairnSettings.Import.PendingMarkers));
            }
            // The imported list becomes the union of the old ids and this preview's ids, with
            // empty entries dropped. Example: "X" plus source Y gives "X,Y".
            values.Add(CairnSettings.Import.ImportedSources.Id, string.Join(",", Imported.Split(',')
                .Where(s => s.Length > 0).Concat(preview.Sources.Select(s => s.Id)).Distinct().ToArray()));
            entries.Add(settings.Entry(CairnSettings.Import.ImportedSources));
            var target = CyribexConversion.Target(config);
            ((IValidatedConversionTarget)target).Validate(values);
            bool applied = CyribexConfig.AmendBatch("com.meadworks.cairn", entries, () => { target.Backup(); target.WriteAtomic(values); },
                "Cairn import").Applied;
            if (!applied) throw new InvalidOperationException("Cairn import was refused before writing.");
            nextMarkers = 0f;
            string message = "Cairn imported " + string.Join(" + ", preview.Sources.Select(s => s.Id)) + "; backup retained. Source files unchanged.";
            log.Info(message); return message;
        }
    }
}
