/*
 * Binds every Cairn setting to a BepInEx configuration file and serves typed, normalized values
 * from the bound entries. The constructor binds each setting once with automatic saving off, then
 * writes the file a single time. The static Bind then registers the non-local, visible entries
 * with CyribexBlockedOptions and logs scope counts. Reads go through Get, which looks the entry up
 * in the shared dictionary, resolves server-authoritative settings through CyribexConfig.Effective
 * and applies the setting's Normalize; Radius, Skill, Removes and Strength group these reads into
 * value objects or policy calls. Shutdown untracks every entry and empties the dictionary, after
 * which any Entry or Get call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Radius;
using ZalraRia.Cairn.Skill;
using ZalraRia.Cairn.Visibility;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cairn.Runtime
{
    public sealed class CairnConfig
    {
        /// <summary>
        /// Owner key passed to blocked-option tracking, effective-value resolution and every
        /// setting's presentation.
        /// </summary>
        const string Product = "com.cyribex.cairn";
        readonly ConfigFile file;
        /// <summary>
        /// Holds one entry per setting, keyed by the setting object; it is filled only by the
        /// constructor through BindSetting and emptied by Shutdown.
        /// </summary>
        readonly Dictionary<CairnSetting, ConfigEntryBase> entries = new Dictionary<CairnSetting, ConfigEntryBase>();

        CairnConfig(ConfigFile file)
        {
            this.file = file;

            // With SaveOnConfigSet off, the binds in the loop don't write the file one setting at
            // a time; the single Save below writes it once with every entry present. The finally
            // restores the caller's flag even if a bind throws, though the Save is then skipped.
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (CairnSetting setting in CairnSettings.All) BindSetting(setting);
            }
            finally
            {
                file.SaveOnConfigSet = save;
            }

            file.Save();
        }

        /// <summary>
        /// Arguments are checked before any binding happens. Only entries that are neither Local
        /// nor hidden are tracked, so cheat entries are tracked as StartupCheat.
        /// </summary>
        public static CairnConfig Bind(ConfigFile file, CyribexLog log)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (log == null) throw new ArgumentNullException("log");

            CairnConfig result = new CairnConfig(file);
            foreach (KeyValuePair<CairnSetting, ConfigEntryBase> pair in result.entries
                .Where(p => p.Key.Scope != SettingScope.Local && !p.Key.Hidden))
                CyribexBlockedOptions.Track(Product, pair.Value, Map(pair.Key.Scope), true);

            log.Verbose("Configuration bound: " + Count(SettingScope.Local) + " Local, " +
                        Count(SettingScope.ServerAuthoritative) + " ServerAuthoritative, " +
                        CairnSettings.All.Count(s => s.Hidden) + " hidden.");
            // Logged on every bind, whatever the saved value is.
            log.Info("Retired setting retained and ignored: " + CairnSettings.Radius.ShowRadiusInputs.Id + ". Its saved value is preserved.");
            return result;
        }

        /// <summary>
        /// Cheat maps to StartupCheat; any unlisted scope throws rather than falling back to a
        /// default.
        /// </summary>
        public static ConfigScope Map(SettingScope scope)
        {
            switch (scope)
            {
                case SettingScope.Local: return ConfigScope.Local;
                case SettingScope.ServerAuthoritative: return ConfigScope.ServerAuthoritative;
                case SettingScope.Cheat: return ConfigScope.StartupCheat;
                default: throw new ArgumentException("Unknown scope.", "scope");
            }
        }

        public ConfigEntryBase Entry(CairnSetting setting)
        {
            ConfigEntryBase entry;
            // A null setting gives ArgumentNullException; a setting with no bound entry, including
            // every setting after Shutdown, gives ArgumentException.
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException("setting"), out entry))
                throw new ArgumentException("Not a Cairn setting.", "setting");
            return entry;
        }

        public T Get<T>(CairnSetting<T> setting)
        {
            // Settings in KeyboardShortcuts are declared as strings but bound as KeyboardShortcut
            // entries. Their value is serialized back to text and cast through object to T, so
            // callers see the string form. This path skips server-authoritative resolution.
            var shortcut = Entry(setting) as ConfigEntry<KeyboardShortcut>;
            if (shortcut != null) return setting.Normalize((T)(object)shortcut.Value.Serialize());

            var entry = (ConfigEntry<T>)Entry(setting);
            // Server-authoritative settings are resolved through CyribexConfig.Effective rather
            // than the local entry value, with the setting default passed in as well; local
            // settings read the entry directly.
            if (setting.Scope == SettingScope.ServerAuthoritative)
                return setting.Normalize(CyribexConfig.Effective(entry, Product, ConfigScope.ServerAuthoritative, setting.Default, true));
            return setting.Normalize(entry.Value);
        }

        /// <summary>
        /// Gives callers the typed KeyboardShortcut entry; a plain string setting throws instead of
        /// returning null.
        /// </summary>
        public ConfigEntry<KeyboardShortcut> ShortcutEntry(CairnSetting<string> setting)
        {
            return Entry(setting) as ConfigEntry<KeyboardShortcut> ??
                throw new ArgumentException(setting.Id + " is not a keyboard shortcut.", "setting");
        }

        /// <summary>
        /// Reads all eight radius settings on each call; when held is true the same values are
        /// passed through RadiusValues.Held before returning.
        /// </summary>
        public RadiusValues Radius(bool held)
        {
            RadiusValues values = new RadiusValues(Get(CairnSettings.Radius.MinimumRadius),
                Get(CairnSettings.Radius.MaximumRadius), Get(CairnSettings.Radius.LandExploreRadius),
                Get(CairnSettings.Radius.SeaExploreRadius), Get(CairnSettings.Radius.AltitudeRadiusBonus),
                Get(CairnSettings.Radius.ForestRadiusPenalty), Get(CairnSettings.Radius.DaylightRadiusScale),
                Get(CairnSettings.Radius.WeatherRadiusScale));
            return held ? values.Held() : values;
        }

        /// <summary>
        /// Builds a new SkillValues on every read, so it always reflects the current entry values,
        /// including server-effective ones.
        /// </summary>
        public SkillValues Skill
        {
            get
            {
                return new SkillValues(Get(CairnSettings.Skill.Enabled), Get(CairnSettings.Skill.ExperiencePerSquareKilometre),
                    Get(CairnSettings.Skill.LocationDiscoveryExperience), Get(CairnSettings.Skill.NewBiomeExperience),
                    Get(CairnSettings.Skill.LandRadiusAt100), Get(CairnSettings.Skill.WeatherPenaltyReductionAt100),
                    Get(CairnSettings.Skill.NightPenaltyReductionAt100), Get(CairnSettings.Skill.VantageLevel),
                    Get(CairnSettings.Skill.VantageCooldown));
            }
        }

        /// <summary>
        /// Passes both the local Remove choice and the server Allow setting for the effect;
        /// VisibilityPolicy decides from both.
        /// </summary>
        public bool Removes(VisibilityEffect effect, bool held)
        {
            return VisibilityPolicy.Removes(effect, Get(CairnSettings.Visibility.Remove(effect)),
                Get(CairnSettings.VisibilityServer.Allow(effect)), held);
        }

        public float Strength(CairnSetting<float> setting, bool held, params VisibilityEffect[] gates)
        {
            // Strength is allowed only if every gate is allowed by the server; with no gates,
            // allowed stays true and gateLike stays false.
            bool allowed = true, gateLike = false;
            // Example: with gates A (server allows) and B (server forbids), allowed ends false;
            // gateLike is true if either gate is gate-like.
            foreach (VisibilityEffect gate in gates)
            {
                allowed &= Get(CairnSettings.VisibilityServer.Allow(gate));
                gateLike |= VisibilityPolicy.IsGateLike(gate);
            }
            return VisibilityPolicy.Strength(Get(setting), allowed, held, gateLike);
        }

        public void Shutdown()
        {
            // Every entry is untracked, including Local and hidden ones that Bind never tracked.
            foreach (ConfigEntryBase entry in entries.Values) CyribexBlockedOptions.Untrack(entry);
            entries.Clear();
        }

        /// <summary>
        /// Picks the binding path from the setting's runtime generic type and stores the result. A
        /// type outside bool, int, float and string throws NotSupportedException.
        /// </summary>
        void BindSetting(CairnSetting setting)
        {
            ConfigEntryBase entry;
            switch (setting)
            {
                // This case must stay ahead of the general string case; otherwise shortcut
                // settings would bind as plain text. Shortcut settings always bind through
                // Describe, even if hidden or cheat-scoped.
                case CairnSetting<string> text when CairnSettings.KeyboardShortcuts.Contains(text):
                    entry = CyribexConfig.Bind(file, text.Section, text.Key, ParseShortcut(text.Default), Describe<KeyboardShortcut>(text, null), Map(text.Scope));
                    break;
                case CairnSetting<bool> boolean:
                    entry = Bind(boolean, null);
                    break;
                case CairnSetting<int> integer:
                    // Minimum and Maximum are cast to the entry type, so BepInEx clamps values to
                    // that range.
                    entry = Bind(integer, new AcceptableValueRange<int>((int)integer.Minimum, (int)integer.Maximum));
                    break;
                case CairnSetting<float> number:
                    entry = Bind(number, new AcceptableValueRange<float>((float)number.Minimum, (float)number.Maximum));
                    break;
                case CairnSetting<string> text:
                    entry = Bind(text, null);
                    break;
                default:
                    throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
            }
            // Dictionary.Add throws if a setting appears twice in CairnSettings.All.
            entries.Add(setting, entry);
        }

        ConfigDescription Describe<T>(CairnSetting setting, AcceptableValueBase acceptable)
        {
            ConfigDependency dependency = null;
            // Each group of settings gets an enabling condition. The conditions are lambdas, so
            // Get runs when the dependency is evaluated, not while binding. A setting matching
            // more than one test keeps the last assignment.
            if (setting == CairnSettings.Hud.ShowDay || setting == CairnSettings.Hud.ShowTime ||
                setting == CairnSettings.Hud.ShowWeather || setting == CairnSettings.Hud.ShowForecast ||
                setting == CairnSettings.Hud.ShowCompass || setting == CairnSettings.Hud.ShowHeading ||
                setting == CairnSettings.Hud.ShowMarkers || setting == CairnSettings.Hud.TempestWarnings ||
                setting == CairnSettings.Radius.ShowRadius)
                dependency = new ConfigDependency(() => Get(CairnSettings.Hud.Enabled),
                    () => "Requires " + CairnSettings.Hud.Enabled.Section + ": " + CairnSettings.Hud.Enabled.Key + ".");
            if (setting == CairnSettings.Radius.MinimumRadius || setting == CairnSettings.Radius.MaximumRadius ||
                     setting == CairnSettings.Radius.LandExploreRadius || setting == CairnSettings.Radius.SeaExploreRadius ||
                     setting == CairnSettings.Radius.AltitudeRadiusBonus || setting == CairnSettings.Radius.ForestRadiusPenalty ||
                     setting == CairnSettings.Radius.DaylightRadiusScale || setting == CairnSettings.Radius.WeatherRadiusScale)
                dependency = new ConfigDependency(() => Get(CairnSettings.Radius.Enabled),
                    () => "Requires " + CairnSettings.Radius.Enabled.Section + ": " + CairnSettings.Radius.Enabled.Key + ".");
            if (setting == CairnSettings.Skill.ExperiencePerSquareKilometre ||
                     setting == CairnSettings.Skill.LocationDiscoveryExperience ||
                     setting == CairnSettings.Skill.NewBiomeExperience ||
                     setting == CairnSettings.Skill.LandRadiusAt100 ||
                     setting == CairnSettings.Skill.WeatherPenaltyReductionAt100 ||
                     setting == CairnSettings.Skill.NightPenaltyReductionAt100 ||
                     setting == CairnSettings.Skill.VantageLevel || setting == CairnSettings.Skill.VantageCooldown)
                dependency = new ConfigDependency(() => Get(CairnSettings.Skill.Enabled),
                    () => "Requires " + CairnSettings.Skill.Enabled.Section + ": " + CairnSettings.Skill.Enabled.Key + ".");
            // Use24Hour needs both the HUD and the time display on.
            if (setting == CairnSettings.Hud.Use24Hour)
                dependency = new ConfigDependency(() => Get(CairnSettings.Hud.Enabled) && Get(CairnSettings.Hud.ShowTime),
                    () => "Requires HUD: Enabled and " + CairnSettings.Hud.ShowTime.Key + ".");
            if (setting == CairnSettings.Map.ShowAllNamesKey || setting == CairnSettings.Map.HoverScale)
                dependency = new ConfigDependency(() => Get(CairnSettings.Map.TidyPins),
                    () => "Requires 7 - Map: " + CairnSettings.Map.TidyPins.Key + ".");
            if (setting == CairnSettings.Hud.StripDegrees || setting == CairnSettings.Hud.CompassWidth)
                dependency = new ConfigDependency(() => Get(CairnSettings.Hud.Enabled) && Get(CairnSettings.Hud.ShowCompass),
                    () => "Requires HUD: Enabled and " + CairnSettings.Hud.ShowCompass.Key + ".");
            if (setting == CairnSettings.Hud.MaxMarkers || setting == CairnSettings.Hud.MaxDistance)
                dependency = new ConfigDependency(() => Get(CairnSettings.Hud.Enabled) && Get(CairnSettings.Hud.ShowMarkers),
                    () => "Requires HUD: Enabled and " + CairnSettings.Hud.ShowMarkers.Key + ".");

            // The presentation callback returns null when no translations are loaded. Otherwise it
            // looks up a localized name and help for the setting.
            var presentation = new ConfigPresentation<T>(Product, (_, language) =>
            {
                if (CairnText.Translations == null) return null;
                string displayName = CairnText.SettingName(setting), displayHelp = CairnText.SettingHelp(setting);
                // TidyPins uses its own help key instead of the generated one.
                string defaultHelp = setting == CairnSettings.Map.TidyPins ? "tidy_pins_description"
                    : Localization.CairnTextKeys.SettingHelp(setting);
                // A lookup that comes back as its own key, or as a generic remove or allow key,
                // counts as untranslated. It is replaced with null so the default text shows.
                if (displayName == Localization.CairnTextKeys.Setting(setting) || displayName == "setting_remove" || displayName == "setting_allow_removing") displayName = null;
                if (displayHelp == defaultHelp || displayHelp == "help_remove" || displayHelp == "help_allow_removing") displayHelp = null;
                return new ConfigPresentationText(displayName, null, displayHelp);
            });
            // The dependency is added ahead of the presentation only when one was chosen.
            return new ConfigDescription(setting.Description, acceptable,
                dependency == null ? new object[] { presentation } : new object[] { dependency, presentation });
        }

        ConfigEntry<T> Bind<T>(CairnSetting<T> setting, AcceptableValueBase acceptable)
        {
            // Cheat is checked first, so a hidden cheat setting still goes through BindCheat. That
            // path takes setting.Safe instead of Default and a plain description, with no
            // dependency or presentation.
            if (setting.Scope == SettingScope.Cheat)
                return CyribexConfig.BindCheat(file, setting.Section, setting.Key, setting.Safe, setting.Description, acceptable);
            if (setting.Hidden)
                return CyribexConfig.BindHidden(file, setting.Section, setting.Key, setting.Default, setting.Description, Map(setting.Scope), acceptable);
            return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default, Describe<T>(setting, acceptable), Map(setting.Scope));
        }

        public static KeyboardShortcut ParseShortcut(string text)
        {
            // Null or blank text, such as "  ", gives KeyboardShortcut.Empty. Any exception from
            // Deserialize also gives Empty, so a bad default never stops binding.
            text = (text ?? "").Trim();
            if (text.Length == 0) return KeyboardShortcut.Empty;
            try { return KeyboardShortcut.Deserialize(text); }
            catch (Exception) { return KeyboardShortcut.Empty; }
        }

        static int Count(SettingScope scope)
        {
            // Hidden settings are left out so the logged counts match the visible settings of each
            // scope.
            return CairnSettings.All.Count(s => s.Scope == scope && !s.Hidden);
        }
    }
}
