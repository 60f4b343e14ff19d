// Stand-in for the maker's framework, Crucible (ZalraRia.Cyribex.Crucible): a small working
// replacement. Products register and offer capabilities that others resolve by id, version and type;
// settings bind into the product's config file, tracked by scope and decided by the session's
// authority; translations parse JSON documents; menu entries, conversions and skills are registered
// and can be listed and run by the host. The host sets the session (role, server, admin) as a
// connection would.
//
// Skills: a skill's level rises by one each time its experience reaches the next level's need,
// (level + 1) times the definition's increase step; the level stops at 100.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.40")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; } = new CrucibleServices();
        public static CyribexSession Session { get; } = new CyribexSession();

        void Awake() => IsReady = true;
        void OnDestroy() => IsReady = false;
    }

    public enum MultiplayerPolicy { Optional, Required }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, Version version, Version configVersion, Version protocolVersion, MultiplayerPolicy policy, string family)
        {
            Guid = guid;
            Name = name;
            Version = version;
            Policy = policy;
            Family = family;
        }

        public string Guid { get; }
        public string Name { get; }
        public Version Version { get; }
        public MultiplayerPolicy Policy { get; }
        public string Family { get; }
    }

    public sealed class ProductRegistration : IDisposable
    {
        internal ProductRegistration(ProductMetadata metadata) => Metadata = metadata;

        public ProductMetadata Metadata { get; }
        public bool IsActive { get; private set; } = true;

        public void AddCapability<T>(string id, Version version, T value) where T : class =>
            Plugin.Services.Capabilities.Add(new Capability(id, version, value, this));

        public void Dispose()
        {
            if (!IsActive) return;
            IsActive = false;
            Plugin.Services.Capabilities.RemoveOwner(this);
            Plugin.Services.Products.Remove(this);
        }
    }

    public sealed class CrucibleServices
    {
        public List<ProductRegistration> Products { get; } = new List<ProductRegistration>();
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (Products.Any(p => p.Metadata.Guid == metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is registered already.");
            var registration = new ProductRegistration(metadata);
            Products.Add(registration);
            return registration;
        }
    }

    public sealed class Capability
    {
        internal Capability(string id, Version version, object value, ProductRegistration owner)
        {
            Id = id;
            Version = version;
            Value = value;
            Owner = owner;
        }

        public string Id { get; }
        public Version Version { get; }
        public object Value { get; }
        public ProductRegistration Owner { get; }
    }

    public sealed class CapabilityRegistry
    {
        readonly List<Capability> offered = new List<Capability>();

        public IReadOnlyList<Capability> Offered => offered;

        /// <summary>An offer of the same major version and at least the wanted minor, holding a T.</summary>
        public bool TryResolve<T>(string id, Version version, out T value) where T : class
        {
            value = offered.Where(c => c.Id == id && c.Version.Major == version.Major && c.Version.Minor >= version.Minor)
                .Select(c => c.Value as T).FirstOrDefault(v => v != null);
            return value != null;
        }

        internal void Add(Capability capability)
        {
            if (!capability.Owner.IsActive) throw new ObjectDisposedException(capability.Owner.Metadata.Guid);
            offered.RemoveAll(c => c.Id == capability.Id && c.Owner == capability.Owner);
            offered.Add(capability);
        }

        internal void RemoveOwner(ProductRegistration owner) => offered.RemoveAll(c => c.Owner == owner);
    }

    public sealed class SourceMod
    {
        public SourceMod(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
    }

    public sealed class StepAsideRegistry
    {
        readonly Dictionary<string, List<SourceMod>> declared = new Dictionary<string, List<SourceMod>>();

        /// <summary>Each report: the product, its module, the mod it yields to, and the notice key.</summary>
        public List<(string Product, string Module, SourceMod Source, string Key)> Reports { get; } = new List<(string, string, SourceMod, string)>();

        public IEnumerable<SourceMod> Declared(string productGuid) =>
            declared.TryGetValue(productGuid, out var sources) ? sources : Enumerable.Empty<SourceMod>();

        internal void Declare(string productGuid, IEnumerable<SourceMod> sources) => declared[productGuid] = sources.ToList();
    }

    public static class CyribexStepAside
    {
        public static void Declare(string productGuid, string productName, IEnumerable<SourceMod> sources) =>
            Plugin.Services.StepAside.Declare(productGuid, sources);

        public static void ReportModule(string productGuid, string module, SourceMod source, string product, string key)
        {
            if (!Plugin.Services.StepAside.Declared(productGuid).Any(s => s.Guid == source.Guid))
                throw new InvalidOperationException(source.Guid + " was not declared by " + productGuid + ".");
            Plugin.Services.StepAside.Reports.Add((productGuid, module, source, key));
        }
    }

    public enum SessionRole { SinglePlayer, LocalAuthority, Dedicated, Client }

    /// <summary>The session as the connection sets it; a new connection raises the generation.</summary>
    public sealed class CyribexSession
    {
        public SessionRole Role { get; private set; } = SessionRole.SinglePlayer;
        public long Generation { get; private set; }
        public bool IsAdmin { get; private set; } = true;
        public bool AuthorityReady { get; private set; } = true;
        public bool IsAuthority => Role != SessionRole.Client;

        /// <summary>The server's setting values, by "Section.Key", as a client receives them.</summary>
        public Dictionary<string, object> ServerValues { get; } = new Dictionary<string, object>();

        public void Begin(SessionRole role, bool isAdmin = true, bool authorityReady = true)
        {
            Role = role;
            IsAdmin = isAdmin;
            AuthorityReady = authorityReady;
            ServerValues.Clear();
            Generation++;
        }
    }

    public enum ServerCrucible { Unknown, Vanilla, Cairn }
    public enum ServerProduct { Unknown, Vanilla, Cairn }

    public readonly struct AuthorityDecision
    {
        public AuthorityDecision(bool allowed) => Allowed = allowed;
        public bool Allowed { get; }
    }

    public static class CyribexAuthority
    {
        /// <summary>What the server runs: the framework or not; set by the host when connected.</summary>
        public static ServerCrucible Server { get; set; } = ServerCrucible.Unknown;
        /// <summary>The products the server runs, by GUID.</summary>
        public static Dictionary<string, ServerProduct> ServerProducts { get; } = new Dictionary<string, ServerProduct>();

        public static ServerProduct ServerProductOf(string guid) =>
            ServerProducts.TryGetValue(guid, out var product) ? product : ServerProduct.Unknown;

        /// <summary>
        /// The authority and local settings always change; on a remote client nothing changes while the
        /// server is unknown, cheats only on a server running the product with admin rights, and other
        /// settings on a server without the product, or with it and admin rights.
        /// </summary>
        public static AuthorityDecision Decide(string product, ConfigScope scope, bool change)
        {
            var session = Plugin.Session;
            if (session.IsAuthority || scope == ConfigScope.Local) return new AuthorityDecision(true);
            if (Server == ServerCrucible.Unknown) return new AuthorityDecision(false);
            bool hasProduct = Server == ServerCrucible.Cairn && ServerProductOf(product) == ServerProduct.Cairn;
            if (!hasProduct) return new AuthorityDecision(scope != ConfigScope.StartupCheat);
            return new AuthorityDecision(session.IsAdmin);
        }
    }

    public enum ConfigScope { Local, ServerAuthoritative, StartupCheat }

    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> met, Func<string> text)
        {
            Met = met;
            Text = text;
        }

        public Func<bool> Met { get; }
        public Func<string> Text { get; }
    }

    public sealed class ConfigPresentationText
    {
        public ConfigPresentationText(string name, string section, string help)
        {
            Name = name;
            Section = section;
            Help = help;
        }

        public string Name { get; }
        public string Section { get; }
        public string Help { get; }
    }

    public sealed class ConfigPresentation<T>
    {
        public ConfigPresentation(string product, Func<ConfigEntry<T>, string, ConfigPresentationText> text)
        {
            Product = product;
            Text = text;
        }

        public string Product { get; }
        public Func<ConfigEntry<T>, string, ConfigPresentationText> Text { get; }
    }

    public readonly struct AmendResult
    {
        public AmendResult(bool applied) => Applied = applied;
        public bool Applied { get; }
    }

    public static class CyribexConfig
    {
        static readonly Dictionary<ConfigEntryBase, ConfigScope> scopes = new Dictionary<ConfigEntryBase, ConfigScope>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, ConfigScope scope)
        {
            var entry = file.Bind(section, key, defaultValue, description);
            scopes[entry] = scope;
            return entry;
        }

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue, string description, ConfigScope scope, AcceptableValueBase acceptable) =>
            Bind(file, section, key, defaultValue, new ConfigDescription(description, acceptable, "hidden"), scope);

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safeValue, string description, AcceptableValueBase acceptable) =>
            Bind(file, section, key, safeValue, new ConfigDescription(description, acceptable, "cheat"), ConfigScope.StartupCheat);

        /// <summary>
        /// The value in force: on a remote client of a server that runs the product, the server's
        /// value, or the fallback while the server has sent none; the local value everywhere else.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T fallback, bool fallbackWhileUnsynced)
        {
            bool serverHolds = CyribexAuthority.Server == ServerCrucible.Cairn && CyribexAuthority.ServerProductOf(product) == ServerProduct.Cairn;
            if (Plugin.Session.IsAuthority || scope == ConfigScope.Local || !serverHolds) return entry.Value;
            if (Plugin.Session.ServerValues.TryGetValue(entry.Definition.ToString(), out object value) && value is T typed) return typed;
            return fallbackWhileUnsynced ? fallback : entry.Value;
        }

        public static AmendResult Amend<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T value, string reason, bool save)
        {
            if (!CyribexAuthority.Decide(product, scope, true).Allowed) return new AmendResult(false);
            bool saveOnSet = entry.ConfigFile.SaveOnConfigSet;
            entry.ConfigFile.SaveOnConfigSet = false;
            try { entry.Value = value; }
            finally { entry.ConfigFile.SaveOnConfigSet = saveOnSet; }
            if (save) entry.ConfigFile.Save();
            return new AmendResult(true);
        }

        /// <summary>Runs the write once, when the authority allows every entry's scope.</summary>
        public static AmendResult AmendBatch(string product, IEnumerable<ConfigEntryBase> entries, Action write, string reason)
        {
            if (entries.Any(e => !CyribexAuthority.Decide(product, ScopeOf(e), true).Allowed)) return new AmendResult(false);
            write();
            return new AmendResult(true);
        }

        public static ConfigScope ScopeOf(ConfigEntryBase entry) => scopes.TryGetValue(entry, out var scope) ? scope : ConfigScope.Local;
    }

    public static class CyribexBlockedOptions
    {
        /// <summary>The tracked entries with their product and scope.</summary>
        public static Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope)> Tracked { get; } = new Dictionary<ConfigEntryBase, (string, ConfigScope)>();

        public static string Language => CyribexLanguages.Current;

        public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool visible) => Tracked[entry] = (product, scope);

        public static void Untrack(ConfigEntryBase entry) => Tracked.Remove(entry);

        /// <summary>Whether the entry may be changed now.</summary>
        public static bool Blocked(ConfigEntryBase entry) =>
            Tracked.TryGetValue(entry, out var tracked) && !CyribexAuthority.Decide(tracked.Product, tracked.Scope, true).Allowed;
    }

    public sealed class CyribexLog
    {
        readonly ManualLogSource source;
        CyribexLog(ManualLogSource source) => this.source = source;

        public static CyribexLog For(ManualLogSource source, string product) => new CyribexLog(source);

        public void Info(string message) => source.LogInfo(message);
        public void Warning(string message) => source.LogWarning(message);
        public void Error(string message) => source.LogError(message);
        public void Verbose(string message) => source.LogDebug(message);
    }

    public static class CyribexHeadless
    {
        /// <summary>False on a dedicated server without graphics; the host sets it.</summary>
        public static bool AllowsUi { get; set; } = true;
    }

    public static class CyribexMenu
    {
        public sealed class Entry : IDisposable
        {
            internal Entry(string id, Func<string> label, Action action, Func<bool> visible, int order)
            {
                Id = id;
                Label = label;
                Action = action;
                Visible = visible;
                Order = order;
            }

            public string Id { get; }
            public Func<string> Label { get; }
            public Action Action { get; }
            public Func<bool> Visible { get; }
            public int Order { get; }
            public void Dispose() => entries.Remove(this);
        }

        static readonly List<Entry> entries = new List<Entry>();

        /// <summary>The shared menu page: the visible entries in order.</summary>
        public static IReadOnlyList<Entry> Shown => entries.Where(e => e.Visible()).OrderBy(e => e.Order).ToList();

        public static IDisposable Register(string id, Func<string> label, Action action, Func<bool> visible, int order)
        {
            if (entries.Any(e => e.Id == id)) throw new InvalidOperationException(id + " is registered already.");
            var entry = new Entry(id, label, action, visible, order);
            entries.Add(entry);
            return entry;
        }

        public static void Invoke(string id) => entries.Single(e => e.Id == id).Action();
    }

    public static class CyribexLanguages
    {
        public static IReadOnlyList<string> Supported { get; } = new[] { "English", "German", "French", "Spanish", "Russian", "Chinese" };
        public static string Current { get; set; } = "English";
    }

    /// <summary>A product's translation documents, one flat JSON object of key to text per language.</summary>
    public sealed class ProductTranslations
    {
        readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ProductTranslations(string product, IReadOnlyDictionary<string, string> documents)
        {
            Product = product;
            foreach (var document in documents)
                tables[document.Key] = JsonSerializer.Deserialize<Dictionary<string, string>>(document.Value);
            Revision = 1;
        }

        public string Product { get; }
        public long Revision { get; }

        public string Lookup(string language, string key) =>
            tables.TryGetValue(language, out var table) && table.TryGetValue(key, out string text) ? text : null;
    }

    public sealed class CyribexTranslations : IDisposable
    {
        readonly ProductTranslations translations;
        readonly string fallback;

        CyribexTranslations(ProductTranslations translations, string fallback)
        {
            this.translations = translations;
            this.fallback = fallback ?? "English";
            Language = CyribexLanguages.Current;
        }

        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, string fallback, ManualLogSource logger) =>
            new CyribexTranslations(translations, fallback);

        public string Language { get; private set; }

        /// <summary>The text in the current language, else in the fallback language; null when neither has it.</summary>
        public string Text(string key) => translations.Lookup(Language, key) ?? translations.Lookup(fallback, key);

        public string Format(string key, params object[] arguments)
        {
            string text = Text(key);
            return text == null ? null : string.Format(System.Globalization.CultureInfo.InvariantCulture, text, arguments);
        }

        public void Update() => Language = CyribexLanguages.Current;

        public void Dispose() { }
    }

    public enum InputContext { Hud, MapOpen, Menu }

    public enum PadButton { A, B, X, Y, LB, RB, LTrigger, RTrigger, Start, Select, LStick, RStick, DPadUp, DPadDown, DPadLeft, DPadRight }

    public static class GamepadMap
    {
        public static bool TryParse(string text, out PadButton button) => Enum.TryParse(text.Trim(), true, out button);
    }

    public static class CyribexInput
    {
        static readonly HashSet<PadButton> held = new HashSet<PadButton>();
        static readonly HashSet<PadButton> down = new HashSet<PadButton>();

        public static bool GamepadActive { get; set; }
        public static bool Typing { get; set; }
        /// <summary>The context input goes to: an open kit window, else the large map, else the HUD.</summary>
        public static InputContext Context =>
            ZalraRia.Cyribex.Crucible.UI.KitWindow.OpenWindows.Count > 0 ? InputContext.Menu : Minimap.IsOpen() ? InputContext.MapOpen : InputContext.Hud;

        public static bool Allows(InputContext context) => !Typing && Context == context;
        public static bool Pressed(KeyboardShortcut shortcut) => shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        public static bool Pressed(KeyboardShortcut shortcut, InputContext context) => Allows(context) && Pressed(shortcut);
        public static bool Held(ConfigEntry<KeyboardShortcut> shortcut, InputContext context) => Allows(context) && shortcut.Value.IsPressed();

        /// <summary>The host's pad: a button goes down for one frame and stays held until released.</summary>
        public static void PadPress(PadButton button) { down.Add(button); held.Add(button); }
        public static void PadRelease(PadButton button) { held.Remove(button); down.Remove(button); }
        public static bool PadDown(PadButton button) => down.Contains(button);
        public static bool PadHeld(PadButton button) => held.Contains(button);
        public static void PadConsume(PadButton button) => down.Remove(button);

        /// <summary>Back to no pad, no typing and the HUD's context.</summary>
        public static void Reset()
        {
            held.Clear();
            down.Clear();
            GamepadActive = Typing = false;
        }
    }

    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string product, string sourceGuid, string sourceName, Func<bool> available, Func<object> prepare,
            Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
        {
            Id = id;
            Product = product;
            SourceGuid = sourceGuid;
            SourceName = sourceName;
            Available = available;
            Prepare = prepare;
            Apply = apply;
        }

        public string Id { get; }
        public string Product { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }
        public Func<bool> Available { get; }
        public Func<object> Prepare { get; }
        public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
    }

    public interface IConversionTarget
    {
        void Backup();
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    public interface IValidatedConversionTarget : IConversionTarget
    {
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>A product's config file as a conversion writes it: values by "Section.Key".</summary>
    public sealed class ConfigConversionTarget : IValidatedConversionTarget
    {
        readonly ConfigFile file;
        internal ConfigConversionTarget(ConfigFile file) => this.file = file;

        ConfigEntryBase Find(string id) => file.Entries.FirstOrDefault(e => e.Definition.ToString() == id)
            ?? throw new InvalidOperationException(id + " is not a bound setting.");

        public void Validate(IReadOnlyDictionary<string, object> values)
        {
            foreach (var value in values)
            {
                var entry = Find(value.Key);
                if (value.Value == null || !entry.SettingType.IsInstanceOfType(value.Value))
                    throw new InvalidOperationException(value.Key + " does not take " + (value.Value?.GetType().Name ?? "null") + ".");
            }
        }

        /// <summary>Copies the file beside itself with a time stamp.</summary>
        public void Backup()
        {
            file.Save();
            File.Copy(file.ConfigFilePath, file.ConfigFilePath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak");
        }

        /// <summary>Writes a new file beside the old one, puts it in place, and reloads the entries.</summary>
        public void WriteAtomic(IReadOnlyDictionary<string, object> values)
        {
            Validate(values);
            string written = file.ConfigFilePath + ".new";
            file.SaveAs(written, values);
            File.Copy(written, file.ConfigFilePath, true);
            File.Delete(written);
            file.Reload();
        }
    }

    public static class CyribexConversion
    {
        public sealed class Handle : IDisposable
        {
            internal Handle(ConversionRegistration registration) => Registration = registration;
            public ConversionRegistration Registration { get; }
            public void Dispose() => registrations.Remove(this);
        }

        static readonly List<Handle> registrations = new List<Handle>();

        /// <summary>The conversion page: every registration.</summary>
        public static IReadOnlyList<ConversionRegistration> Registered => registrations.Select(h => h.Registration).ToList();

        public static IDisposable Register(ConversionRegistration registration)
        {
            var handle = new Handle(registration);
            registrations.Add(handle);
            return handle;
        }

        public static IConversionTarget Target(ConfigFile file) => new ConfigConversionTarget(file);
    }

    public readonly struct SkillId
    {
        public SkillId(int value) => Value = value;
        public int Value { get; }
    }

    public sealed class SkillDefinition
    {
        public SkillDefinition(string product, string key, string name, string description, float increaseStep, Sprite icon, string category, string textKey)
        {
            Product = product;
            Key = key;
            Name = name;
            Description = description;
            IncreaseStep = increaseStep;
            TextKey = textKey;
            Id = new SkillId(ZalraRia.Cairn.Skill.SkillHash.CustomType(key));
        }

        public string Product { get; }
        public string Key { get; }
        public string Name { get; }
        public string Description { get; }
        public float IncreaseStep { get; }
        public string TextKey { get; }
        public SkillId Id { get; }
    }

    public sealed class CyribexSkill : IDisposable
    {
        internal CyribexSkill(SkillDefinition definition, Func<Sprite> icon)
        {
            Definition = definition;
            Icon = icon;
        }

        public SkillDefinition Definition { get; }
        public Func<Sprite> Icon { get; }

        /// <summary>Adds experience to the local player's skill.</summary>
        public void Raise(float experience)
        {
            var player = Player.m_localPlayer;
            if (player == null || experience <= 0f || !CyribexSkills.Registered.Contains(this)) return;
            var progress = CyribexSkills.Progress(player, (Skills.SkillType)Definition.Id.Value);
            progress.Experience += experience;
            progress.Total += experience;
            while (progress.Level < 100f && progress.Experience >= (progress.Level + 1f) * Definition.IncreaseStep)
            {
                progress.Experience -= (progress.Level + 1f) * Definition.IncreaseStep;
                progress.Level++;
            }
        }

        public void Dispose() => CyribexSkills.Registered.Remove(this);
    }

    public static class CyribexSkills
    {
        public sealed class SkillProgress
        {
            public float Level;
            public float Experience;
            /// <summary>All experience ever raised.</summary>
            public float Total;
        }

        static readonly Dictionary<(Player, Skills.SkillType), SkillProgress> progress = new Dictionary<(Player, Skills.SkillType), SkillProgress>();
        internal static readonly List<CyribexSkill> Registered = new List<CyribexSkill>();

        public static CyribexSkill Register(SkillDefinition definition, Func<Sprite> icon, ProductTranslations translations)
        {
            if (Registered.Any(s => s.Definition.Id.Value == definition.Id.Value)) throw new InvalidOperationException(definition.Key + " is registered already.");
            var skill = new CyribexSkill(definition, icon);
            Registered.Add(skill);
            return skill;
        }

        public static SkillProgress Progress(Player player, Skills.SkillType type) =>
            progress.TryGetValue((player, type), out var found) ? found : progress[(player, type)] = new SkillProgress();

        public static float EffectiveLevel(Player player, Skills.SkillType type) => Progress(player, type).Level;
    }
}
