/*
 * Keeps a top-right respawn counter in step with a count pushed through SetCount, which is ignored
 * unless the active scene is named "Game". Ensure reuses the registered instance or adds the
 * component to a host canvas, preferring "GameUI", then any canvas, then a new one. Awake
 * registers the instance and builds the panel. The panel is a dark plate with a caption, a number
 * and one pip per possible respawn. Apply clamps the count and recolours the number and pips. An
 * empty pip array marks the panel as unbuilt, so Apply can build it when Awake is deferred on an
 * inactive host.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Top-right hider respawn indicator: a row of pips plus the remaining respawn count.</summary>
public class UI_HiderLives : MonoBehaviour
{
    private static UI_HiderLives _instance;

    /// <summary>
    /// Starts empty rather than null so Length can be checked before Build; a length of zero means
    /// the panel has not been built.
    /// </summary>
    private RawImage[] _pips = System.Array.Empty<RawImage>();
    private TMPro.TMP_Text _number;

    private static readonly Color PipFull   = new Color(0.95f, 0.74f, 0.28f, 1f);   // Golden halo.
    private static readonly Color PipEmpty  = new Color(1f, 1f, 1f, 0.18f);        // Faded, consumed.
    private static readonly Color NumberZero = new Color(0.95f, 0.28f, 0.22f, 1f); // Crimson once none remain.

    /// <summary>Updates the indicator; does nothing outside the game scene.</summary>
    public static void SetCount(int count)
    {
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Game") return;
        Ensure().Apply(count);
    }

    private static UI_HiderLives Ensure()
    {
        if (_instance != null) return _instance;

        GameObject host = FindHost();
        UI_HiderLives lives = host.GetComponent<UI_HiderLives>();
        if (lives == null) lives = host.AddComponent<UI_HiderLives>();
        return lives;
    }

    private static GameObject FindHost()
    {
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < canvases.Length; i++)
        {
            if (canvases[i] != null && canvases[i].gameObject.name == "GameUI")
                return canvases[i].gameObject;
        }
        if (canvases.Length > 0 && canvases[0] != null)
            return canvases[0].gameObject;

        GameObject created = new GameObject("HiderLivesCanvas");
        Canvas canvas = created.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // No GraphicRaycaster is added; none of the panel's graphics is a raycast target.
        canvas.sortingOrder = 45;
        CanvasScaler scaler = created.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        return created;
    }

    private void Awake()
    {
        // A second copy destroys only its component, leaving the registered instance in charge.
        if (_instance != null && _instance != this) { Destroy(this); return; }
        _instance = this;
        // SetCount before activation already built the pips.
        if (_pips.Length == 0) Build();
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    private void Build()
    {
        GameObject root = new GameObject("HiderRespawns", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        Canvas rootCanvas = root.AddComponent<Canvas>();
        // The nested canvas with override sorting draws the panel at order 45 whatever order the
        // host canvas uses.
        rootCanvas.overrideSorting = true;
        rootCanvas.sortingOrder = 45;
        RectTransform rect = (RectTransform)root.transform;
        rect.anchorMin = new Vector2(1, 1);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(1, 1);
        // Pivot and anchors at the top-right corner place the 240 by 72 plate 18 units in from
        // both the top and right edges.
        rect.anchoredPosition = new Vector2(-18, -18);
        rect.sizeDelta = new Vector2(240, 72);

        RawImage plate = root.AddComponent<RawImage>();
        plate.texture = Texture2D.whiteTexture;
        plate.color = new Color(0f, 0f, 0f, 0.62f);
        plate.raycastTarget = false;

        TMPro.TMP_Text label = CreateText(root.transform, "Respawns", 20, TMPro.TextAlignmentOptions.MidlineLeft,
            Color.white);
        RectTransform labelRect = (RectTransform)label.transform;
        labelRect.anchorMin = new Vector2(0, 1);
        labelRect.anchorMax = new Vector2(0, 1);
        labelRect.pivot = new Vector2(0, 1);
        labelRect.anchoredPosition = new Vector2(12, -8);
        labelRect.sizeDelta = new Vector2(150, 26);

        // How many respawns remain; starts at the maximum the indicator can show.
        _number = CreateText(root.transform, MaxLabel(), 22, TMPro.TextAlignmentOptions.MidlineRight, PipFull);
        RectTransform numberRect = (RectTransform)_number.transform;
        numberRect.anchorMin = new Vector2(1, 1);
        numberRect.anchorMax = new Vector2(1, 1);
        numberRect.pivot = new Vector2(1, 1);
        numberRect.anchoredPosition = new Vector2(-12, -7);
        numberRect.sizeDelta = new Vector2(48, 28);

        // Apply clamps to this many pips.
        int count = WatchoutPlayerNet.MaxHiderRespawns;
        _pips = new RawImage[count];
        float x = 12f;
        for (int i = 0; i < count; i++)
        {
            GameObject pipHost = new GameObject("Pip", typeof(RectTransform));
            pipHost.transform.SetParent(root.transform, false);
            RectTransform pipRect = (RectTransform)pipHost.transform;
            pipRect.anchorMin = new Vector2(0, 1);
            pipRect.anchorMax = new Vector2(0, 1);
            pipRect.pivot = new Vector2(0, 1);
            // Pips step 22 units apart from x = 12, so with 18-unit squares each gap is 4; the
            // third pip (i = 2) starts at 56.
            pipRect.anchoredPosition = new Vector2(x + i * 22f, -42f);
            pipRect.sizeDelta = new Vector2(18, 18);
            RawImage pip = pipHost.AddComponent<RawImage>();
            pip.texture = Texture2D.whiteTexture;
            pip.color = PipFull;
            pip.raycastTarget = false;
            _pips[i] = pip;
        }
    }

    private void Apply(int count)
    {
        if (_pips.Length == 0) Build();

        // With three pips, a count of 5 clamps to 3 and -1 to 0, so the number never shows more
        // than the pips can.
        count = Mathf.Clamp(count, 0, _pips.Length);
        if (_number != null)
        {
            string text = count.ToString();
            // Text and colours are assigned only when they change, so repeating the same count
            // leaves the graphics untouched.
            if (_number.text != text) _number.text = text;
            // Gold while any respawn remains, crimson at zero.
            _number.color = count > 0 ? PipFull : NumberZero;
        }
        for (int i = 0; i < _pips.Length; i++)
        {
            // A destroyed pip is skipped so it does not stop the others from updating.
            if (_pips[i] == null) continue;
            // Pips below the count are full: a count of 2 leaves pips 0 and 1 gold and the rest
            // faded.
            Color wanted = i < count ? PipFull : PipEmpty;
            if (_pips[i].color != wanted) _pips[i].color = wanted;
        }
    }

    // The most respawns the indicator can show.
    private static string MaxLabel()
    {
        return WatchoutPlayerNet.MaxHiderRespawns.ToString();
    }

    private static TMPro.TMP_Text CreateText(Transform parent, string value, float size,
        TMPro.TextAlignmentOptions alignment, Color color)
    {
        GameObject host = new GameObject("Label", typeof(RectTransform));
        host.transform.SetParent(parent, false);
        TMPro.TextMeshProUGUI text = host.AddComponent<TMPro.TextMeshProUGUI>();
        text.text = value;
        text.fontSize = size;
        text.fontStyle = TMPro.FontStyles.Bold;
        text.alignment = alignment;
        text.color = color;
        text.raycastTarget = false;
        // No wrapping and the overflow mode keep short labels on one line even when their rect is
        // narrow.
        text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        text.overflowMode = TMPro.TextOverflowModes.Overflow;
        if (TMPro.TMP_Settings.defaultFontAsset != null) text.font = TMPro.TMP_Settings.defaultFontAsset;
        return text;
    }
}
