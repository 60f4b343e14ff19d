using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using SrvSide = ZalraRia.Cairn.Config.ServerKind;
using ServerAuth = ZalraRia.Cyribex.Crucible.ServerCrucible;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// Decides, once at start, which of Cairn's modules step aside for other loaded mods,
    /// and reports that decision once per session.
    /// </summary>
    public static class CairnModules
    {
        static StepAsideDecision stepAside;
        /// <summary>
        /// Until Decide has run, or after Reset, this hands back a fresh decision built from no
        /// plugins and unknown switches, so callers never see null.
        /// </summary>
        public static StepAsideDecision StepAside => stepAside ?? ModuleStepAside.Decide(System.Array.Empty<string>(), SourceSwitches.Unknown);

        /// <summary>
        /// Computes the step-aside from the loaded plugins and the user's switches.
        /// </summary>
        public static void Decide(CyribexLog log)
        {
            // Declares Cairn's sources only once, so running Decide again does not declare them
            // twice.
            if (!Cyribex.Crucible.Plugin.Services.StepAside.Declared(Plugin.Guid).Any())
                CyribexStepAside.Declare(Plugin.Guid, "Cairn", ModuleStepAside.Sources.Select(s =>
                    new SourceMod(s.Guid, s.Name)));

            // A missing or unreadable switch file reaches SourceSwitches.Read as null rather than
            // throwing.
            var switches = SourceSwitches.Read(ReadConfig(SourceImport.FileName(ImportSource.CairnApi)));
            // Only the keys of the plugin table are used; loaded plugins are matched by GUID.
            stepAside = ModuleStepAside.Decide(Chainloader.PluginInfos.Keys, switches);
            foreach (var notice in stepAside.Notices)
                log.Info($"Cairn {notice.Module.ToString().ToLowerInvariant()} steps aside for {notice.SourceNames}.");
        }

        public static SessionFacts Facts()
        {
            // Before Crucible is ready, the session is treated as an online client with no server
            // and no authority.
            if (!Cyribex.Crucible.Plugin.IsReady)
                return new SessionFacts(SessionKind.Online, SrvSide.NotConnected, authorityReady: false);

            var session = Cyribex.Crucible.Plugin.Session;
            if (session.Role == SessionRole.AuthoritativeServer)
                return new SessionFacts(SessionKind.Dedicated, SrvSide.Waystone, true);
            if (session.Role == SessionRole.HeadlessEditor)
                return new SessionFacts(SessionKind.HeadlessEditor, SrvSide.Waystone, true);
            // Any role that is not server, headless editor or client is treated as single player.
            if (session.Role != SessionRole.Client)
                return SessionFacts.SinglePlayer;

            // A client's authority comes from its admin flag; the server kind is looked up on each
            // call.
            return new SessionFacts(SessionKind.Online, Server(), session.IsAdmin);
        }

        static SrvSide Server()
        {
            switch (CyribexAuthority.Server)
            {
                case ServerAuth.CyribexAuthoritative:
                    // The server product is only asked for when the server runs Cyribex
                    // authority; any unknown product counts as not connected.
                    switch (CyribexAuthority.ServerProductOf(Plugin.Guid))
                    {
                        case ServerProduct.Waystone:  return SrvSide.Waystone;
                        case ServerProduct.Other:     return SrvSide.Other;
                        default:                      return SrvSide.NotConnected;
                    }
                case ServerAuth.Vanilla:              return SrvSide.Vanilla;
                default:                              return SrvSide.NotConnected;
            }
        }

        /// <summary>
        /// The value -1 means no session has been reported yet. Session generations are compared,
        /// so a new session reports again.
        /// </summary>
        static long noticedSession = -1;
        static long heldNoticedSession = -1;

        /// <summary>
        /// Presentation every frame; nothing that decides ownership.
        /// </summary>
        public static void Tick(CyribexLog log)
        {
            // Needs a local player, so nothing is shown on the menu or on a headless host.
            if (!Plugin.Ready || Player.m_localPlayer == null) return;

            var session = Cyribex.Crucible.Plugin.Session;

            // One report per source per session.
            if (stepAside != null && stepAside.Any && noticedSession != session.Generation)
            {
                // The generation is stored before reporting, so a report that throws is not
                // retried every frame.
                noticedSession = session.Generation;
                foreach (var notice in stepAside.Notices)
                    foreach (var source in stepAside.SourcesOf(notice.Module))
                        CyribexStepAside.ReportModule(Plugin.Guid, notice.Module.ToString().ToLowerInvariant(),
                                                 new SourceMod(source.Guid, source.Name), product: "cairn", key: notice.Key);
            }

            var facts = Facts();
            // The held notice waits until authority is ready and a server is known, and it shows
            // once per session.
            if (heldNoticedSession != session.Generation
                && session.AuthorityReady
                && GatePolicy.Holds(facts)
                && facts.Server != SrvSide.NotConnected)
            {
                heldNoticedSession = session.Generation;
                var text = CairnText.Text("held_notice");
                CairnText.Centre(text, log);
                log.Info(text);
            }
        }

        /// <summary>
        /// Clears the decision and both session markers, so a restart decides and reports afresh.
        /// </summary>
        public static void Reset()
        {
            stepAside = null;
            noticedSession = -1;
            heldNoticedSession = -1;
        }

        static string ReadConfig(string fileName)
        {
            try
            {
                var path = Path.Combine(Paths.ConfigPath, fileName);
                // Returns null for a missing file; any IO error also gives null through the catch
                // below.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
