/*
 * Reports whether a capability resolved through the plugin service registry says Cairn displays
 * the weather, treating any exception as false and warning about it once until Shutdown clears the
 * flag.
 */
using System;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Asks Cairn whether it displays the weather. Resolved fresh on every use.
    /// </summary>
    public static class CairnWeather
    {
        /// <summary>
        /// Set after the first failure so later failures stay silent; it is cleared only by
        /// Shutdown.
        /// </summary>
        private static bool warned;

        public static bool DisplaysWeather(CyribexLog log)
        {
            try
            {
                Func<bool> displaysWeather;
                return ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                    "cyribex.cairn.weather_display", new Version(1, 0),
                    out displaysWeather) && displaysWeather != null && displaysWeather();
            }
            catch (Exception error)
            {
                if (!warned)
                {
                    log?.Warning("Cairn weather display was unavailable; Tempest keeps its own messages: " + error.GetType().Name);
                }
                warned = true;
                return false;
            }
        }

        public static void Shutdown()
        {
            warned = false;
        }
    }
}
