namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// The cache check is a constant, so every caller scans.
    /// </summary>
    public static class AssemblyScan
    {
        /// <summary>
        /// Whether a scan has to run; always true.
        /// </summary>
        public static bool CacheMiss()
        {
            return true;
        }
    }
}
