/*
 * Lazily attaches one death overlay to a canvas and toggles it through the static Show and Hide.
 * Ensure reuses the registered instance or picks a host canvas and adds the component there. It
 * prefers a canvas named "GameUI", then any canvas, then a new overlay canvas. Awake registers the
 * static instance and builds the crimson panel with its centred label. SetShown builds the panel
 * on demand, so Show works even before Awake has run, and moves the panel to the last sibling so
 * it draws above the host's other children.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Full-screen red "You died" flash shown the moment the player dies.</summary>
public class UI_DeathScreen : MonoBehaviour
{
    private const string Message = "You died";

    private static UI_DeathScreen _instance;

    private GameObject _root;

    /// <summary>Shows the full-screen death flash.</summary>
    public static void Show()
    {
        Ensure().SetShown(true);
    }

    /// <summary>Hides the full-screen death flash.</summary>
    public static void Hide()
    {
        if (_instance != null) _instance.SetShown(false);
    }

    private static UI_DeathScreen Ensure()
    {
        if (_instance != null) return _instance;

        GameObject host = FindHost();
        UI_DeathScreen screen = host.GetComponent<UI_DeathScreen>();
        if (screen == null) screen = host.AddComponent<UI_DeathScreen>();
        return screen;
    }

    private static GameObject FindHost()
    {
        // Inactive canvases are included, so the host can be inactive; a component added there
        // defers its Awake until the host is activated.
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < canvases.Length; i++)
        {
            if (canvases[i] != null && canvases[i].gameObject.name == "GameUI")
                return canvases[i].gameObject;
        }
        if (canvases.Length > 0 && canvases[0] != null)
            return canvases[0].gameObject;

        GameObject created = new GameObject("DeathScreenCanvas");
        Canvas canvas = created.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 100 draws this fallback canvas above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 100;
        CanvasScaler scaler = created.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        created.AddComponent<GraphicRaycaster>();
        return created;
    }

    private void Awake()
    {
        // A duplicate removes only itself, not its GameObject, so the first instance keeps serving
        // Show and Hide.
        if (_instance != null && _instance != this) { Destroy(this); return; }
        _instance = this;
        // Show before activation already built and showed the overlay; keep it as it is.
        if (_root != null) return;
        Build();
        SetShown(false);
    }

    private void OnDestroy()
    {
        // Clearing the static lets the next Show look for a host again.
        if (_instance == this) _instance = null;
    }

    private void Build()
    {
        _root = new GameObject("DeathScreen", typeof(RectTransform));
        _root.transform.SetParent(transform, false);

        RectTransform rect = (RectTransform)_root.transform;
        // Anchors at the corners with zero offsets stretch the panel over the whole host rect.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        RawImage background = _root.AddComponent<RawImage>();
        background.texture = Texture2D.whiteTexture;
        background.color = new Color(0.62f, 0.02f, 0.03f, 0.94f);       // Deep crimson wash.
        background.raycastTarget = true;                                // Sits on top, blocks input.

        GameObject labelHost = new GameObject("Label", typeof(RectTransform));
        labelHost.transform.SetParent(_root.transform, false);
        RectTransform labelRect = (RectTransform)labelHost.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        TMPro.TextMeshProUGUI text = labelHost.AddComponent<TMPro.TextMeshProUGUI>();
        text.text = Message;
        text.alignment = TMPro.TextAlignmentOptions.Center;
        text.fontSize = 96;
        text.fontStyle = TMPro.FontStyles.Bold;
        text.color = Color.white;
        text.raycastTarget = false;
        if (TMPro.TMP_Settings.defaultFontAsset != null) text.font = TMPro.TMP_Settings.defaultFontAsset;
    }

    private void SetShown(bool shown)
    {
        if (_root == null) Build();      // Rebuild if the root was lost.
        if (_root.activeSelf != shown) _root.SetActive(shown);
        // The last sibling renders after, and so over, every other child of the host canvas.
        if (shown) _root.transform.SetAsLastSibling();
    }
}
