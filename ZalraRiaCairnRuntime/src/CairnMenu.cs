using System;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// Cairn's two entries in the shared menu page, through the Crucible
    /// registry: Markers opens the settings window, and the HUD entry hides
    /// or shows the HUD.
    /// </summary>
    public static class CairnMenu
    {
        public const string Id = "cairn";
        public const string HudId = "cairn.hud";

        private static IDisposable registration;
        private static IDisposable hud;

        public static void Register()
        {
            // Registering twice would add duplicate entries, so a live registration is kept.
            if (registration != null) return;
            registration = CyribexMenu.Register(
                Id,
                () => CairnText.Text("ui_menu_markers"),
                CairnSettingsWindow.Open,
                () => Plugin.Ready && Plugin.AllowsUi && !CairnModules.StepAside.SteppedAside(CairnModule.Hud),
                100);

            // The HUD entry also needs a local player, since hiding the HUD only makes sense in
            // game; both entries hide while the HUD module steps aside.
            hud = CyribexMenu.Register(
                HudId,
                () => CairnText.Text(CairnHud.ToggledOff ? "ui_menu_hud_show" : "ui_menu_hud_hide"),
                CairnHud.ToggleFromMenu,
                () => Plugin.Ready && Plugin.AllowsUi && Player.m_localPlayer != null && !CairnModules.StepAside.SteppedAside(CairnModule.Hud),
                100);
        }

        public static void Reset()
        {
            // Both handles are cleared so Register can add the entries again.
            registration?.Dispose();
            registration = null;
            hud?.Dispose();
            hud = null;
        }
    }
}
