using ZalraRia.Cairn.Hud;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// The shown/hidden choice per minimap pin, kept in the local player's
    /// custom data under a key for the current world.
    /// </summary>
    public static class CairnMarkers
    {
        public static MarkerChoices Load()
        {
            Player player = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            if (player == null || net == null) return MarkerChoices.Default;
            // The key depends on the world UID, so each world keeps its own choices on the same
            // character; a missing key gives the defaults.
            return player.m_customData.TryGetValue(MarkerChoices.DataKey(net.GetWorldUID()), out string raw)
                ? MarkerChoices.Parse(raw)
                : MarkerChoices.Default;
        }

        public static void Save(MarkerChoices choices)
        {
            Player player = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            // Without a player or network instance there is nowhere to store, so the save is
            // dropped silently.
            if (player == null || net == null || choices == null) return;
            player.m_customData[MarkerChoices.DataKey(net.GetWorldUID())] = choices.Serialize();
        }
    }
}
