/*
 * Decides at startup which Cairn modules step aside for other loaded plugins, and during play
 * reports those decisions and shows a one-time held notice per session. Decide has to run first:
 * it declares Cairn's step-aside sources with Crucible unless they are already declared, reads the
 * switches from the import config file, and stores the decision that StepAside and Tick read. Tick
 * compares session generation numbers so each report and notice fires once per generation. Reset
 * clears the stored decision and both generations so a later Decide starts fresh.
 */
using System;
using System.Linq;
using BepInEx;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Visibility;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cairn.Runtime
{
    public static class CairnModules
    {
        /// <summary>
        /// Null until Decide runs and again after Reset.
        /// </summary>
        static StepAsideDecision stepAside;
        /// <summary>
        /// Session generation for which step-aside reports were last sent to Crucible; -1 marks
        /// none sent yet.
        /// </summary>
        static long noticedSession = -1;
        /// <summary>
        /// Session generation for which the held notice was last shown; -1 marks none shown yet.
        /// </summary>
        static long heldNoticedSession = -1;

        /// <summary>
        /// Before Decide, each read builds a fresh decision from an empty plugin list and unknown
        /// switches; nothing is stored.
        /// </summary>
        public static StepAsideDecision StepAside =>
            stepAside ?? ModuleStepAside.Decide(Enumerable.Empty<string>(), SourceSwitches.Unknown);

        public static void Decide(CyribexLog log)
        {
            // The declaration is skipped when Crucible already lists one for Cairn's GUID, so a
            // repeated Decide after Reset does not declare twice.
            if (!global::ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared(Plugin.Guid).Any())
            {
                CyribexStepAside.Declare(
                    Plugin.Guid,
                    "Cairn",
                    ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name)));
            }

            const ImportSource source = ImportSource.TimeWeatherHudConfig;
            // The switches come from the config file of the time, weather and HUD import source; a
            // missing or unreadable file reaches Read as null.
            var switches = SourceSwitches.Read(ReadConfig(SourceImport.FileName(source)));
            // The decision weighs the GUID keys of the plugins the BepInEx chainloader has loaded.
            stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys, switches);

            foreach (var notice in stepAside.Notices)
            {
                // For a notice on a module named Radius this logs "Cairn radius steps aside for "
                // followed by the notice's source names.
                log.Info("Cairn " + notice.Module.ToString().ToLowerInvariant() + " steps aside for "
                         + notice.SourceNames + ".");
            }
        }

        public static SessionFacts Facts()
        {
            // Until Crucible is ready the session is treated as a remote client on an unknown
            // server with the final flag false.
            if (!global::ZalraRia.Cyribex.Crucible.Plugin.IsReady)
            {
                return new SessionFacts(SessionKind.RemoteClient, ServerKind.Unknown, false);
            }
            var session = global::ZalraRia.Cyribex.Crucible.Plugin.Session;
            switch (session.Role)
            {
                // A local authority or dedicated role means this process is the server, so the
                // server is Cairn and the flag is true.
                case SessionRole.LocalAuthority:
                    return new SessionFacts(SessionKind.Host, ServerKind.Cairn, true);
                case SessionRole.Dedicated:
                    return new SessionFacts(SessionKind.DedicatedServer, ServerKind.Cairn, true);
                case SessionRole.Client:
                    // A remote client learns the server kind from Server() and takes the flag from
                    // the session's IsAdmin.
                    return new SessionFacts(SessionKind.RemoteClient, Server(), session.IsAdmin);
                default:
                    // Any other role counts as single player.
                    return SessionFacts.SinglePlayer;
            }
        }

        /// <summary>
        /// Classifies the remote server from the crucible it runs and, for Cairn's crucible, the
        /// product it reports for Cairn's GUID.
        /// </summary>
        static ServerKind Server()
        {
            switch (CyribexAuthority.Server)
            {
                case ServerCrucible.Cairn:
                    // The server runs Cairn's crucible, so its product for Cairn's GUID decides
                    // the result. Any other product gives Unknown.
                    switch (CyribexAuthority.ServerProductOf(Plugin.Guid))
                    {
                        case ServerProduct.Cairn: return ServerKind.Cairn;
                        case ServerProduct.Vanilla: return ServerKind.CrucibleWithoutCairn;
                    }
                    return ServerKind.Unknown;
                case ServerCrucible.Vanilla:
                    return ServerKind.Vanilla;
                default:
                    return ServerKind.Unknown;
            }
        }

        public static void Tick(CyribexLog log)
        {
            // Nothing runs until the plugin is ready and a local player exists, so reports and
            // notices wait for a player in the world.
            if (!Plugin.Ready || Player.m_localPlayer == null)
            {
                return;
            }

            var session = global::ZalraRia.Cyribex.Crucible.Plugin.Session;

            // A new session generation triggers one report per source of each stepped-aside
            // module; with no decision stored or nothing stepped aside, nothing is reported.
            if (stepAside != null && stepAside.Any && noticedSession != session.Generation)
            {
                noticedSession = session.Generation;
                foreach (var notice in stepAside.Notices)
                {
                    foreach (var source in stepAside.SourcesOf(notice.Module))
                    {
                        CyribexStepAside.ReportModule(
                            Plugin.Guid, notice.Module.ToString().ToLowerInvariant(),
                            new SourceMod(source.Guid, source.Name), "cairn", notice.Key);
                    }
                }
            }

            var facts = Facts();
            // The generation is recorded only when every condition holds, so while the server kind
            // is still Unknown or authority is not ready the check repeats on each tick.
            if (heldNoticedSession != session.Generation
                && session.AuthorityReady && GatePolicy.Holds(facts) && facts.Server != ServerKind.Unknown)
            {
                heldNoticedSession = session.Generation;
                // Text returns the key itself when no translation catalog is loaded.
                var text = CairnText.Text("held_notice");
                CairnText.Centre(text, log);
                log.Info(text);
            }
        }

        /// <summary>
        /// Clears everything Decide and Tick stored, so the next session reports and notifies
        /// again.
        /// </summary>
        public static void Reset()
        {
            stepAside = null;
            noticedSession = -1;
            heldNoticedSession = -1;
        }

        /// <summary>
        /// Any exception while building the path or reading the file gives null, the same result as
        /// a missing file.
        /// </summary>
        static string ReadConfig(string fileName)
        {
            try
            {
                var path = System.IO.Path.Combine(Paths.ConfigPath, fileName);
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
