/*
 * Loads Cairn's translation documents embedded in the assembly, registers them with the Cyribex
 * translation catalog, and turns keys, settings and pin types into display text. Until Initialize
 * runs and after Shutdown, Text and Format return the key unchanged, Language is empty and
 * Revision is zero. Tick forwards per-frame updates to the catalog. Centre puts a message on
 * screen through Crucible UI notices where available, otherwise through the game's message HUD,
 * and on a process without UI writes it to the log.
 */
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Localization;
using ZalraRia.Cairn.Visibility;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraRia.Cairn.Runtime
{
    public static class CairnText
    {
        /// <summary>
        /// Null before Initialize and after Shutdown; every member reads it through a null check.
        /// </summary>
        static CyribexTranslations catalog;
        public static ProductTranslations Translations { get; private set; }

        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            // Language codes are keys compared without regard to case, and Add throws on a code
            // already present under that comparison.
            var documents = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var assembly = typeof(CairnText).Assembly;

            foreach (var language in CyribexLanguages.Supported)
            {
                // Resources are named "Cairn.localization.<language>.json"; a supported language
                // with no embedded resource is skipped, so the set may hold fewer languages than
                // supported.
                using (var stream = assembly.GetManifestResourceStream("Cairn.localization." + language + ".json"))
                {
                    if (stream == null)
                    {
                        continue;
                    }
                    using (var reader = new StreamReader(stream))
                    {
                        documents.Add(language, reader.ReadToEnd());
                    }
                }
            }

            Translations = new ProductTranslations("cairn", documents);
            catalog = CyribexTranslations.Register(metadata, Translations, null, log);
        }

        public static string Language => catalog?.Language ?? "";
        public static long Revision => Translations?.Revision ?? 0;

        public static string Text(string key)
        {
            // Falls back to the raw key when no catalog is loaded or the catalog returns null.
            return catalog?.Text(key) ?? key;
        }

        public static string Format(string key, params object[] arguments)
        {
            return catalog?.Format(key, arguments) ?? key;
        }

        public static string SettingName(CairnSetting setting)
        {
            // Visibility settings are named by their effect: the key must end with exactly one
            // effect's Name, otherwise Single throws. The client section formats "setting_remove"
            // and the server section "setting_allow_removing" with that effect's translated name.
            if (setting.Section == "2 - Visibility" || setting.Section == "3 - Visibility Server")
            {
                var effect = VisibilityEffects.All.Single(e => setting.Key.EndsWith(e.Name, System.StringComparison.Ordinal));
                return Format(setting.Section == "2 - Visibility" ? "setting_remove" : "setting_allow_removing",
                    Text(CairnTextKeys.Effect(effect.Effect)));
            }
            // Every other setting maps straight to its own text key.
            return Text(CairnTextKeys.Setting(setting));
        }

        public static string SettingHelp(CairnSetting setting)
        {
            // The tidy-pins setting is matched by reference and has its own description key
            // instead of a derived one.
            if (ReferenceEquals(setting, CairnSettings.Map.TidyPins))
            {
                return Text("tidy_pins_description");
            }
            // Visibility settings get help built the same way as their names, with "help_remove"
            // or "help_allow_removing".
            if (setting.Section == "2 - Visibility" || setting.Section == "3 - Visibility Server")
            {
                var effect = VisibilityEffects.All.Single(e => setting.Key.EndsWith(e.Name, System.StringComparison.Ordinal));
                return Format(setting.Section == "2 - Visibility" ? "help_remove" : "help_allow_removing",
                    Text(CairnTextKeys.Effect(effect.Effect)));
            }
            return Text(CairnTextKeys.SettingHelp(setting));
        }

        public static string PinTypeName(string type)
        {
            // A pin type not listed among the known types is shown as its raw type string.
            return CairnTextKeys.PinTypes.Contains(type) ? Text(CairnTextKeys.PinType(type)) : type;
        }

        public static void Tick()
        {
            catalog?.Update();
        }

        public static void Shutdown()
        {
            catalog?.Dispose();
            catalog = null;
            Translations = null;
        }

        public static void Centre(string text, CyribexLog log)
        {
            // On screen only when UI is allowed and the game's message HUD exists; otherwise the
            // text goes to the log.
            if (CyribexHeadless.AllowsUi && MessageHud.instance != null)
            {
                var source = Plugin.Source;
                // The Crucible UI notice path needs Cairn's own registration to be present and
                // active and Crucible UI to be active.
                if (source != null && source.IsActive && CrucibleUiPlugin.Active)
                {
                    KitNotices.Show(source, new KitNotice(text, KitNoticeKind.Centre, "", 0, null, true, false, true));
                    return;
                }

                // A client without Crucible UI gets native text, never a silent pass.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
                return;
            }
            log.Info(text);
        }
    }
}
