namespace ZalraRia.Cairn.Config
{
    /// <summary>How the session relates to its authority: single-player, a host, the dedicated server or a remote
    /// client.</summary>
    public enum SessionKind
    {
        /// <summary>
        /// Only RemoteClient is a non-authority; the other three make IsAuthority true.
        /// </summary>
        SinglePlayer,
        Host,
        DedicatedServer,
        RemoteClient
    }

    /// <summary>What the server is: not yet known, Vanilla (no Cairn on it), Crucible without Cairn, or Cairn.</summary>
    public enum ServerKind
    {
        /// <summary>
        /// Unknown is the state before the server kind is learned; the gates treat it as pending
        /// rather than as a server without Cairn.
        /// </summary>
        Unknown,
        Vanilla,
        /// <summary>
        /// Blocks cheat settings as ProductDisabled, while other settings stay open.
        /// </summary>
        CrucibleWithoutCairn,
        /// <summary>
        /// Only a Cairn server stops GatePolicy from holding values, and only here do Admin rights
        /// matter in SettingAccess.
        /// </summary>
        Cairn
    }

    /// <summary>The values the gates depend on, sampled once as plain facts.</summary>
    public readonly struct SessionFacts
    {
        /// <summary>
        /// Plain value copy; Admin counts only in SettingAccess and only when Server is Cairn.
        /// </summary>
        public SessionFacts(SessionKind kind, ServerKind server, bool admin)
        {
            Kind = kind;
            Server = server;
            Admin = admin;
        }

        public SessionKind Kind { get; }
        public ServerKind Server { get; }
        public bool Admin { get; }

        /// <summary>True under single-player sessions, hosts and the dedicated server: the local values are the session's.</summary>
        public bool IsAuthority => Kind != SessionKind.RemoteClient;

        /// <summary>The single-player facts: a Cairn authority with admin rights.</summary>
        public static SessionFacts SinglePlayer { get; } = new SessionFacts(SessionKind.SinglePlayer, ServerKind.Cairn, true);
    }
}
