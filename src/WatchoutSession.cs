using System;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The Session (Lobby v2) link: anonymous sign-in, one shared private room, and
/// relay networking brought up as a side effect.</summary>
public static class WatchoutSession
{
    /// <summary>Room capacity.</summary>
    public const int MaxPlayers = 8;

    /// <summary>Session type shared by every room of this game.</summary>
    private const string SessionType = "watchguard";

    /// <summary>Every client moves into the game scene once the host flips the phase room
    /// property.</summary>
    public const string GameSceneName = "Game";

    /// <summary>Clients return to the main menu when they leave the match.</summary>
    public const string MainMenuSceneName = "MainMenu";

    // Per-player property: every member sees every player's role.
    private const string RoleKey = "role";

    // Per-player ready flag, and the room-level phase that moves every client into the game —
    // a late joiner must never sit in a dead lobby.
    private const string ReadyKey = "ready";
    /// <summary>
    /// Room property; once it holds PhaseGame, every bound client loads the game scene.
    /// </summary>
    private const string PhaseKey = "phase";
    private const string PhaseGame = "game";

    /// <summary>
    /// PlayerPrefs key that keeps the chosen role across runs.
    /// </summary>
    private const string RolePrefKey = "watchguard.role";

    /// <summary>
    /// Cap on the sanitized name's length, in characters.
    /// </summary>
    private const int MaxNameLength = 50;

    /// <summary>The active session — its player list drives roster displays. Null when not in one.</summary>
    public static ISession Current { get; private set; }

    /// <summary>Raised on connection changes and roster updates (joins, leaves, room properties).</summary>
    public static event Action Changed;

    /// <summary>Signs in (if needed), brings up Relay networking and creates a private room.</summary>
    public static async Task<ISession> CreateAsync(string playerName)
    {
        // Services must be initialized and signed in before any session call.
        await SignInAsync(playerName);
        WatchoutNetwork.Ensure();

        SessionOptions options = new SessionOptions
        {
            Type = SessionType,
            Name = "Watchguard",
            MaxPlayers = MaxPlayers,
            IsPrivate = true,
        }.WithRelayNetwork().WithPlayerName(VisibilityPropertyOptions.Member);

        // Role and a cleared ready go out with the create, so members see them on arrival.
        ApplyChosenRole(options);

        ISession session = await MultiplayerService.Instance.CreateSessionAsync(options);

        Bind(session);
        return Current;
    }

    /// <summary>Signs in (if needed), brings up Relay networking and joins a room by its code.</summary>
    public static async Task<ISession> JoinAsync(string code, string playerName)
    {
        // An empty code fails here, before any sign-in or network work.
        if (string.IsNullOrWhiteSpace(code))
            throw new SessionException("Enter a join code first.", SessionError.RoomNotFound);

        await SignInAsync(playerName);
        WatchoutNetwork.Ensure();

        JoinSessionOptions options = new JoinSessionOptions
        {
            Type = SessionType
        }.WithPlayerName(VisibilityPropertyOptions.Member);

        ApplyChosenRole(options);

        // Example: " abc12 " is sent as "ABC12".
        ISession session = await MultiplayerService.Instance
            .JoinSessionByCodeAsync(code.Trim().ToUpperInvariant(), options);

        Bind(session);
        return Current;
    }

    /// <summary>Leaves the current room, if any. Idempotent.</summary>
    public static async Task LeaveAsync()
    {
        ISession session = Current;
        if (session == null) return;

        // Current is cleared before the await. A second call returns early, and events fired
        // during the leave no longer reach the UI.
        Unbind(session);
        Current = null;

        try
        {
            await session.LeaveAsync();
        }
        catch (SessionException exception)
        {
            // Best effort: the connection is gone either way.
            Debug.LogWarning("Leaving the lobby failed: " + exception.Message);
        }

        // Raised whether or not the leave call succeeded.
        Changed?.Invoke();
    }

    /// <summary>Leaves the current room and returns to the main menu scene.</summary>
    public static async Task ReturnToMainMenuAsync()
    {
        // Any failure is only logged, so the scene switch below still happens.
        try
        {
            await LeaveAsync();
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Leaving the match failed: " + exception.Message);
        }

        if (SceneManager.GetActiveScene().name != MainMenuSceneName)
            SceneManager.LoadScene(MainMenuSceneName);
    }

    /// <summary>A player's display name, if the room knows one.</summary>
    public static string DisplayNameOf(IReadOnlyPlayer player)
    {
        // A null player or a missing name both give "Player".
        string name = StripDiscriminator(player?.GetPlayerName());
        return string.IsNullOrEmpty(name) ? "Player" : name;
    }

