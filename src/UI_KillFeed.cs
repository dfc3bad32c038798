/*
 * One kill feed is kept per process. Push gets or creates the component on the game's canvas
 * through Ensure and FindHost, and AddRow then builds a row of killer text, an optional weapon
 * icon and victim text. Rows live in a newest-first list capped at five. Each row starts its own
 * coroutine that removes it after five seconds unless newer rows have already pushed it out. Every
 * change reruns Layout, which restacks the rows 32 units apart, and names are coloured by role.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Top-right kill feed: killer, weapon icon and victim per row, newest first.</summary>
public class UI_KillFeed : MonoBehaviour
{
    /// <summary>
    /// MaxRows also sizes the feed's root: 5 rows of 32 units make it 160 tall.
    /// </summary>
    private const int MaxRows = 5;
    private const float RowSeconds = 5f;
    private const float RowHeight = 32f;

    private static readonly Color HunterColor = new Color(1f, 0.42f, 0.32f, 1f);   // Warm red.
    private static readonly Color HiderColor = new Color(0.45f, 0.8f, 1f, 1f);     // Cool blue.

    /// <summary>
    /// This is set in Awake and cleared in OnDestroy; while it is set, Ensure returns it without
    /// searching.
    /// </summary>
    private static UI_KillFeed _instance;

    // Newest first; the index sets the row's height on screen.
    private readonly List<GameObject> _rows = new List<GameObject>();
    private Transform _root;

    public static void Push(string killer, WatchoutRole killerRole, string victim, WatchoutRole victimRole,
        Sprite icon)
    {
        Ensure().AddRow(killer, killerRole, victim, victimRole, icon);
    }

    /// <summary>Same lookup as the death screen: "GameUI", else the first canvas, else its own.</summary>
    private static UI_KillFeed Ensure()
    {
        if (_instance != null) return _instance;

        GameObject host = FindHost();
        UI_KillFeed feed = host.GetComponent<UI_KillFeed>();
        // A host that already carries the component is reused, so a second feed is not added while
        // _instance is still unset.
        return feed != null ? feed : host.AddComponent<UI_KillFeed>();
    }

    private static GameObject FindHost()
    {
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Canvas canvas in canvases)
        {
            // A canvas named "GameUI" wins over any other canvas.
            if (canvas != null && canvas.gameObject.name == "GameUI") return canvas.gameObject;
        }
        if (canvases.Length > 0 && canvases[0] != null) return canvases[0].gameObject;

        GameObject created = new GameObject("KillFeedCanvas");
        created.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return created;
    }

    private void Awake()
    {
        // A second copy destroys only its own component and leaves its GameObject alone.
        if (_instance != null && _instance != this) { Destroy(this); return; }
        _instance = this;
        // A row added before activation already built the feed.
        if (_root == null) Build();
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    private void Build()
    {
        // Top-right, below the respawn indicator.
        _root = Place(new GameObject("KillFeed", typeof(RectTransform)), transform,
            new Vector2(-18, -102), new Vector2(420, RowHeight * MaxRows));
    }

    private void AddRow(string killer, WatchoutRole killerRole, string victim, WatchoutRole victimRole,
        Sprite icon)
    {
        if (_root == null) Build();

        GameObject row = new GameObject("KillRow", typeof(RectTransform));
        // Every row starts at the root's top-right, and Layout later moves it down by its index.
        Place(row, _root, Vector2.zero, new Vector2(420, RowHeight));
        // With top-right pivots, the killer's box spans 232 to 420 units left of the row's right
        // edge, the icon 192 to 228, and the victim 0 to 188.
        AddText(row, "Killer", killer, killerRole, TMPro.TextAlignmentOptions.MidlineRight, -232f);
        if (icon != null)
        {
            GameObject iconHost = new GameObject("Icon", typeof(RectTransform));
            Place(iconHost, row.transform, new Vector2(-192, -2), new Vector2(36, 28));
            Image image = iconHost.AddComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
        }
        AddText(row, "Victim", victim, victimRole, TMPro.TextAlignmentOptions.MidlineLeft, 0f);

        // Inserting at 0 keeps the newest row first; a sixth row drops the oldest, which sits at
        // index 5.
        _rows.Insert(0, row);
        if (_rows.Count > MaxRows)
        {
            // Once the dropped row leaves the list, its pending Expire finds nothing to remove and
            // stops.
            Destroy(_rows[MaxRows]);
            _rows.RemoveAt(MaxRows);
        }
        Layout();
        StartCoroutine(Expire(row));
    }

    private IEnumerator Expire(GameObject row)
    {
        yield return new WaitForSeconds(RowSeconds);
        // A row already pushed out by newer ones is gone.
        if (!_rows.Remove(row)) yield break;
        Destroy(row);
        // Restacking closes the gap left by the expired row.
        Layout();
    }

    private void Layout()
    {
        for (int i = 0; i < _rows.Count; i++)
            ((RectTransform)_rows[i].transform).anchoredPosition = new Vector2(0, -i * RowHeight);
    }

    // Pins a rect by its top-right corner to its parent's top-right corner.
    private static Transform Place(GameObject go, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.one;
        rect.anchorMax = Vector2.one;
        rect.pivot = Vector2.one;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    // Each name takes 188 units: the killer's ends left of the icon, the victim's at the right edge.
    private static void AddText(GameObject row, string name, string value, WatchoutRole role,
        TMPro.TextAlignmentOptions alignment, float x)
    {
        GameObject host = new GameObject(name, typeof(RectTransform));
        Place(host, row.transform, new Vector2(x, 0), new Vector2(188, RowHeight));
        TMPro.TextMeshProUGUI text = host.AddComponent<TMPro.TextMeshProUGUI>();
        text.text = value;
        text.fontSize = 22;
        text.fontStyle = TMPro.FontStyles.Bold;
        text.alignment = alignment;
        // Any role other than Hunter gets the hider colour.
        text.color = role == WatchoutRole.Hunter ? HunterColor : HiderColor;
        text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        // A long name stays on one line and is cut with an ellipsis.
        text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
    }
}
