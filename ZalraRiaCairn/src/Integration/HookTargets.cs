/*
 * Keeps a fixed, read-only catalogue of the game's methods and fields that Cairn's runtime patches
 * must find, each with its owning module, declaring type, member name, kind, signature text,
 * status and purpose. The private helpers M and F build each HookTarget with Kind fixed to Method
 * or Field, so Signature holds a parameter list for methods and a field type for fields.
 * PostProcessing holds the three PostProcessingBehaviour methods, which are not repeated in All;
 * All holds every other hook, grouped by module. Every shown entry is marked Wired, and ToString
 * gives a one-line text form of an entry.
 */
using System.Collections.Generic;

namespace ZalraRia.Cairn.Integration
{
    /// <summary>One game member Cairn's runtime patches must land on.</summary>
    public sealed class HookTarget
    {
        /// <summary>
        /// Internal, so entries can only be created inside this assembly, in practice through M and
        /// F. No argument is checked: null or empty strings are stored as given, and an empty
        /// method signature stands for a parameterless method.
        /// </summary>
        internal HookTarget(string module, string type, string member, HookKind kind, string signature
            , HookStatus status, string purpose)
        {
            Module = module;
            Type = type;
            Member = member;
            Kind = kind;
            // How this string is read depends on Kind, which the caller must set to match: for a
            // method it is the parameter list, for a field the field's type.
            Signature = signature;
            Status = status;
            Purpose = purpose;
        }

        /// <summary>The owning module: Radius, Visibility, Hud, Skill, Markers, Import or TidyPins.</summary>
        public string Module { get; }

        /// <summary>
        /// Nested types use the Outer/Inner form here too, as in "Minimap/PinData", so a nested
        /// declaring type can be named in the same way as a nested parameter type.
        /// </summary>
        public string Type { get; }
        /// <summary>
        /// Only a name. Overloads of a method share it and are told apart by Signature alone, so
        /// lookups that ignore Signature could match the wrong overload.
        /// </summary>
        public string Member { get; }
        /// <summary>
        /// Decides both how Signature is read and which form ToString produces.
        /// </summary>
        public HookKind Kind { get; }

        /// <summary>Comma-separated parameter type names for a method,
        /// the field type for a field; nested types are spelled Outer/Inner.</summary>
        public string Signature { get; }

        /// <summary>
        /// Every entry shown in both lists is HookStatus.Wired.
        /// </summary>
        public HookStatus Status { get; }

        /// <summary>Why Cairn patches this member.</summary>
        public string Purpose { get; }

        /// <summary>
        /// Builds the label by hand from Type, Member and Signature. Purpose, Module and Status are
        /// left out, so two entries that differ only in those fields give the same text.
        /// </summary>
        public override string ToString()
        {
            // A method gets its signature in parentheses and a field gets a " : type" suffix. For
            // example, M("Radius", "Minimap", "UpdateExplore", "Single,Player", …) gives
            // "Minimap.UpdateExplore(Single,Player)", F("Radius", "Minimap", "m_exploreRadius",
            // "Single", …) gives "Minimap.m_exploreRadius : Single", and a parameterless method
            // such as EnvMan.Update gives "EnvMan.Update()".
            return Type + "." + Member + (Kind == HookKind.Method
                ? "(" + Signature + ")"
                : " : " + Signature);
        }
    }

    /// <summary>
    /// The game members Cairn depends on, with what each hook is for.
    /// </summary>
    public static class HookTargets
    {
        /// <summary>
        /// Shorthand for method entries. Parameters are comma-separated type names with no spaces,
        /// using the forms the entries follow: generic arity with a backtick
        /// ("List`1&lt;Player&gt;"), by-ref with a trailing &amp; ("Int32&amp;"), nested types with
        /// "/", arrays with "[]", and "!!0" for the method's first generic type parameter in IL
        /// notation.
        /// </summary>
        private static HookTarget M(string module, string type, string member, string parameters, HookStatus status
            , string purpose)
        {
            // Kind is fixed here, so a method entry cannot be recorded as a field by mistake.
            return new HookTarget(module, type, member, HookKind.Method, parameters, status, purpose);
        }

        /// <summary>
        /// Shorthand for field entries. fieldType uses the same spelling rules as method
        /// parameters, for example "Dictionary`2&lt;String,String&gt;" or "Minimap/PinType".
        /// </summary>
        private static HookTarget F(string module, string type, string member, string fieldType, HookStatus status
            , string purpose)
        {
            // The fieldType is stored in Signature, which is why ToString shows it after " : "
            // rather than in parentheses.
            return new HookTarget(module, type, member, HookKind.Field, fieldType, status, purpose);
        }