    /// <summary>The display name of a room member by id; "local" falls back to the saved name.</summary>
    public static string DisplayNameFor(string playerId)
    {
        if (string.IsNullOrEmpty(playerId)) return "Player";

        ISession session = Current;
        if (session?.Players != null)
        {
            for (int i = 0; i < session.Players.Count; i++)
            {
                IReadOnlyPlayer player = session.Players[i];
                if (player != null && player.Id == playerId) return DisplayNameOf(player);
            }
        }

        // Reached only when no member has this id.
        if (playerId == "local")
        {
            string saved = PlayerPrefs.GetString("watchguard.playername", string.Empty).Trim();
            if (!string.IsNullOrEmpty(saved)) return saved;
        }

        return "Player";
    }

    /// <summary>The role this client asked for, kept across runs.</summary>
    public static WatchoutRole PreferredRole
    {
        // With nothing saved, ParseRole(null) yields Hider.
        get => ParseRole(PlayerPrefs.GetString(RolePrefKey, null));
        private set => PlayerPrefs.SetString(RolePrefKey, ToWire(value));
    }

    /// <summary>A player's chosen role; anyone who has not published one plays a Hider.</summary>
    public static WatchoutRole RoleOf(IReadOnlyPlayer player)
    {
        if (player != null && player.Properties != null
            && player.Properties.TryGetValue(RoleKey, out PlayerProperty property) && property != null)
        {
            return ParseRole(property.Value);
        }

        // Before the room property lands, this device's own pick is still the truth to show.
        if (player != null && Current?.CurrentPlayer?.Id == player.Id) return PreferredRole;
        return WatchoutRole.Hider;
    }

    public static string RoleLabel(WatchoutRole role)
    {
        return role == WatchoutRole.Hunter ? "Hunter" : "Hider";
    }

    /// <summary>Publishes this device's role and drops a residual ready so the host cannot
    /// launch with an unseen role change the instant anyone presses.</summary>
    public static async Task SetLocalRoleAsync(WatchoutRole role)
    {
        // Saved locally first, so the pick survives even with no session.
        PreferredRole = role;

        ISession session = Current;
        if (session?.CurrentPlayer == null) { Changed?.Invoke(); return; }

        // No re-publish when nothing changed: a no-op write would still bounce ready to 0 and
        // fire everyone's roster.
        if (session.CurrentPlayer.Properties != null
            && session.CurrentPlayer.Properties.TryGetValue(RoleKey, out PlayerProperty existing)
            && existing != null && ParseRole(existing.Value) == role) return;

        session.CurrentPlayer.SetProperty(RoleKey,
            new PlayerProperty(ToWire(role), VisibilityPropertyOptions.Member));

        // Ready is dropped only when it was set; otherwise only the role is written.
        if (IsReady(session.CurrentPlayer))
            session.CurrentPlayer.SetProperty(ReadyKey,
                new PlayerProperty("0", VisibilityPropertyOptions.Member));

        // Raised before the save, so local UI reflects the change while the write is in flight.
        Changed?.Invoke();
        await session.SaveCurrentPlayerDataAsync();
    }

    public static bool IsReady(IReadOnlyPlayer player)
    {
        return ReadPlayerValue(player, ReadyKey) == "1";
    }

    /// <summary>True once every player except the host has pressed ready.</summary>
    public static bool AreAllReady()
    {
        ISession session = Current;
        // An empty room is never ready. A room holding only the host counts as all ready.
        if (session?.Players == null || session.Players.Count == 0) return false;

        for (int i = 0; i < session.Players.Count; i++)
        {
            IReadOnlyPlayer player = session.Players[i];
            if (player.Id == session.Host) continue;
            if (!IsReady(player)) return false;
        }

        return true;
    }

    public static bool HasStarted => ReadSessionValue(PhaseKey) == PhaseGame;

    /// <summary>The host never readies up; everyone else toggles.</summary>
    public static async Task SetLocalReadyAsync(bool ready)
    {
        ISession session = Current;
        // The host has no ready flag. Setting the same value again is a no-op.
        if (session?.CurrentPlayer == null || session.IsHost) return;
        if (IsReady(session.CurrentPlayer) == ready) return;

        session.CurrentPlayer.SetProperty(ReadyKey,
            new PlayerProperty(ready ? "1" : "0", VisibilityPropertyOptions.Member));

        Changed?.Invoke();
        await session.SaveCurrentPlayerDataAsync();
    }

    /// <summary>Host only: everyone is in, so switch every client to the game scene.</summary>
    public static async Task StartGameAsync()
    {
        ISession session = Current;
        // Re-checks host and readiness here, so callers cannot start early.
        if (session == null || !session.IsHost || !AreAllReady()) return;

        IHostSession host = session.AsHost();
        host.SetProperty(PhaseKey,
            new SessionProperty(PhaseGame, VisibilityPropertyOptions.Member));
        // Saving the property is what moves the other clients, through their OnChanged.
        await host.SavePropertiesAsync();

        // The host loads directly. A later OnChanged is harmless, because the scene check stops a
        // reload.
        TryEnterGameScene();
    }

    private static async Task SignInAsync(string playerName)
    {
        // Initializes only once per process.
        if (UnityServices.State != ServicesInitializationState.Initialized)
            await UnityServices.InitializeAsync();

        if (!AuthenticationService.Instance.IsSignedIn)
            await AuthenticationService.Instance.SignInAnonymouslyAsync();

        await ApplyNameAsync(playerName);
    }

