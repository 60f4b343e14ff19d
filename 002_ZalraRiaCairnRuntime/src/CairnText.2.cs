using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Localization;
using ZalraRia.Cairn.Visibility;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// Cairn's player-facing text. Nothing here is decided - only how a decided thing is said.
    /// </summary>
    public static class CairnText
    {
        public static ProductTranslations Translations { get; private set; }
        static CyribexTranslations catalog;

        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            // Language names match without regard to case.
            var tables = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var assembly = typeof(CairnText).Assembly;
            foreach (var language in CyribexLanguages.Supported)
            {
                var resource = "Cairn.localization." + language + ".json";
                using (var stream = assembly.GetManifestResourceStream(resource))
                {
                    // A language with no embedded table is skipped, so only the bundled languages
                    // get tables.
                    if (stream == null) continue;
                    using (var reader = new StreamReader(stream))
                        tables.Add(language, reader.ReadToEnd());
                }
            }
            Translations = new ProductTranslations("cairn", tables);
            catalog = CyribexTranslations.Register(metadata, Translations, logger: log);
        }

        /// <summary>
        /// These are empty or zero before Initialize and after Shutdown.
        /// </summary>
        public static string Language => catalog?.Language ?? "";
        public static long Revision => Translations?.Revision ?? 0;
        public static void Tick() => catalog?.Update();

        public static void Shutdown()
        {
            catalog?.Dispose();
            catalog = null;
            Translations = null;
        }

        /// <summary>
        /// Until the catalog exists, the key itself is shown as text.
        /// </summary>
        public static string Text(string key) => catalog?.Text(key) ?? key;
        public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;

        /// <summary>The setting's name as the player reads it.</summary>
        public static string SettingName(CairnSetting setting)
        {
            // Visibility settings get a composed name: the effect name put into a remove or
            // allow-removing template.
            if (setting.Section == "2 - Visibility"
             || setting.Section == "3 - Visibility Server")
            {
                // Single throws unless exactly one effect name ends the key, so effect names must
                // not be suffixes of one another.
                var effect = VisibilityEffects.All.Single(e => setting.Key.EndsWith(e.Name, StringComparison.Ordinal));
                var key = setting.Section == "2 - Visibility" ? "setting_remove" : "setting_allow_removing";
                return Format(key, Text(CairnTextKeys.Effect(effect.Effect)));
            }
            return Text(CairnTextKeys.Setting(setting));
        }

        /// <summary>A setting's one-line description as the player reads it.</summary>
        public static string SettingHelp(CairnSetting setting)
        {
            // Tidy pins is checked by reference before the section rules, and it uses its own
            // description.
            if (ReferenceEquals(setting, CairnSettings.Map.TidyPins)) return Text("tidy_pins_description");
            if (setting.Section == "2 - Visibility"
             || setting.Section == "3 - Visibility Server")
            {
                var effect = VisibilityEffects.All.Single(e => setting.Key.EndsWith(e.Name, StringComparison.Ordinal));
                var key = setting.Section == "2 - Visibility" ? "help_remove" : "help_allow_removing";
                return Format(key, Text(CairnTextKeys.Effect(effect.Effect)));
            }
            return Text(CairnTextKeys.SettingHelp(setting));
        }

        /// <summary>A pin type as the player reads it in the pin row.</summary>
        public static string PinTypeName(string type) =>
            CairnTextKeys.PinTypes.Contains(type) ? Text(CairnTextKeys.PinType(type)) : type;

        /// <summary>Shows a centred notice, or logs it where there is no HUD.</summary>
        public static void Centre(string text, CyribexLog log)
        {
            // No HUD, or no UI allowed: the notice goes to the log instead.
            if (!CyribexHeadless.AllowsUi || MessageHud.instance == null)
            {
                log.Info(text);
                return;
            }

            var owner = Plugin.Source;
            // The Crucible UI notice is used only while Cairn's registration is active; otherwise
            // the game's centre message is shown.
            if (owner != null && owner.IsActive && CrucibleUiPlugin.Active)
            {
                KitNotices.Show(owner, new KitNotice(
                    text, KitNoticeKind.Bronze, "", 0, null, true, false, true));
                return;
            }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }
    }
}
