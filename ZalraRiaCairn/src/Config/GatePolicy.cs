namespace ZalraRia.Cairn.Config
{
    /// <summary>The held radius values used while a remote client is on a server without Cairn.</summary>
    public static class GatePolicy
    {
        /// <summary>
        /// These equal the Land, Sea and Maximum Radius defaults in CairnSettings, so the two must
        /// be changed together.
        /// </summary>
        public const float HeldLandRadius = 200f;
        public const float HeldSeaRadius = 300f;
        public const float HeldMaximumRadius = 2000f;

        /// <summary>Held on a remote client whose server is not a Cairn server.</summary>
        public static bool Holds(SessionFacts facts) => !facts.IsAuthority && facts.Server != ServerKind.Cairn;

        /// <summary>Why the values are held, or None when they are not.</summary>
        public static BlockReason HeldReason(SessionFacts facts) => !Holds(facts)
            ? BlockReason.None
            : facts.Server switch
            {
                ServerKind.Vanilla => BlockReason.VanillaServer,
                ServerKind.CrucibleWithoutCairn => BlockReason.ProductDisabled,
                _ => BlockReason.AuthorityPending,
            };
    }
}
