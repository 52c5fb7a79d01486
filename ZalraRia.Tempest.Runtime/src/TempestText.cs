/*
 * Loads one JSON catalog for each supported language from embedded resources, skipping languages
 * without a resource, and registers them with the Cyribex translation service. Text and Format
 * return the key itself when nothing is registered or the lookup yields null. Plugin.Update drives
 * the catalog's update through Tick. Centre asks NoticeRoutes for a route and sends the text to
 * the log, the message journal, a kit notice or a centre-screen message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Tempest.Integration;

namespace ZalraRia.Tempest.Runtime
{
    public static class TempestText
    {
        private static CyribexTranslations catalog;
        public static ProductTranslations Translations { get; private set; }

        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            Dictionary<string, string> catalogs =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = typeof(TempestText).Assembly;
            foreach (string language in CyribexLanguages.Supported)
            {
                using Stream stream = assembly.GetManifestResourceStream("Tempest.localization." + language + ".json");
                if (stream == null) continue;
                using StreamReader reader = new StreamReader(stream);
                catalogs.Add(language, reader.ReadToEnd());
            }
            Translations = new ProductTranslations("tempest", catalogs);
            catalog = CyribexTranslations.Register(metadata, Translations, null, log);
        }
        public static string Text(string key) => catalog?.Text(key) ?? key;
        public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;
        public static void Tick() => catalog?.Update();
        public static void Shutdown()
        {
            catalog?.Dispose();
            catalog = null;
            Translations = null;
        }

        public static void Centre(string text, CyribexLog log)
        {
            // Headless processes, or a missing MessageHud, give no HUD; the registration is only
            // fetched when a HUD exists.
            bool hud = CyribexHeadless.AllowsUi && MessageHud.instance != null;
            ProductRegistration source = hud ? Plugin.Source : null;
            bool kit = source != null && source.IsActive && CrucibleUiPlugin.Active;
            // Open windows are checked only when there is a HUD, since otherwise they cannot
            // matter.
            switch (NoticeRoutes.For(hud, kit, hud && TempestWindows.Open()))
            {
                case NoticeRoute.Log:
                    log.Info(text);
                    return;
                case NoticeRoute.Journal:
                    MessageHud.instance.AddLog(text);
                    return;
                case NoticeRoute.Kit:
                    KitNotices.Show(source, new KitNotice(text, KitNoticeKind.Centre, "", 0, null, true, false, true));
                    return;
                default:
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
                    return;
            }
        }
    }
}
