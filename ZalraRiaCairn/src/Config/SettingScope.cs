namespace ZalraRia.Cairn.Config
{
    /// <summary>Who owns a setting's value: the local player, the server, or the server as a cheat.</summary>
    public enum SettingScope
    {
        /// <summary>
        /// Local is never blocked, whatever the session.
        /// </summary>
        Local,
        /// <summary>
        /// Blocked on a remote client only while the server kind is Unknown, or on a Cairn server
        /// without admin rights.
        /// </summary>
        ServerAuthoritative,
        /// <summary>
        /// Blocked on every remote client except an admin on a Cairn server.
        /// </summary>
        Cheat,
    }
}
