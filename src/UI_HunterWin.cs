using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Full-screen "Hunters win" banner over the game's UI for the given seconds.</summary>
public class UI_HunterWin : MonoBehaviour
{
    private const string Message = "Hunters win";

    private static UI_HunterWin _instance;

    private GameObject _root;
    private Coroutine _hide;

    public static void Show(float seconds)
    {
        Ensure().Present(seconds);
    }

    /// <summary>Same lookup as the death screen: "GameUI", else the first canvas, else its own.</summary>
    private static UI_HunterWin Ensure()
    {
        if (_instance != null) return _instance;

        GameObject host = FindHost();
        UI_HunterWin banner = host.GetComponent<UI_HunterWin>();
        return banner != null ? banner : host.AddComponent<UI_HunterWin>();
    }

    private static GameObject FindHost()
    {
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Canvas canvas in canvases)
        {
            if (canvas != null && canvas.gameObject.name == "GameUI") return canvas.gameObject;
        }
        if (canvases.Length > 0 && canvases[0] != null) return canvases[0].gameObject;

        GameObject created = new GameObject("HunterWinCanvas");
        created.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return created;
    }

    private void Awake()
    {
        if (_instance != null && _instance != this) { Destroy(this); return; }
        _instance = this;
        Build();
        _root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    private void Build()
    {
        _root = new GameObject("HunterWin", typeof(RectTransform));
        _root.transform.SetParent(transform, false);
        Stretch(_root);
        // A nested canvas at order 110 draws over the death screen, even on a shared canvas.
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 110;
        RawImage background = _root.AddComponent<RawImage>();
        background.texture = Texture2D.whiteTexture;
        background.color = new Color(0.35f, 0.04f, 0.02f, 0.9f);      // Dark blood red.

        GameObject label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(_root.transform, false);
        Stretch(label);
        TMPro.TextMeshProUGUI text = label.AddComponent<TMPro.TextMeshProUGUI>();
        text.text = Message;
        text.alignment = TMPro.TextAlignmentOptions.Center;
        text.fontSize = 110;
        text.fontStyle = TMPro.FontStyles.Bold;
        text.color = new Color(1f, 0.85f, 0.6f, 1f);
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
