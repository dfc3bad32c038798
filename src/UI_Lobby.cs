/*
 * The lobby screen's buttons start WatchoutSession tasks through Run, which shows a
 * SessionException's message in the status text. Refresh rebuilds the roster and the button states
 * each time WatchoutSession raises Changed. The player name is loaded from PlayerPrefs in Start
 * and written back on every create or join.
 */
using System.Threading.Tasks;
using TMPro;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The lobby menu: joins its fields and buttons to WatchoutSession and the roster.</summary>
public class UI_Lobby : MonoBehaviour
{
    // Also read by WatchoutSession.DisplayNameFor for solo play.
    private const string NameKey = "watchguard.playername";

    [SerializeField] private TMP_InputField nameInput;
    [SerializeField] private TMP_InputField codeInput;
    [SerializeField] private TMP_Text joinCodeText;
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private UI_PlayerListContainer playerList;
    [SerializeField] private Button createButton;
    [SerializeField] private Button joinButton;
    [SerializeField] private Button roleButton;
    [SerializeField] private Button readyButton;
    [SerializeField] private Button startButton;
    [SerializeField] private Button leaveButton;

    // Start, not Awake, so fields assigned after the component is added are hooked too.
    private void Start()
    {
        // SaveName runs at click time, so the name typed at that moment is both stored and sent.
        createButton.onClick.AddListener(() => Run(WatchoutSession.CreateAsync(SaveName())));
        joinButton.onClick.AddListener(() => Run(WatchoutSession.JoinAsync(codeInput.text, SaveName())));
        roleButton.onClick.AddListener(OnRole);
        readyButton.onClick.AddListener(OnReady);
        startButton.onClick.AddListener(() => Run(WatchoutSession.StartGameAsync()));
        leaveButton.onClick.AddListener(() => Run(WatchoutSession.LeaveAsync()));
        nameInput.text = PlayerPrefs.GetString(NameKey, string.Empty);
        // Subscribing here and unsubscribing in OnDestroy keeps a destroyed lobby off the static
        // event.
        WatchoutSession.Changed += Refresh;
        Refresh();
    }

    private void OnDestroy()
    {
        WatchoutSession.Changed -= Refresh;
    }

    private string SaveName()
    {
        PlayerPrefs.SetString(NameKey, nameInput.text);
        return nameInput.text;
    }

    private void OnRole()
    {
        // This flips between the two roles, and any role other than Hunter becomes Hunter; the
        // status text shows the new role before the call completes.
        WatchoutRole role = WatchoutSession.PreferredRole == WatchoutRole.Hunter
            ? WatchoutRole.Hider
            : WatchoutRole.Hunter;
        statusText.text = "Role: " + WatchoutSession.RoleLabel(role);
        Run(WatchoutSession.SetLocalRoleAsync(role));
    }

    private void OnReady()
    {
        IReadOnlyPlayer me = WatchoutSession.Current?.CurrentPlayer;
        // With no room there is no current player, so the click does nothing; otherwise it toggles
        // readiness.
        if (me != null) Run(WatchoutSession.SetLocalReadyAsync(!WatchoutSession.IsReady(me)));
    }

    // A failed room call shows the service's message; an empty join code fails before sign-in.
    private async void Run(Task task)
    {
        try
        {
            await task;
        }
        catch (SessionException exception)
        {
            // Only SessionException is caught here, and the message is shown only if a status text
            // is assigned.
            if (statusText != null) statusText.text = exception.Message;
        }
    }

    private void Refresh()
    {
        ISession session = WatchoutSession.Current;
        joinCodeText.text = session?.Code ?? string.Empty;
        playerList.Clear();
        // The loop ends at once when there is no session or player list; the host's entry is
        // flagged by comparing player ids.
        for (int i = 0; session?.Players != null && i < session.Players.Count; i++)
            playerList.CreatePlayerEntry(session.Players[i], session.Players[i].Id == session.Host);

        bool inRoom = session != null;
        bool host = inRoom && session.IsHost;
        createButton.interactable = !inRoom;
        joinButton.interactable = !inRoom;
        // The host has no ready toggle, and Start needs the host plus every player ready.
        readyButton.interactable = inRoom && !host;
        startButton.interactable = host && WatchoutSession.AreAllReady();
        leaveButton.interactable = inRoom;
    }
}