        /// <summary>The native post-processing members hooked for the
        /// stock view-distance fog pass.</summary>
        public static IReadOnlyList<HookTarget> PostProcessing { get; } = System.Array.AsReadOnly(
            new[]
            {
                M("Visibility", "PostProcessingBehaviour", "OnPreRender", "", HookStatus.Wired
                    , "native post-processing command-buffer execution"),
                M("Visibility", "PostProcessingBehaviour", "TryExecuteCommandBuffer"
                    , "PostProcessingComponentCommandBuffer`1<!!0>", HookStatus.Wired
                    , "preserved native execution when removal is off"),
                M("Visibility", "PostProcessingBehaviour", "RemoveCommandBuffer", "", HookStatus.Wired
                    , "NoFogBruh fog and ambient command-buffer removal"),
            });

        /// <summary>
        /// Wrapped with Array.AsReadOnly, so callers cannot add, remove or replace entries through
        /// this property, and because the list is built once during static initialization every
        /// caller sees the same instances. Entries run in module blocks: Radius, Visibility, Hud,
        /// Skill, Markers, Import, TidyPins. A type and member can appear under more than one
        /// purpose, such as Minimap.UpdateExplore for Radius and Minimap.Explore for Skill, so
        /// match on both Type and Member rather than on Member alone.
        /// </summary>
        public static IReadOnlyList<HookTarget> All { get; } = System.Array.AsReadOnly(
            new[]
            {
                // The exploration radius: one post-compile method transpiler
                // in place of the m_exploreRadius read, plus Character
                // .InInterior for the one interior term.
                M("Radius", "Minimap", "UpdateExplore", "Single,Player", HookStatus.Wired
                    , "transpiler replaces the m_exploreRadius read with Cairn's radius; "
                    + "prefix and finalizer mark the natural explore scope for Exploration "
                    + "experience"),
                F(
                    "Radius",
                    "Minimap",
                    "m_exploreRadius",
                    "Single",
                    HookStatus.Wired,
                    "the field the transpiler replaces; also the radius-off base"
                ),
                M("Radius", "Character", "InInterior", "", HookStatus.Wired
                    , "dungeon radius (Pathfinder interior rule)"),
                M("Radius", "Player", "GetPlayersInRange", "Vector3,Single,List`1<Player>", HookStatus.Wired
                    , "players within 21 m"),
                M("Radius", "Player", "IsAttachedToShip", "", HookStatus.Wired, "sea radius"),
                M("Radius", "Player", "GetCurrentBiome", "", HookStatus.Wired, "location term"),
                M("Radius", "WorldGenerator", "InForest", "Vector3", HookStatus.Wired, "Meadows forest"),
                M("Radius", "WorldGenerator", "GetForestFactor", "Vector3", HookStatus.Wired, "Plains forest"),
                F("Radius", "ZoneSystem", "m_waterLevel", "Single", HookStatus.Wired, "altitude"),
                F("Radius", "EnvMan", "m_dirLight", "Light", HookStatus.Wired, "daylight term"),
                M("Radius", "EnvMan", "GetCurrentEnvironment", "", HookStatus.Wired, "weather particle systems"),
                F("Radius", "EnvSetup", "m_psystems", "GameObject[]", HookStatus.Wired, "Mist and SnowStorm names"),
                M("Radius", "Ship", "GetLocalShip", "", HookStatus.Wired
                    , "GrindstoneSkills Sailing factor only while aboard"),

                // Far fog and mist: fog density captured per frame, distance
                // fog removed after the game applies its environment targets, animated mist
                // on the game's own schedule.
                M("Visibility", "EnvMan", "SetEnv", "EnvSetup,Single,Single,Single,Single,Single", HookStatus.Wired
                    , "game fog density captured, distance fog removed, scene targets applied"),
                M("Visibility", "EnvMan", "Update", "", HookStatus.Wired, "snow glint removed each frame"),
                M("Visibility", "EnvMan", "SetParticleArrayEnabled", "GameObject[],Boolean", HookStatus.Wired
                    , "mist emitters and distant fog emitters"),
                M("Visibility", "ParticleMist", "Update", "", HookStatus.Wired, "particle mist skipped and cleared"),
                F("Visibility", "ParticleMist", "m_ps", "ParticleSystem", HookStatus.Wired, "particle mist system"),
                M("Visibility", "DistantFogEmitter", "Update", "", HookStatus.Wired, "distant fog stops emitting"),
                M("Visibility", "DistantFogEmitter", "SetEmit", "Boolean", HookStatus.Wired, "distant fog stops emitting"),
                M("Visibility", "Smoke", "GetAlpha", "", HookStatus.Wired
                    , "smoke alpha 0 or scaled by Smoke Strength (BetterFog hook)"),
                F("Visibility", "DistantFogEmitter", "m_psystems", "ParticleSystem[]", HookStatus.Wired
                    , "fog bank systems graded by Mist Strength"),
                F("Visibility", "EnvMan", "m_currentPSystems", "GameObject[]", HookStatus.Wired
                    , "weather fog-like systems graded by Mist Strength"),
                M("Visibility", "LocationList", "GetAllLocationLists", "", HookStatus.Wired
                    , "biome location lists for Mistlands, cave, Ashlands and Deep North mist"),

                // Time and weather HUD, by type.
                M("Hud", "EnvMan", "GetDayFraction", "", HookStatus.Wired, "clock time"),
                M("Hud", "EnvMan", "GetCurrentDay", "", HookStatus.Wired, "day number"),
                M("Hud", "EnvMan", "IsNight", "", HookStatus.Wired, "night fog density for the weather fallback"),
                F("Hud", "EnvSetup", "m_name", "String", HookStatus.Wired
                    , "weather category by environment name"),
                F("Hud", "EnvSetup", "m_isWet", "Boolean", HookStatus.Wired
                    , "rain fallback for unknown environments"),
                F("Hud", "EnvSetup", "m_fogDensityDay", "Single", HookStatus.Wired
                    , "fog fallback for unknown environments"),
                F("Hud", "EnvSetup", "m_fogDensityNight", "Single", HookStatus.Wired
                    , "fog fallback for unknown environments"),
                M("Hud", "Hud", "IsUserHidden", "", HookStatus.Wired, "hides with the game's HUD toggle"),
                M("Hud", "Minimap", "IsOpen", "", HookStatus.Wired, "hidden on the large map"),
                M("Hud", "Menu", "UpdateNavigation", "", HookStatus.Wired
                    , "owned pause-menu entry navigation"),
                F("Hud", "Menu", "menuEntriesParent", "RectTransform", HookStatus.Wired
                    , "owned settings entry parent"),
                F("Hud", "Menu", "m_settingsButton", "Button", HookStatus.Wired
                    , "native kit menu-button template"),

                // Exploration, by type.
                M("Skill", "Minimap", "Explore", "Vector3,Single", HookStatus.Wired
                    , "prefix counts newly explored texels inside the natural or Vantage scope; "
                    + "Vantage calls it"),
                F("Skill", "Minimap", "m_explored", "BitArray", HookStatus.Wired
                    , "the local player's explored texels, read before an explore"),
                M("Skill", "Minimap", "WorldToPixel", "Vector3,Int32&,Int32&", HookStatus.Wired
                    , "explore centre texel"),
                F("Skill", "Minimap", "m_pixelSize", "Single", HookStatus.Wired
                    , "texel size in meters for area experience"),
                F("Skill", "Minimap", "m_textureSize", "Int32", HookStatus.Wired, "explored map width in texels"),
                M("Skill", "Minimap", "DiscoverLocation", "Vector3,Minimap/PinType,String,Boolean", HookStatus.Wired
                    , "postfix: discovery experience when a new pin was added inside a natural response"),
                M("Skill", "Vegvisir", "Interact", "Humanoid,Boolean,Boolean", HookStatus.Wired
                    , "natural discovery interaction scope"),
                M("Skill", "RuneStone", "Interact", "Humanoid,Boolean,Boolean", HookStatus.Wired
                    , "natural discovery interaction scope"),
                M("Skill", "Game", "DiscoverClosestLocation"
                    , "String,Vector3,String,Int32,Boolean,Boolean", HookStatus.Wired
                    , "records the natural request sent to the server"),
                M("Skill", "Game", "RPC_DiscoverLocationResponse", "Int64,String,Int32,Vector3,Boolean"
                    , HookStatus.Wired, "natural response scope around the pin it adds"),
                M("Skill", "Player", "AddKnownBiome", "BiomeSector", HookStatus.Wired
                    , "prefix reads IsBiomeKnown, postfix pays new biome experience"),
                M("Skill", "Player", "IsBiomeKnown", "BiomeSector", HookStatus.Wired
                    , "biome known before AddKnownBiome"),
                M("Skill", "Character", "IsOnGround", "", HookStatus.Wired, "Vantage stands on the ground"),
                M("Skill", "Character", "GetVelocity", "", HookStatus.Wired, "Vantage stands still"),
                M("Skill", "Player", "Message", "MessageHud/MessageType,String,Int32,Sprite,Boolean"
                    , HookStatus.Wired, "Vantage notice"),
                M("Skill", "ZNetScene", "GetPrefab", "String", HookStatus.Wired
                    , "map table prefab for the skill icon"),
                F("Skill", "Piece", "m_icon", "Sprite", HookStatus.Wired, "map table icon, read at run time"),

                // Map markers, by type.
                F("Markers", "Minimap", "m_pins", "List`1<Minimap/PinData>", HookStatus.Wired
                    , "the player's map pins for the Markers map"),
                M("Markers", "Minimap", "GetSprite", "Minimap/PinType", HookStatus.Wired
                    , "the game's own pin icons on the Markers map"),
                M("Markers", "Minimap", "WorldToMapPoint", "Vector3,Single&,Single&", HookStatus.Wired
                    , "pin positions on the Markers map"),
                F("Markers", "Minimap", "m_mapTexture", "Texture2D", HookStatus.Wired
                    , "Markers map image, the game's own at runtime"),
                F("Markers", "Minimap", "m_exploredOthers", "BitArray", HookStatus.Wired
                    , "Markers map fog of war: shared map data"),
                F("Markers", "Minimap", "m_showSharedMapData", "Boolean", HookStatus.Wired
                    , "shared map data shown, as on the large map"),
                F("Markers", "Minimap", "m_heightTexture", "Texture2D", HookStatus.Wired
                    , "Markers map water below the water level"),
                F("Markers", "Minimap", "m_meadowsColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap", "m_blackforestColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap", "m_swampColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap", "m_mountainColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap", "m_heathColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture (plains)"),
                F("Markers", "Minimap", "m_mistlandsColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap", "m_ashlandsColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap", "m_deepnorthColor", "Color", HookStatus.Wired
                    , "biome tint in the game's map texture"),
                F("Markers", "Minimap/PinData", "m_type", "Minimap/PinType", HookStatus.Wired
                    , "pin type, the marker type entry; Tidy Pins keeps player, ping and shout pins at the "
                    + "game's size and opacity"),
                F("Markers", "Minimap/PinData", "m_pos", "Vector3", HookStatus.Wired
                    , "pin position, the single marker entry"),
                F("Markers", "Minimap/PinData", "m_name", "String", HookStatus.Wired, "pin label"),
                F("Markers", "Minimap/PinData", "m_icon", "Sprite", HookStatus.Wired
                    , "the pin's own icon (location pins such as the start temple have type None)"),
                F("Markers", "Minimap", "m_pinSizeLarge", "Single", HookStatus.Wired
                    , "the large map's pin size, matched by the Markers map's pins"),
                F("Markers", "Player", "m_customData", "Dictionary`2<String,String>", HookStatus.Wired
                    , "per-world marker choices in character data"),
                M("Markers", "ZNet", "GetWorldUID", "", HookStatus.Wired
                    , "the world the marker choices belong to"),

                // Map migration off ServerDevcommands.
                M("Import", "ZNet", "GetWorld", "", HookStatus.Wired, "match imported world names to the current world"),
                F("Import", "World", "m_name", "String", HookStatus.Wired, "source marker world name"),
                M("Import", "Player", "GetPlayerName", "", HookStatus.Wired, "source marker character name"),

                // Tidy Pins, by type.
                M("TidyPins", "Minimap", "Update", "", HookStatus.Wired
                    , "restore owned visuals before native refresh, then apply local tidy-pin presentation"),
                F("TidyPins", "Minimap", "m_mode", "Minimap/MapMode", HookStatus.Wired
                    , "names are hovered only on the large map"),
                F("TidyPins", "Minimap/PinData", "m_uiElement", "RectTransform", HookStatus.Wired
                    , "visible icon scale and mouse/pad hit area"),
                F("TidyPins", "Minimap/PinData", "m_iconElement", "Image", HookStatus.Wired
                    , "fade checked pin icons without changing pin data"),
                F("TidyPins", "Minimap/PinData", "m_checkedElement", "GameObject", HookStatus.Wired
                    , "fade the checked indicator alongside its icon"),
                F("TidyPins", "Minimap/PinData", "m_checked", "Boolean", HookStatus.Wired
                    , "read-only crossed-out state"),
                F("TidyPins", "Minimap/PinData", "m_worldSize", "Single", HookStatus.Wired
                    , "leave event-area circles at their true world size"),
            });
    }
}