    private static async Task ApplyNameAsync(string playerName)
    {
        string desired = Sanitize(playerName);

        if (desired == null)
        {
            // No usable name given: make sure the account has one.
            if (string.IsNullOrEmpty(AuthenticationService.Instance.PlayerName))
                await AuthenticationService.Instance.GetPlayerNameAsync();
            return;
        }

        // Compared without the "#1234" suffix, so an unchanged name skips the update call.
        if (StripDiscriminator(AuthenticationService.Instance.PlayerName) == desired) return;

        await AuthenticationService.Instance.UpdatePlayerNameAsync(desired);
    }

    /// <summary>Keeps letters, digits and - _ . — whitespace becomes "_"; unusable or empty
    /// input returns null (keep the existing name).</summary>
    private static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var builder = new StringBuilder();
        string trimmed = name.Trim();

        // Trimmed first, so only inner whitespace becomes "_". Example: " Ann  Lee! " becomes
        // "Ann__Lee". Output stops at 50 characters.
        for (int i = 0; i < trimmed.Length && builder.Length < MaxNameLength; i++)
        {
            char character = trimmed[i];
            if (char.IsWhiteSpace(character)) builder.Append('_');
            else if (IsAllowed(character)) builder.Append(character);
        }

        // Input made only of disallowed characters, such as "!!!", returns null.
        return builder.Length > 0 ? builder.ToString() : null;
    }

    private static bool IsAllowed(char character)
    {
        // ASCII only: accented and other non-ASCII letters are dropped.
        return (character >= 'a' && character <= 'z')
            || (character >= 'A' && character <= 'Z')
            || (character >= '0' && character <= '9')
            || character == '.' || character == '-' || character == '_';
    }

    // The service appends a "#1234" discriminator to the name; strip it so "Name"
    // and "Name#1234" still match.
    private static string StripDiscriminator(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;

        int separator = name.LastIndexOf('#');
        // Cuts at the last '#', so "a#b#1234" becomes "a#b". A leading '#' is kept, since
        // separator must be above 0.
        return separator > 0 ? name.Substring(0, separator) : name;
    }

    private static void ApplyChosenRole(BaseSessionOptions options)
    {
        // Keeps any properties already on the options.
        options.PlayerProperties ??= new();
        options.PlayerProperties[RoleKey] = new(ToWire(PreferredRole), VisibilityPropertyOptions.Member);
        // Every create or join starts not ready.
        options.PlayerProperties[ReadyKey] = new("0", VisibilityPropertyOptions.Member);
    }

    private static string ReadPlayerValue(IReadOnlyPlayer player, string key)
    {
        if (player?.Properties != null
            && player.Properties.TryGetValue(key, out PlayerProperty property)
            && property != null) return property.Value;
        return null;
    }

    private static string ReadSessionValue(string key)
    {
        ISession session = Current;
        if (session?.Properties != null
            && session.Properties.TryGetValue(key, out SessionProperty property)
            && property != null) return property.Value;
        return null;
    }

    // Idempotent, and safe on every client: joining after the host has already switched
    // lands straight in the game.
    private static void TryEnterGameScene()
    {
        // A no-op until the phase is set, and once the game scene is active.
        if (!HasStarted) return;
        if (SceneManager.GetActiveScene().name == GameSceneName) return;
        SceneManager.LoadScene(GameSceneName);
    }

    private static WatchoutRole ParseRole(string value)
    {
        // Case-insensitive. Anything else, including null, reads as Hider.
        return string.Equals(value, "hunter", StringComparison.OrdinalIgnoreCase)
            ? WatchoutRole.Hunter
            : WatchoutRole.Hider;
    }

    private static string ToWire(WatchoutRole role)
    {
        return role == WatchoutRole.Hunter ? "hunter" : "hider";
    }

    /// <summary>
    /// Every handler added here must be removed in Unbind, or a left session keeps calling into
    /// this class.
    /// </summary>
    private static void Bind(ISession session)
    {
        Current = session;
        session.Changed += OnChanged;
        session.PlayerPropertiesChanged += OnChanged;
        session.SessionPropertiesChanged += OnChanged;
        session.RemovedFromSession += OnEnded;
        session.Deleted += OnEnded;
        OnChanged();
    }

    private static void Unbind(ISession session)
    {
        session.Changed -= OnChanged;
        session.PlayerPropertiesChanged -= OnChanged;
        session.SessionPropertiesChanged -= OnChanged;
        session.RemovedFromSession -= OnEnded;
        session.Deleted -= OnEnded;
    }

    private static void OnChanged()
    {
        Changed?.Invoke();
        TryEnterGameScene();
    }

    // Being removed or the room being deleted counts as leaving on our side too.
    private static void OnEnded()
    {
        // Drops the reference only; the scene is not changed here.
        if (Current != null) Unbind(Current);
        Current = null;
        Changed?.Invoke();
    }
}
