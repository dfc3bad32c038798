// Stand-in for Unity's UI (Canvas, UnityEngine.UI) and TextMeshPro, with the "screen" that prints text changes each frame.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
    }

    public class GraphicRaycaster : Behaviour { }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class RawImage : Graphic { public Texture texture; }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Selectable : Behaviour { public bool interactable = true; }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : Object { }

    /// <summary>
    /// This stub always returns null, whereas TextMeshPro returns the default font asset configured
    /// in its TMP Settings.
    /// </summary>
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset => null; }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public TMP_FontAsset font;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text = "";
    }

    // The "screen": after each frame, prints each visible text that appeared or changed, and each that vanished.
    internal static class ScreenText
    {
        static Dictionary<TMP_Text, string> _shown = new Dictionary<TMP_Text, string>();

        internal static void Print()
        {
            var now = new Dictionary<TMP_Text, string>();
            var lines = new List<(string line, bool fresh)>();
            foreach (TMP_Text t in Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (t == null || !Visible(t)) continue;
                string line = "screen " + PathOf(t.transform) + ": " +
                    (t.text ?? "").Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");
                now[t] = line;
                bool had = _shown.TryGetValue(t, out string old);
                if (!had || old != line) lines.Add((line, !had));
            }
            var gone = new List<string>();
            foreach (var kv in _shown)
            {
                if (kv.Key != null && now.ContainsKey(kv.Key)) continue;
                // A new text identical to a vanished one (e.g. a rebuilt roster row) is no change on screen.
                int j = lines.FindIndex(l => l.fresh && l.line == kv.Value);
                if (j >= 0) lines.RemoveAt(j);
                else gone.Add(kv.Value.Substring(0, kv.Value.IndexOf(": ")) + ": (hidden)");
            }
            foreach (string l in gone) EngineHost.Print(l);
            foreach (var l in lines) EngineHost.Print(l.line);
            _shown = now;
        }

        static bool Visible(TMP_Text t)
        {
            // A text counts as on screen when it is enabled, its object is active, at least one
            // ancestor has a Canvas and none of those Canvases is disabled; colour alpha, size and
            // clipping, which also decide what Unity actually draws, are not checked here.
            if (!t.enabled || !t.gameObject.activeInHierarchy) return false;
            bool canvas = false;
            for (Transform p = t.transform; p != null; p = p.parent)
            {
                Canvas c = p.GetComponent<Canvas>();
                if (c == null) continue;
                if (!c.enabled) return false;
                canvas = true;
            }
            return canvas;
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
