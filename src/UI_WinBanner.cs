using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A full-screen win banner over the game's UI for the given seconds, built at run time as the
/// death screen builds itself. Each kind sets its text and colours.
/// </summary>
public abstract class UI_WinBanner : MonoBehaviour
{
    /// <summary>
    /// One banner of each kind per process; Awake clears any other copy, and OnDestroy its entry.
    /// </summary>
    private static readonly Dictionary<System.Type, UI_WinBanner> Instances =
        new Dictionary<System.Type, UI_WinBanner>();

    private GameObject _root;
    private Coroutine _hide;

    protected abstract string Message { get; }
    protected abstract Color Background { get; }
    protected abstract Color TextColor { get; }

    // The banner's name without the "UI_" prefix, e.g. "HunterWin".
    private string Title => GetType().Name.Substring(3);

    protected static void Show<T>(float seconds) where T : UI_WinBanner
    {
        Ensure<T>().Present(seconds);
    }

    /// <summary>Same lookup as the death screen: "GameUI", else the first canvas, else its own.</summary>
    private static UI_WinBanner Ensure<T>() where T : UI_WinBanner
    {
        if (Instances.TryGetValue(typeof(T), out UI_WinBanner banner) && banner != null) return banner;

        GameObject host = FindHost(typeof(T).Name.Substring(3) + "Canvas");
        banner = host.GetComponent<T>();
        return banner != null ? banner : host.AddComponent<T>();
    }

    private static GameObject FindHost(string fallbackName)
    {
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Canvas canvas in canvases)
        {
            if (canvas != null && canvas.gameObject.name == "GameUI") return canvas.gameObject;
        }
        if (canvases.Length > 0 && canvases[0] != null) return canvases[0].gameObject;

        GameObject created = new GameObject(fallbackName);
        created.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return created;
    }

    private void Awake()
    {
        if (Instances.TryGetValue(GetType(), out UI_WinBanner other) && other != null && other != this)
        {
            Destroy(this);
            return;
        }
        Instances[GetType()] = this;
        // Present before activation already built and showed the banner.
        if (_root != null) return;
        Build();
        _root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instances.TryGetValue(GetType(), out UI_WinBanner banner) && banner == this)
        {
            Instances.Remove(GetType());
        }
    }

    private void Build()
    {
        _root = new GameObject(Title, typeof(RectTransform));
        _root.transform.SetParent(transform, false);
        Stretch(_root);
        // A nested canvas at order 110 draws over the death screen, even on a shared canvas.
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 110;
        RawImage background = _root.AddComponent<RawImage>();
        background.texture = Texture2D.whiteTexture;
        background.color = Background;

        GameObject label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(_root.transform, false);
        Stretch(label);
        TMPro.TextMeshProUGUI text = label.AddComponent<TMPro.TextMeshProUGUI>();
        text.text = Message;
        text.alignment = TMPro.TextAlignmentOptions.Center;
        text.fontSize = 110;
        text.fontStyle = TMPro.FontStyles.Bold;
        text.color = TextColor;
    }

    private static void Stretch(GameObject go)
    {
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private void Present(float seconds)
    {
        if (_root == null) Build();
        _root.SetActive(true);
        _root.transform.SetAsLastSibling();
        // A second call restarts the timer, so the first one cannot hide it early.
        if (_hide != null) StopCoroutine(_hide);
        _hide = StartCoroutine(HideAfter(seconds));
    }

    private IEnumerator HideAfter(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        _hide = null;
        if (_root != null) _root.SetActive(false);
    }
}
