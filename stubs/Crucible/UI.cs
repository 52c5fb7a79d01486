// Crucible replacement: the UI kit (ZalraRia.Cyribex.Crucible.UI), a plugin of its own. It keeps
// its HUD panels, texts, meters and notices as plain objects so the host can print them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.21")]
    [BepInDependency("com.cyribex.crucible", "0.3.30")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        static bool loaded;
        /// <summary>True while the kit runs on a process with a screen.</summary>
        public static bool Active => loaded && CyribexHeadless.AllowsUi;
        private void Awake() => loaded = true;
        private void OnDestroy() => loaded = false;
    }

    public enum KitNoticeKind { Centre, Corner }

    public sealed class KitNotice
    {
        public KitNotice(string text, KitNoticeKind kind, string glyph, float seconds, Sprite icon, bool localized, bool sticky, bool replace)
        {
            Text = text; Kind = kind; Glyph = glyph; Seconds = seconds; Icon = icon; Localized = localized; Sticky = sticky; Replace = replace;
        }
        public string Text { get; }
        public KitNoticeKind Kind { get; }
        public string Glyph { get; }
        public float Seconds { get; }
        public Sprite Icon { get; }
        public bool Localized { get; }
        public bool Sticky { get; }
        public bool Replace { get; }
    }

    public static class KitNotices
    {
        public static void Show(ProductRegistration source, KitNotice notice) =>
            GameOutput.Line("[kit notice] " + (source != null ? source.Metadata.Name + ": " : "") + notice.Text);
    }

    public static class KitWindows
    {
        /// <summary>True while a kit window covers the HUD.</summary>
        public static bool HudBlocked { get; set; }
    }

    public enum KitGlyph { BadgeWeather, BadgeStorm, BadgeHazard, BadgeForecast }
    public enum KitColorRole { Text, Muted, Accent }

    public static class KitPalette
    {
        public const string TabLitText = "#F2E6C9";
        public const string Text = "#E8E0D0";
    }

    public static class KitUnity
    {
        public static Color Colour(string hex)
        {
            int v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
        }
    }

    public static class KitAppearance
    {
        public static Color Color(KitColorRole role) => KitUnity.Colour(role == KitColorRole.Text ? KitPalette.Text : KitPalette.TabLitText);
    }

    public static class KitGlyphSprites
    {
        static readonly Dictionary<KitGlyph, Sprite> Sprites = new Dictionary<KitGlyph, Sprite>();
        public static Sprite Of(KitGlyph glyph) => Sprites.TryGetValue(glyph, out Sprite s) ? s : Sprites[glyph] = new Sprite { name = glyph.ToString() };
    }

    public static class KitCanvas
    {
        public static object Font => CrucibleUiPlugin.Active ? "Kit" : null;

        public static TMP_Text Text(RectTransform parent, string name, string text, float size, Color color, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI made = go.AddComponent<TextMeshProUGUI>();
            made.text = text; made.fontSize = size; made.color = color; made.alignment = alignment;
            return made;
        }
    }

    /// <summary>A panel on the HUD; shown while its owner says so each frame.</summary>
    public sealed class KitHudPanel : IDisposable
    {
        public static readonly List<KitHudPanel> All = new List<KitHudPanel>();
        KitHudPanel() { }
        public string Product { get; private set; }
        public string Id { get; private set; }
        public RectTransform Root { get; private set; }
        public RectTransform Content { get; private set; }
        public bool Visible { get; private set; }

        public static KitHudPanel Create(Transform parent, string name, Vector2 size, Vector2 position, string product, string id)
        {
            if (parent == null) return null;
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var content = new GameObject(name + "_Content", typeof(RectTransform));
            content.transform.SetParent(root.transform, false);
            var panel = new KitHudPanel { Product = product, Id = id, Root = (RectTransform)root.transform, Content = (RectTransform)content.transform };
            panel.Root.sizeDelta = size;
            panel.Root.anchoredPosition = position;
            All.Add(panel);
            return panel;
        }

        public void SetPosition(Vector2 position) { if (Root != null) Root.anchoredPosition = position; }

        public void Update(bool whole, bool pointer, float focus, float modal)
        {
            Visible = whole;
            if (Root != null) Root.gameObject.SetActive(whole);
        }

        /// <summary>What the panel shows: its texts and meters, in order.</summary>
        public string Describe()
        {
            if (Content == null) return "";
            var parts = Content.gameObject.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToList();
            parts.AddRange(KitMeter.All.Where(m => m.Root != null && m.Root.parent == Content).Select(m => "meter " + m.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            parts.AddRange(Content.gameObject.GetComponentsInChildren<Image>(true).Where(i => i.sprite != null).Select(i => "glyph " + i.sprite.name));
            return string.Join(" | ", parts);
        }

        public void Dispose()
        {
            All.Remove(this);
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
            Root = null; Content = null;
        }
    }

    public sealed class KitMeter : IDisposable
    {
        public static readonly List<KitMeter> All = new List<KitMeter>();
        KitMeter() { }
        public RectTransform Root { get; private set; }
        public float Value { get; private set; }

        public static KitMeter Create(RectTransform parent, string name, Vector2 position, Vector2 size)
        {
            if (parent == null) return null;
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var meter = new KitMeter { Root = (RectTransform)go.transform };
            meter.Root.anchoredPosition = position;
            meter.Root.sizeDelta = size;
            All.Add(meter);
            return meter;
        }

        public void Set(float value) => Value = Mathf.Clamp(value, 0f, 1f);

        public void Dispose()
        {
            All.Remove(this);
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
            Root = null;
        }
    }
}
