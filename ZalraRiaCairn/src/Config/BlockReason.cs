namespace ZalraRia.Cairn.Config
{
    /// <summary>Why a setting is blocked.</summary>
    public enum BlockReason
    {
        /// <summary>
        /// None is the only value that means the setting may be changed; every other value blocks
        /// it.
        /// </summary>
        None,
        SetByServer,
        VanillaServer,
        ProductDisabled,
        NotAdmin,
        /// <summary>
        /// Given while the server kind is still Unknown.
        /// </summary>
        AuthorityPending,
    }
}
