/*
 * Decide declares Tempest's step-aside sources to the Crucible service, matches them against
 * installed BepInEx plugins, reports each resulting notice and logs them. Reset withdraws those
 * reports. Active requires settings, an active product and a module that has not stepped aside.
 * Tick shows a centre message once per session generation when the product is off because it stood
 * aside for the suite or was disabled.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using ZalraRia.Cyribex;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Integration;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Tempest's modules: whether the product is active, and which modules step aside for an
    /// installed mod that does the same job.
    /// </summary>
    public static class TempestModules
    {
        private static ModuleStepAsideDecision stepAside;
        /// <summary>
        /// Before Decide, or after Reset, this falls back to a decision made with no installed
        /// plugins.
        /// </summary>
        public static ModuleStepAsideDecision StepAside { get { return stepAside ?? ZalraRia.Tempest.Integration.ModuleStepAside.Decide(Enumerable.Empty<InstalledPlugin>()); } }

        public static void Decide(CyribexLog log)
        {
            // Sources are declared only when nothing is declared yet under this id, so repeated
            // calls do not declare them twice.
            if (!ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared("com.cyribex.tempest").Any())
                CyribexStepAside.Declare("com.cyribex.tempest", "Tempest",
                    ZalraRia.Tempest.Integration.ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name)));
            stepAside = ZalraRia.Tempest.Integration.ModuleStepAside.Decide(Chainloader.PluginInfos.Values
                .Select(p => new InstalledPlugin(p.Metadata.GUID, p.Metadata.Name)));
            if (!stepAside.Any) return;
            foreach (StepAsideNotice notice in stepAside.Notices)
                ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.ReportModule(new ZalraRia.Cyribex.Crucible.ModuleStepAside("com.cyribex.tempest",
                    notice.Module.ToString().ToLowerInvariant(), new SourceMod(notice.SourceGuid, notice.SourceName), notice.Key));
            log.Info(string.Join(" ", stepAside.Notices.Select(n => TempestText.Format(n.Key, n.SourceName))));
        }

        public static bool ProductActive(out ConfigBlockReason reason)
        {
            // reason stays None when Plugin is not Ready, because && skips the authority check.
            reason = ConfigBlockReason.None;
            return Plugin.Ready && CyribexAuthority.ProductActive("com.cyribex.tempest", out reason);
        }

        public static bool Active(TempestModule module)
        {
            ConfigBlockReason reason;
            return Plugin.Settings != null && ProductActive(out reason) && !StepAside.SteppedAside(module);
        }

        /// <summary>
        /// −1 means no notice yet. Otherwise it holds the session generation already noticed.
        /// </summary>
        private static long offNoticedSession = -1;

        public static void Tick(CyribexLog log)
        {
            if (!Plugin.Ready || Player.m_localPlayer == null) return;
            SessionSnapshot session = ZalraRia.Cyribex.Crucible.Plugin.Session;
            ConfigBlockReason reason;
            // Checked only once authority is ready, so an early tick before authority is settled
            // shows nothing.
            if (offNoticedSession != session.Generation && session.AuthorityReady && !ProductActive(out reason)
                && (reason == ConfigBlockReason.ProductStoodAsideForCrucibleSuite || reason == ConfigBlockReason.ProductDisabled))
            {
                offNoticedSession = session.Generation;
                string key = reason == ConfigBlockReason.ProductStoodAsideForCrucibleSuite
                    ? "off_no_crucible" : "off_no_tempest";
                TempestText.Centre(TempestText.Text(key), log);
                log.Info(TempestText.Text(key));
            }
        }

        public static void Reset()
        {
            if (stepAside != null)
                foreach (StepAsideNotice notice in stepAside.Notices)
                    ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.WithdrawModule("com.cyribex.tempest", notice.Module.ToString().ToLowerInvariant());
            stepAside = null;
            // Clearing this lets the next session show its notice again.
            offNoticedSession = -1;
        }
    }
}
