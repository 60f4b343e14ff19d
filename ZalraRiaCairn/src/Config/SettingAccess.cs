/*
 * Turns a setting's scope and a session snapshot into a block reason: authorities and local
 * settings pass, while remote clients are judged by server kind and then admin rights.
 */
namespace ZalraRia.Cairn.Config
{
    /// <summary>Decides whether a setting of a scope may be changed in a session, and if not, why.</summary>
    public static class SettingAccess
    {
        public static BlockReason Decide(SettingScope scope, SessionFacts facts)
        {
            if (facts.IsAuthority || scope == SettingScope.Local)
            {
                return BlockReason.None;
            }

            bool cheat = scope == SettingScope.Cheat;
            switch (facts.Server)
            {
                case ServerKind.Unknown:
                    return BlockReason.AuthorityPending;
                case ServerKind.Vanilla:
                    // Without Cairn on the server only cheats are blocked: a Vanilla remote client
                    // gets None for ServerAuthoritative but VanillaServer for Cheat.
                    return cheat ? BlockReason.VanillaServer : BlockReason.None;
                case ServerKind.CrucibleWithoutCairn:
                    return cheat ? BlockReason.ProductDisabled : BlockReason.None;
                default:
                    if (facts.Admin)
                    {
                        return BlockReason.None;
                    }

                    return cheat ? BlockReason.NotAdmin : BlockReason.SetByServer;
            }
        }
    }
}
