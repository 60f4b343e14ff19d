/*
 * Keeps the plugin's fixed identity and naming strings as constants in one static class; being
 * const, each value is compiled into whatever code reads it.
 */
namespace ZalraRia.Cairn
{
    /// <summary>The framework-agnostic half of Cairn: its constants.</summary>
    public static class CairnCore
    {
        public const string PluginGuid = "com.cyribex.cairn";
        public const string ProductName = "Cairn";
        public const string ProductVersion = "0.1.19";
        public const string Family = "Waystone";
        public const string TokenNamespace = "cairn";
        public const string TokenPrefix = "cyribex_cairn_";
        public const string DataPrefix = "Cairn.";
        public const string SupportedGameVersion = "1.0.17";
    }
}
