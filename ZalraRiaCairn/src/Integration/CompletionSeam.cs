namespace ZalraRia.Cairn.Integration
{
    /// <summary>Cairn's three modules.</summary>
    public enum CairnModule
    {
        /// <summary>
        /// Three modules.
        /// </summary>
        Radius,
        Visibility,
        Hud,
    }

    /// <summary>The kinds of hooked member.</summary>
    public enum HookKind
    {
        /// <summary>
        /// Two kinds of hooked member.
        /// </summary>
        Method,
        Field,
    }

    /// <summary>Whether a hook is wired or still pending.</summary>
    public enum HookStatus
    {
        /// <summary>
        /// Wired is the default value.
        /// </summary>
        Wired,
        Pending,
    }
}
