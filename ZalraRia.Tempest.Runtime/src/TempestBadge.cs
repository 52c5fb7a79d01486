/*
 * Each tick reads the current event, the time and the local biome, lets a WarningCue decide
 * whether a warning sound is due, and asks Badge.For what the HUD should show. The panel is built
 * under the HUD root on the first visible tick and is rebuilt when that root changes or the
 * panel's root is gone. Reset disposes the panel and clears every cached field. Text is rewritten
 * only when the title or detail string changes. Fit resizes only when the width moves by half a
 * unit or more. Warning sounds are looked up among the game's own prefabs, status-effect start
 * effects and environment thunder effects.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using ZalraRia.Cyribex;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Tempest.Conversion;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Localization;
using ZalraRia.Tempest.Weather;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// The weather badge on the HUD: what is coming, how strong, and how long it has left, in a
    /// <see cref="KitHudPanel"/>. It also plays the warning sound when a warning is due.
    /// </summary>
    public static class TempestBadge
    {
        /// <summary>
        /// Sizes in canvas units. The panel starts at Width and Fit widens it up to MaxWidth.
        /// DefaultTop is the y value passed as the panel position.
        /// </summary>
        private const float Width = 240f, MaxWidth = 440f, Pad = 12f, Glyph = 22f, Gap = 6f, Height = 82f, DefaultTop = 96f;
        /// <summary>
        /// Serials start again in every world, so the cue is renewed when the world changes.
        /// </summary>
        private static WarningCue Cue = new WarningCue();
        /// <summary>
        /// World UID the current Cue belongs to. It is 0 when there is no ZNet instance.
        /// </summary>
        private static long cueWorld;
        private static KitHudPanel panel;
        private static Transform owner;
        private static TMP_Text label, detail;
        private static KitMeter meter;
        private static Image icon;
        /// <summary>
        /// Set after the first capability exception so that warning is logged once. Shutdown clears
        /// it.
        /// </summary>
        private static bool warnedDisplay;
        /// <summary>
        /// Last title and detail written to the panel. shownTitle is null after Build or Reset,
        /// which forces the next tick to write text.
        /// </summary>
        private static string shownTitle, shownLine;
        private static EventPhase shownPhase;
        /// <summary>
        /// long.MinValue can never equal a real whole-second count, so the first comparison after
        /// Build or Reset always differs.
        /// </summary>
        private static long shownWhole = long.MinValue;
        /// <summary>
        /// Set after the first missing-sound warning so that message is logged once.
        /// </summary>
        private static bool warnedSound;
        private static CyribexLog log;

        public static void Initialize(CyribexLog logger)
        {
            log = logger;
        }

        public static void Tick()
        {
            if (!Plugin.AllowsUi) return;
            TempestConfig settings = Plugin.Settings;
            Player player = Player.m_localPlayer;
            // Hide leaves the built panel in place, so a later tick can show it again without
            // rebuilding.
            if (settings == null || player == null || !TempestModules.Active(TempestModule.Events))
            {
                Hide();
                return;
            }
            TempestEvent current = TempestWorld.Current;
            double now = TempestWorld.Now;
            WeatherBiome biome = TempestWorld.LocalBiome;
            // A non-empty forced environment name on EnvMan is passed to both the cue and the
            // badge state.
            bool forced = EnvMan.instance != null && !string.IsNullOrEmpty(EnvMan.instance.m_forceEnv);
            NoticeSettings notices = TempestSettings.Notices;
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            // The cue is replaced before it observes anything in the new world, so nothing it
            // tracked in the old world carries over.
            if (world != cueWorld) { Cue = new WarningCue(); cueWorld = world; }
            // Observe runs on every tick even with the sound setting off, so the cue keeps
            // following the event. The sound plays only when the cue reports a due warning, the
            // setting is on and there is an event.
            if (Cue.Observe(current, now, biome, forced) && settings.Get(notices.WarningSound) && current != null)
                PlaySound(current.Kind, player.transform.position);
            BadgeState state = Badge.For(current, now, biome, forced, settings.Get(notices.HudBadge), CairnDisplaysWeather());
            Transform root = Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
            // The panel is hidden when the state is not visible, the Crucible UI is inactive,
            // there is no HUD root or font, the user hid the HUD, or a Tempest window is open.
            if (!state.Visible || !CrucibleUiPlugin.Active || root == null || KitCanvas.Font == null || Hud.IsUserHidden() || TempestWindows.Open())
            {
                Hide();
                return;
            }
            // A destroyed panel root or a different HUD root object means the old panel is
            // disposed and built again.
            if (panel != null && (panel.Root == null || owner != root)) Reset();
            // When Build fails the tick ends here, and the next tick tries again.
            if (panel == null && !Build(root)) return;
            string title = Badge.Title(state, TempestText.Text);
            long whole = TempestTextKeys.WholeSeconds(state.SecondsLeft);
            // Comparing whole seconds means the detail is recomputed only as the countdown crosses
            // a second, not on every frame.
            if (shownTitle == null || title != shownTitle || state.Phase != shownPhase || whole != shownWhole)
            {
                string line = Badge.Detail(state, (key, value) => TempestText.Format(key, value));
                // A phase or second change that leaves both strings the same only updates the
                // cache, with no text write or Fit.
                if (title != shownTitle || line != shownLine)
                {
                    label.text = title;
                    detail.text = line;
                    Fit();
                }
                shownTitle = title; shownLine = line; shownPhase = state.Phase; shownWhole = whole;
            }
            // The meter and glyph are set on every visible tick, outside the change check.
            meter.Set((float)state.Fraction);
            icon.sprite = KitGlyphSprites.Of(GlyphOf(state.Kind));
            // The panel takes pointer input only while the cursor is unlocked and visible.
            bool visible = ZCursor.LockState != CursorLockMode.Locked && ZCursor.IsVisible;
            // whole: true shows the panel. Hide passes false instead.
            panel.Update(whole: true, pointer: visible, focus: 1f, modal: 1f);
        }

        public static void Shutdown()
        {
            // Reset disposes the panel and meter. Clearing warnedDisplay lets a later run warn
            // again.
            Reset();
            log = null;
            warnedDisplay = false;
        }

        /// <summary>Whether Cairn already shows the weather, read through its capability. When the
        /// capability is missing or fails, Tempest keeps its own badge.</summary>
        private static bool CairnDisplaysWeather()
        {
            // Exceptions from resolving the capability and from calling its delegate are both
            // caught here.
            try
            {
                Func<bool> reading;
                // Returns true only when the capability resolves at version 1.0, yields a
                // delegate, and that delegate returns true.
                return ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.cairn.weather_display",
                    new Version(1, 0), out reading) && reading != null && reading();
            }
            catch (Exception ex)
            {
                // The flag keeps the warning to one log line, yet false is returned on every
                // failing call.
                if (!warnedDisplay) log?.Warning("Cairn weather display was unavailable; Tempest keeps its badge: " + ex.GetType().Name);
                warnedDisplay = true;
                return false;
            }
        }

        /// <summary>Size the panel to its words, between the default and the widest width, and keep it centred.</summary>
        private static void Fit()
        {
            // Does nothing unless every view part exists.
            if (panel?.Root == null || label == null || detail == null || meter?.Root == null || icon == null) return;
            // A 10000 width limit measures the title as one unwrapped line.
            float words = label.GetPreferredValues(label.text, 10000, 0).x;
            // The width is the larger of the title row (text + glyph + gap + both pads) and the
            // detail plus both pads, clamped to 240–440. For example, title 150 gives 202 and
            // detail 230 gives 254, so the width is 254.
            float width = Mathf.Clamp(Mathf.Max(words + Glyph + Gap + 2f * Pad, detail.GetPreferredValues(detail.text, 10000, 0).x + 2f * Pad), Width, MaxWidth);
            // Caps the title at the room a clamped panel leaves. At 440 that is 440−24−22−6 = 388.
            words = Mathf.Min(words, width - 2f * Pad - Glyph - Gap);
            // Shifts the glyph so the glyph, gap and title form a centred block. With width 254
            // and words 150 the glyph sits at x = (254−28−150)/2 = 38.
            icon.rectTransform.anchoredPosition = new Vector2((width - Glyph - Gap - words) * 0.5f, -10f);
            RectTransform rect = panel.Root;
            // Below half a unit of change the size stays as it is, though the glyph position was
            // already updated.
            if (Mathf.Abs(width - rect.sizeDelta.x) < 0.5f) return;
            float screen = rect.parent is RectTransform parent ? parent.rect.width : Screen.width;
            // Re-centres on the parent's width, never left of 0.
            panel.SetPosition(new Vector2(Mathf.Max(0f, screen * 0.5f - width * 0.5f), DefaultTop));
            rect.sizeDelta = new Vector2(width, Height);
            // The meter keeps its height and spans the panel minus both pads.
            meter.Root.sizeDelta = new Vector2(width - 2f * Pad, meter.Root.sizeDelta.y);
        }

        // ---- view construction ------------------------------------------------

        private static bool Build(Transform root)
        {
            // The panel is first placed centred at the default width, using the root's width when
            // it is a RectTransform.
            float canvas = root is RectTransform rect ? rect.rect.width : Screen.width;
            var origin = new Vector2(Mathf.Max(0f, canvas * 0.5f - Width * 0.5f), DefaultTop);
            KitHudPanel made = KitHudPanel.Create(root, "Tempest_Badge", new Vector2(Width, Height), origin,
                "com.cyribex.tempest", "Tempest_Badge");
            if (made == null) return false;
            // owner is kept so Tick can tell when the HUD root object changes.
            panel = made; owner = root;
            var glyphObject = new GameObject("Tempest_BadgeGlyph", typeof(RectTransform), typeof(Image));
            RectTransform glyph = (RectTransform)glyphObject.transform;
            glyph.SetParent(made.Content, false);
            // Anchored and pivoted at the top-left, so the glyph sits Pad in from the left and 10
            // down.
            glyph.pivot = glyph.anchorMax = glyph.anchorMin = new Vector2(0f, 1f);
            glyph.anchoredPosition = new Vector2(Pad, -10f);
            glyph.sizeDelta = new Vector2(Glyph, Glyph);
            icon = glyphObject.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.color = KitUnity.Colour(KitPalette.TabLitText);
            // The title's left inset of 40 equals Pad + Glyph + Gap, leaving room for the glyph.
            label = Line(made.Content, "Tempest_BadgeText", 19f, 40f, -8f, -34f);
            detail = Line(made.Content, "Tempest_BadgeTime", 16f, Pad, -36f, -56f);
            // A meter width of 216 is Width − 2·Pad. Fit updates it when the panel widens.
            meter = KitMeter.Create(made.Content, "Tempest_BadgeMeter", new Vector2(Pad, -62f), new Vector2(216f, Pad));
            // A missing meter makes Reset dispose the panel too, and Build reports failure.
            if (meter == null) { Reset(); return false; }
            // Clearing the cache makes the next Tick write the text into the new labels.
            shownLine = null;
            shownTitle = null;
            shownWhole = long.MinValue;
            return true;
        }

        private static TMP_Text Line(RectTransform parent, string name, float size, float left, float top, float bottom)
        {
            // Each text starts empty and is filled by Tick.
            TMP_Text text = KitCanvas.Text(parent, name, "", size, KitAppearance.Color(KitColorRole.Text), TextAlignmentOptions.Midline);
            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Stretches horizontally from the left inset to Pad short of the right edge. The
            // vertical offsets are measured down from the top, so the title spans −8 to −34 (26
            // tall).
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-Pad, top);
            text.enableAutoSizing = true;
            // Auto-sizing shrinks text from size down to a floor of Pad (12).
            text.fontSizeMin = Pad;
            text.fontSizeMax = size;
            return text;
        }

        /// <summary>The status glyph shown for an event kind.</summary>
        internal static KitGlyph GlyphOf(EventKind kind)
        {
            // Thunderstorm and LightningStorm share one glyph, and any other kind gets the general
            // weather glyph.
            switch (kind)
            {
                case EventKind.AshStorm: return KitGlyph.BadgeHazard;
                case EventKind.MeteorShower: return KitGlyph.BadgeForecast;
                case EventKind.Thunderstorm:
                case EventKind.LightningStorm: return KitGlyph.BadgeStorm;
                default: return KitGlyph.BadgeWeather;
            }
        }

        private static void PlaySound(EventKind kind, Vector3 at)
        {
            // When the kind's own sound is not found, the search runs again for "sfx_thunder".
            GameObject prefab = FindSound(WarningSound.For(kind)) ?? FindSound("sfx_thunder");
            if (prefab == null)
            {
                if (!warnedSound) log?.Warning("The game's warning sound was not found; the warning stays silent.");
                warnedSound = true;
                return;
            }
            // The sound is spawned at the player's position and handed to TempestEffects.Track. A
            // failure is logged, not thrown.
            try { TempestEffects.Track(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity), false); }
            catch (Exception ex) { log?.Warning("Warning sound failed: " + ex.GetType().Name); }
        }

        /// <summary>The sound a warning borrows is one of the game's own: a prefab by its name, else
        /// an entry of a status effect's start effects, else the thunder of an environment.</summary>
        private static GameObject FindSound(string name)
        {
            // The first match wins, in this order: a ZNetScene prefab by exact name, then
            // status-effect start effects, then Thunder components in environments. The later two
            // use WarningSound.Matches rather than exact equality.
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found != null) return found;
            if (ObjectDB.instance != null)
                foreach (StatusEffect status in ObjectDB.instance.m_StatusEffects)
                {
                    if (status == null) continue;
                    if ((found = InEffects(status.m_startEffects, name)) != null) return found;
                }
            if (EnvMan.instance != null)
                foreach (EnvSetup env in EnvMan.instance.m_environments)
                {
                    if (env == null) continue;
                    if ((found = InThunder(env.m_envObject, name)) != null) return found;
                    // Both the environment object and each of its particle systems are searched.
                    if (env.m_psystems != null)
                        foreach (GameObject system in env.m_psystems)
                            if ((found = InThunder(system, name)) != null) return found;
                }
            return null;
        }

        /// <summary>Inside a <see cref="Thunder"/> prefab the thunder sound is a component's own
        /// effect, not an entry of the enclosing effect list.</summary>
        private static GameObject InThunder(GameObject root, string name)
        {
            if (root == null) return null;
            // true includes inactive children, which a disabled environment object would have.
            foreach (Thunder thunder in root.GetComponentsInChildren<Thunder>(true))
            {
                GameObject found = InEffects(thunder.m_thunderEffect, name);
                if (found != null) return found;
            }
            return null;
        }

        private static GameObject InEffects(EffectList effects, string name)
        {
            // Null lists, null entries and entries without a prefab are skipped.
            if (effects == null || effects.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData data in effects.m_effectPrefabs)
                if (data?.m_prefab != null && WarningSound.Matches(data.m_prefab.name, name)) return data.m_prefab;
            return null;
        }

        private static void Hide()
        {
            // The panel object is kept, and only its visibility is turned off.
            panel?.Update(whole: false, pointer: false, focus: 1f, modal: 1f);
        }

        /// <summary>Dispose both halves and clear the singleton fields, so the next Build makes new ones.</summary>
        private static void Reset()
        {
            // The meter is disposed before the panel it lives in. The cache is cleared so the next
            // Build starts with no shown text.
            meter?.Dispose();
            panel?.Dispose();
            meter = null;
            panel = null;
            owner = null;
            label = detail = null;
            icon = null;
            shownLine = null;
            shownTitle = null;
            shownWhole = long.MinValue;
        }
    }
}
