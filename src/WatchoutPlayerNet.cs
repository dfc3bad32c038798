/*
 * Keeps player avatars in step across a Netcode for GameObjects session using named custom
 * messages, and runs the hider-versus-hunter match rules. Local avatars call the public Report
 * methods, which pack a small payload and send it to the server. The server applies it and relays
 * it to all clients. The pose, jump, fire, flashlight and health receivers create the avatar on
 * first sight through EnsureAvatar and apply the change. Avatars, kill keys, granted respawns, the
 * shared life count and the win flags are static state, reset on each scene load and rebuilt by
 * EnterGame. The host, or any run with no listening network, is the match authority that spends
 * lives and declares a winner; clients only request and receive.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

/// Watchout player sync.
/// Spawn pose is derived from stable roster slot, not transport latency.
public static class WatchoutPlayerNet
{
  /// <summary>
  /// Message names are the routing keys on both ends: a sender and its handler must use the same
  /// string, and Bind and OnStopped register and unregister each one by name.
  /// </summary>
  private const string PoseMessage = "watchout.player.pose";
  private const string JumpMessage = "watchout.player.jump";
  private const string FireMessage = "watchout.player.fire";
  private const string FlashlightMessage = "watchout.player.flashlight";
  private const string HealthMessage = "watchout.player.health";
  private const string KillMessage = "watchout.player.kill";
  private const string RespawnCountMessage =
      "watchout.match.respawns";
  private const string RespawnRequestMessage =
      "watchout.match.respawn.request";
  private const string RespawnGrantMessage =
      "watchout.match.respawn.grant";
  private const string RespawnSyncMessage =
      "watchout.match.respawn.sync";
  private const string HunterWinMessage =
      "watchout.match.hunterwin";
  private const string HiderGoalMessage =
      "watchout.match.hidergoal";
  private const string HiderWinMessage =
      "watchout.match.hiderwin";
  /// <summary>
  /// How long the win banners stay up, in seconds; after a hider win the match is also left after
  /// this long.
  /// </summary>
  private const float HunterWinSeconds = 5f;
  private const float HiderWinSeconds = 5f;
  /// <summary>
  /// Starting and maximum size of the shared hider life pool; counts received by clients are
  /// clamped into 0..MaxHiderRespawns.
  /// </summary>
  public const int MaxHiderRespawns = 10;
  public static int HiderRespawnsLeft => _respawnsLeft;
  /// <summary>
  /// Jump event kinds carried in the jump payload; ApplyJump treats any value other than JumpLand
  /// as a takeoff.
  /// </summary>
  private const byte JumpTakeoff = 0;
  private const byte JumpLand = 1;
  /// <summary>
  /// Minimum gap between unforced pose sends, 0.05 s, so at most about 20 poses a second are sent.
  /// </summary>
  private const float SendInterval = 0.05f;
  /// <summary>
  /// Metres between players of the same role along the spawn point's right axis; slot 2 stands 3.2
  /// m to the right of the spawn.
  /// </summary>
  private const float SameRoleSpacing = 1.6f;

  private const string GameSceneName = "Game";
  private const string CatalogResource = "WatchoutPrefabs";
  private const string HiderSpawnName = "HiderSpawnPoint";
  private const string HunterSpawnName = "HunterSpawnPoint";
  /// <summary>
  /// Id used for the local player when the session has no current player id, so single-player
  /// avatars still have a key.
  /// </summary>
  private const string SoloId = "local";

  /// <summary>
  /// One avatar per player id, filled by EnsureAvatar and cleared on each scene load; lookups also
  /// test the value for null because a stored object can have been destroyed.
  /// </summary>
  private static readonly
      Dictionary<string, WatchoutPlayerBase> Avatars =
          new Dictionary<string, WatchoutPlayerBase>();
  /// <summary>
  /// Keys of the form killerId:token already pushed to the kill feed, so a kill shown locally and
  /// then echoed or relayed back appears once.
  /// </summary>
  private static readonly HashSet<string> SeenKills =
      new HashSet<string>();
  /// <summary>
  /// Hider ids the authority has granted a respawn to since their last recorded death; blocks a
  /// second grant and lets RespawnInFlight see respawns not yet completed.
  /// </summary>
  private static readonly HashSet<string> RespawnGranted =
      new HashSet<string>();
  /// <summary>
  /// Lives left in the shared pool; the authority decrements it, clients overwrite it from
  /// versioned snapshots.
  /// </summary>
  private static int _respawnsLeft =
      MaxHiderRespawns;
  /// <summary>
  /// Counter that gives each kill reported from this process a new token, making killerId:token
  /// unique per kill.
  /// </summary>
  private static int _killToken;
  /// <summary>
  /// Highest respawn snapshot version a client has applied; starting at -1 lets the first snapshot,
  /// version 0, through.
  /// </summary>
  private static int _seenRespawnVersion = -1;
  /// <summary>
  /// Incremented by the authority each time it spends a life, so clients can order the snapshots
  /// they receive.
  /// </summary>
  private static int _respawnVersion;
  private static bool _hunterWon;
  private static bool _hiderWon;
  /// <summary>
  /// Set once LeaveMatchAfter starts, so the return to the menu runs once per match.
  /// </summary>
  private static bool _leavingMatch;

  /// <summary>
  /// True while the message handlers are registered with the running NetworkManager; Bind checks it
  /// to avoid registering twice and OnStopped clears it.
  /// </summary>
  private static bool _registered;
  /// <summary>
  /// Unscaled time before which an unforced ReportPose is skipped.
  /// </summary>
  private static float _nextPoseTime;
  /// <summary>
  /// Prefab catalog loaded from Resources on the first PrefabOf call and kept across scenes.
  /// </summary>
  private static WatchoutPrefabs _catalog;

  /// <summary>
  /// Runs once after the first scene loads. It hooks scene loads, removing first so the handler is
  /// never added twice. If play starts inside the Game scene it sets up the game now, because that
  /// load has already happened. Finally it attaches to the NetworkManager if one exists.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  private static void Init()
  {
    if (!Application.isPlaying)
    {
      return;
    }

    SceneManager.sceneLoaded
        -= OnUnitySceneLoaded;
    SceneManager.sceneLoaded
        += OnUnitySceneLoaded;

    if (SceneManager.GetActiveScene().name ==
        GameSceneName)
    {
      EnterGame();
    }

    Attach(NetworkManager.Singleton);
  }

  /// <summary>
  /// Subscribes Bind to both client and server start so handlers are registered whichever role
  /// starts; removing before adding keeps repeated Attach calls from stacking. If the manager is
  /// already listening the start events have passed, so Bind runs at once.
  /// </summary>
  public static void Attach(NetworkManager manager)
  {
    if (manager == null)
    {
      return;
    }

    manager.OnClientStarted -= Bind;
    manager.OnServerStarted -= Bind;
    manager.OnClientStarted += Bind;
    manager.OnServerStarted += Bind;
    if (manager.IsListening)
    {
      Bind();
    }
  }

  /// <summary>
  /// Sends the local avatar's position, yaw and look pitch, throttled to SendInterval unless force
  /// is set. Example: a send at unscaledTime 10.00 sets _nextPoseTime to 10.05, so a call at 10.03
  /// returns early and one at 10.06 sends. The throttle time is one static value shared by every
  /// caller.
  /// </summary>
  public static void ReportPose(
      WatchoutPlayerBase player,
      bool force = false)
  {
    if (player == null || !player.IsLocalAvatar)
    {
      return;
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    if (!force &&
        Time.unscaledTime < _nextPoseTime)
    {
      return;
    }

    _nextPoseTime =
        Time.unscaledTime + SendInterval;

    // Yaw is the transform's Y euler angle and pitch comes from LookPitch, the two angles
    // ApplyNetworkPose receives on the far side.
    Vector3 p = player.transform.position;
    SendPose(player.NetworkId,
        RoleOf(player),
        p.x, p.y, p.z,
        player.transform.eulerAngles.y,
        player.LookPitch);
  }

  public static void ReportJump(
      WatchoutPlayerBase player)
  {
    ReportJumpEvent(player, JumpTakeoff);
  }

  public static void ReportLand(
      WatchoutPlayerBase player)
  {
    ReportJumpEvent(player, JumpLand);
  }

  /// <summary>
  /// Forwards a local avatar's shot ray; SendFire normalises the direction, so callers may pass any
  /// length.
  /// </summary>
  public static void ReportFire(
      WatchoutPlayerBase player,
      Vector3 origin,
      Vector3 direction)
  {
    if (player == null ||
        !player.IsLocalAvatar)
    {
      return;
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    SendFire(player.NetworkId,
        RoleOf(player),
        origin, direction);
  }

  /// <summary>
  /// Sends the current on/off state rather than a toggle, so a repeated or forced send changes
  /// nothing on receivers. Avatars without a flashlight send nothing.
  /// </summary>
  public static void ReportFlashlight(
      WatchoutPlayerBase player)
  {
    if (player == null || !player.IsLocalAvatar ||
        !player.HasFlashlight)
    {
      return;
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    SendFlashlight(player.NetworkId,
        RoleOf(player),
        player.FlashlightOn);
  }

  /// <summary>
  /// Unlike the other Report methods this does not require a local avatar, so any avatar with a
  /// network id can push its health, including a remote one whose health changed on this machine.
  /// </summary>
  public static void ReportHealth(
      WatchoutPlayerBase player)
  {
    if (player == null ||
        string.IsNullOrEmpty(player.NetworkId))
    {
      return;
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    SendHealth(player.NetworkId,
        RoleOf(player),
        player.Health);
  }

  /// <summary>
  /// Shows the kill in the local feed first, with a new token, and only then sends it if a network
  /// is up, so single-player still gets a feed entry. The killerId:token key it records makes the
  /// host's echo or relay a no-op in ShowKill. A killer with no network id is credited to the local
  /// player id.
  /// </summary>
  public static void ReportKill(
      WatchoutPlayerBase killer,
      WatchoutPlayerBase victim)
  {
    if (killer == null || victim == null ||
        string.IsNullOrEmpty(victim.NetworkId))
    {
      return;
    }

    string killerId = string.IsNullOrEmpty(killer.NetworkId)
        ? LocalPlayerId() : killer.NetworkId;
    int token = ++_killToken;
    ShowKill(killerId, victim.NetworkId, token);

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    SendKill(killerId, victim.NetworkId, token);
  }

  /// <summary>
  /// Places an existing avatar at its role's spawn slot, the same pose EnsureAvatar uses on
  /// creation, so a respawned player lands where it first appeared.
  /// </summary>
  public static void MoveToSpawn(
      WatchoutPlayerBase player)
  {
    if (player == null)
    {
      return;
    }

    PoseAtSpawn(RoleOf(player),
        player.NetworkId,
        out Vector3 position,
        out Quaternion rotation);
    player.SnapToSpawn(position, rotation);
  }

  /// <summary>
  /// Shared path for takeoff and landing events of the local avatar, sent reliably and in order by
  /// SendJump.
  /// </summary>
  private static void ReportJumpEvent(
      WatchoutPlayerBase player,
      byte kind)
  {
    if (player == null || !player.IsLocalAvatar)
    {
      return;
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    SendJump(player.NetworkId,
        RoleOf(player), kind);
  }

  /// <summary>
  /// Resets all match state on every scene load, whether or not it is the Game scene, so no
  /// avatars, lives, kill keys or win flags carry over; only a Game scene is then rebuilt.
  /// </summary>
  private static void OnUnitySceneLoaded(
      Scene scene,
      LoadSceneMode mode)
  {
    Avatars.Clear();
    SeenKills.Clear();
    RespawnGranted.Clear();
    _respawnsLeft = MaxHiderRespawns;
    // Version 0 on the authority and -1 seen on a client put both counters back in step for a new
    // match.
    _respawnVersion = 0;
    _seenRespawnVersion = -1;
    _hunterWon = false;
    _hiderWon = false;
    _leavingMatch = false;
    if (scene.name != GameSceneName)
    {
      return;
    }

    EnterGame();
  }

  /// <summary>
  /// Order matters: unknown scene avatars are removed before session avatars are spawned, handlers
  /// are bound, the local pose and flashlight are pushed, the life count is shown and, on a client,
  /// the host is asked for the current match state.
  /// </summary>
  private static void EnterGame()
  {
    StripPlaceholders();
    SpawnFromSession();
    Bind();
    ReportLocal(true);
    PublishRespawns();
    RequestRespawnSync();
  }

  /// <summary>
  /// Registers every named handler once per listening session. It returns quietly while the network
  /// is not running; Attach calls it again when the client or server starts. After registering it
  /// forces a pose and flashlight send so peers see the local avatar at once.
  /// </summary>
  private static void Bind()
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    if (_registered)
    {
      return;
    }

    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(PoseMessage, OnPose);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(JumpMessage, OnJump);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(FireMessage, OnFire);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            FlashlightMessage, OnFlashlight);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(HealthMessage, OnHealth);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(KillMessage, OnKill);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            RespawnCountMessage, OnRespawns);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            RespawnRequestMessage, OnRespawnRequest);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            RespawnGrantMessage, OnRespawnGrant);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            RespawnSyncMessage, OnRespawnSync);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            HunterWinMessage, OnHunterWin);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            HiderGoalMessage, OnHiderGoal);
    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(
            HiderWinMessage, OnHiderWin);
    // OnClientConnected is removed before being added, so binding again never doubles the catch-up
    // sent to joining clients.
    nm.OnClientConnectedCallback
        -= OnClientConnected;
    nm.OnClientConnectedCallback
        += OnClientConnected;
    nm.OnClientStopped += OnStopped;
    nm.OnServerStopped += OnStopped;

    _registered = true;
    ReportLocal(true);
  }

  /// <summary>
  /// Undoes Bind when the client or server stops. Clearing _registered is what lets the next Bind
  /// register the handlers again.
  /// </summary>
  private static void OnStopped(bool wasHost)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm?.CustomMessagingManager != null)
    {
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(PoseMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(JumpMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(FireMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(FlashlightMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(HealthMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(KillMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(
              RespawnCountMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(
              RespawnRequestMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(
              RespawnGrantMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(RespawnSyncMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(HunterWinMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(HiderGoalMessage);
      nm.CustomMessagingManager
          .UnregisterNamedMessageHandler(HiderWinMessage);
    }
    if (nm != null)
    {
      nm.OnClientConnectedCallback
          -= OnClientConnected;
      nm.OnClientStopped -= OnStopped;
      nm.OnServerStopped -= OnStopped;
    }
    _registered = false;
  }

  /// <summary>
  /// Destroys every avatar object in the scene, inactive ones included, whose network id is not a
  /// tracked avatar, leaving only avatars made by EnsureAvatar. Cameras under a removed avatar are
  /// detached first, keeping their world position, so they survive the destroy.
  /// </summary>
  private static void StripPlaceholders()
  {
    WatchoutPlayerBase[] players =
        Object.FindObjectsByType<WatchoutPlayerBase>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
    for (int i = 0; i < players.Length; i++)
    {
      WatchoutPlayerBase p = players[i];
      if (p == null)
      {
        continue;
      }

      if (!string.IsNullOrEmpty(p.NetworkId) &&
          Avatars.ContainsKey(p.NetworkId))
      {
        continue;
      }

      Camera[] cams = p.GetComponentsInChildren<Camera>(true);
      for (int c = 0; c < cams.Length; c++)
      {
        if (cams[c] != null)
        {
          cams[c].transform.SetParent(null, true);
        }
      }

      Object.Destroy(p.gameObject);
    }

  }

  /// <summary>
  /// Role for single-player: a WatchoutSoloRole in the scene decides, otherwise the session's
  /// preferred role.
  /// </summary>
  private static WatchoutRole SoloRole()
  {
    WatchoutSoloRole solo =
        Object.FindFirstObjectByType<WatchoutSoloRole>();
    return solo != null
        ? solo.Role
        : WatchoutSession.PreferredRole;
  }

  /// <summary>
  /// With no session or an empty player list it spawns one local avatar under LocalPlayerId, which
  /// is SoloId when there is no session id. Otherwise it spawns one avatar per session player with
  /// a non-empty id, marking only the current player as local.
  /// </summary>
  private static void SpawnFromSession()
  {
    ISession session = WatchoutSession.Current;

    if (session?.Players == null ||
        session.Players.Count == 0)
    {
      EnsureAvatar(LocalPlayerId(), SoloRole(), true);
      return;
    }

    for (int i = 0; i < session.Players.Count; i++)
    {
      IReadOnlyPlayer p = session.Players[i];
      if (p == null || string.IsNullOrEmpty(p.Id))
      {
        continue;
      }

      bool local = session.CurrentPlayer != null &&
          p.Id == session.CurrentPlayer.Id;
      EnsureAvatar(p.Id,
          WatchoutSession.RoleOf(p),
          local);
    }
  }

  /// <summary>
  /// Returns the tracked avatar for an id or creates it, which is how remote players appear when
  /// their first message arrives. Creation loads the role's prefab, places it at the id's spawn
  /// slot, names it, binds id and locality and stores it. Returns null for an empty id, a missing
  /// prefab or a prefab without WatchoutPlayerBase, and callers then skip their update. The role is
  /// used only on creation; an existing avatar is returned as it is.
  /// </summary>
  private static WatchoutPlayerBase EnsureAvatar(
      string playerId,
      WatchoutRole role,
      bool isLocal)
  {
    if (string.IsNullOrEmpty(playerId))
    {
      return null;
    }

    if (Avatars.TryGetValue(playerId,
            out WatchoutPlayerBase existing) &&
        existing != null)
    {
      return existing;
    }

    GameObject prefab = PrefabOf(role);
    if (prefab == null)
    {
      Debug.LogError("Watchout player prefab for " +
          role + " is missing.");
      return null;
    }

    PoseAtSpawn(role, playerId,
        out Vector3 pos,
        out Quaternion rot);

    GameObject go = Object.Instantiate(prefab,
        pos, rot);
    go.name = isLocal
        ? WatchoutSession.RoleLabel(role)
        : WatchoutSession.RoleLabel(role) +
            " (" + playerId + ")";
    // Assigning an undefined tag throws UnityException; the catch leaves the object untagged
    // instead of failing the spawn.
    try
    {
      go.tag = "Player";
    }
    catch (UnityException) { }

    WatchoutPlayerBase identity =
        go.GetComponent<WatchoutPlayerBase>();
    if (identity == null)
    {
      Object.Destroy(go);
      Debug.LogError(prefab.name +
          " has no WatchoutPlayerBase.");
      return null;
    }

    // The CharacterController is disabled while the pose is set, since an enabled controller can
    // override a direct transform move. It is re-enabled only on the local avatar; remote avatars
    // are moved by network poses.
    CharacterController cc =
        go.GetComponent<CharacterController>();
    if (cc != null)
    {
      cc.enabled = false;
    }

    go.transform.SetPositionAndRotation(pos, rot);
    identity.BindAvatar(playerId, isLocal);

    if (cc != null)
    {
      cc.enabled = isLocal;
    }

    Avatars[playerId] = identity;
    return identity;
  }

  /// <summary>
  /// Finds the role's spawn object by name and offsets along its right vector by slot times
  /// SameRoleSpacing, keeping the spawn's rotation. Without the spawn object every player gets the
  /// same point 0.05 m above the origin with identity rotation.
  /// </summary>
  private static void PoseAtSpawn(
      WatchoutRole role,
      string playerId,
      out Vector3 position,
      out Quaternion rotation)
  {
    string spawnName = role == WatchoutRole.Hunter
        ? HunterSpawnName : HiderSpawnName;
    GameObject spawn = GameObject.Find(spawnName);

    if (spawn == null)
    {
      position = Vector3.up * 0.05f;
      rotation = Quaternion.identity;
      return;
    }

    int slot = SlotIndex(role, playerId);
    position = spawn.transform.position +
        spawn.transform.right * (slot *
            SameRoleSpacing);
    rotation = spawn.transform.rotation;
  }

  /// <summary>
  /// The slot is the number of same-role session players whose id sorts before this id by ordinal
  /// comparison, so every peer computes the same slot without exchanging messages. Example: hiders
  /// "b", "a", "c" give "a" slot 0, "b" slot 1 and "c" slot 2. With no session the slot is 0.
  /// </summary>
  private static int SlotIndex(
      WatchoutRole role,
      string playerId)
  {
    ISession session = WatchoutSession.Current;
    if (session?.Players == null)
    {
      return 0;
    }

    int slot = 0;
    for (int i = 0; i < session.Players.Count; i++)
    {
      IReadOnlyPlayer p = session.Players[i];
      if (p == null ||
          WatchoutSession.RoleOf(p) != role)
      {
        continue;
      }

      if (string.CompareOrdinal(
              p.Id, playerId) < 0)
      {
        slot++;
      }
    }
    return slot;
  }

  /// <summary>
  /// Loads the catalog once and returns the hunter prefab for Hunter and the hider prefab for any
  /// other role; a missing catalog yields null, which EnsureAvatar logs.
  /// </summary>
  private static GameObject PrefabOf(WatchoutRole role)
  {
    if (_catalog == null)
    {
      _catalog = Resources.Load<WatchoutPrefabs>(
          CatalogResource);
    }

    return _catalog == null
        ? null
        : role == WatchoutRole.Hunter
            ? _catalog.hunter
            : _catalog.hider;
  }

  /// <summary>
  /// Same id that SpawnFromSession gives the local avatar, so lookups by it find that avatar in
  /// both session and solo play.
  /// </summary>
  private static string LocalPlayerId()
  {
    string id = WatchoutSession.Current
        ?.CurrentPlayer?.Id;
    return string.IsNullOrEmpty(id)
        ? SoloId : id;
  }

  /// <summary>
  /// The avatar's concrete class decides first; for any other avatar the session entry with a
  /// matching id decides, and the preferred role is the last fallback.
  /// </summary>
  private static WatchoutRole RoleOf(
      WatchoutPlayerBase player)
  {
    if (player is WatchoutPlayerHunter)
    {
      return WatchoutRole.Hunter;
    }
    if (player is WatchoutPlayerHider)
    {
      return WatchoutRole.Hider;
    }

    ISession session = WatchoutSession.Current;
    if (session?.Players != null)
    {
      for (int i = 0;
          i < session.Players.Count; i++)
      {
        IReadOnlyPlayer p = session.Players[i];
        if (p != null && p.Id == player.NetworkId)
        {
          return WatchoutSession.RoleOf(p);
        }
      }
    }
    return WatchoutSession.PreferredRole;
  }

  /// <summary>
  /// Looks up the local avatar by id and sends its pose; when forced it also sends the flashlight
  /// state, giving peers a full snapshot. Does nothing until the local avatar exists.
  /// </summary>
  private static void ReportLocal(bool force)
  {
    if (!Avatars.TryGetValue(LocalPlayerId(),
            out WatchoutPlayerBase local) ||
        local == null)
    {
      return;
    }

    ReportPose(local, force);
    if (force)
    {
      ReportFlashlight(local);
    }
  }

  /// <summary>
  /// Payload order is id, role byte (1 for Hunter, 0 otherwise), x, y, z, yaw, pitch, and OnPose
  /// reads in that order. Unreliable sequenced delivery suits poses because a newer one replaces a
  /// lost one. A host broadcasts to all; a client sends to the server, which relays.
  /// </summary>
  private static void SendPose(
      string playerId,
      WatchoutRole role,
      float x, float y, float z,
      float yaw, float pitch)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    // The writer starts at 128 bytes and may grow to 1024, which caps the payload including the id
    // string; each WriteValueSafe checks room before writing.
    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      writer.WriteValueSafe(
          (byte)(role ==
              WatchoutRole.Hunter ? 1 : 0));
      writer.WriteValueSafe(x);
      writer.WriteValueSafe(y);
      writer.WriteValueSafe(z);
      writer.WriteValueSafe(yaw);
      writer.WriteValueSafe(pitch);

      NetworkDelivery delivery =
          NetworkDelivery.UnreliableSequenced;
      if (nm.IsServer)
      {
        nm.CustomMessagingManager
            .SendNamedMessageToAll(
                PoseMessage, writer, delivery);
      }
      else
      {
        nm.CustomMessagingManager
            .SendNamedMessage(PoseMessage,
                NetworkManager.ServerClientId,
                writer, delivery);
      }
    }
  }

  /// <summary>
  /// Payload is id, role byte and kind, sent reliably and in order so a takeoff reaches receivers
  /// before its landing.
  /// </summary>
  private static void SendJump(
      string playerId,
      WatchoutRole role,
      byte kind)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      writer.WriteValueSafe(
          (byte)(role ==
              WatchoutRole.Hunter ? 1 : 0));
      writer.WriteValueSafe(kind);

      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      if (nm.IsServer)
      {
        nm.CustomMessagingManager
            .SendNamedMessageToAll(
                JumpMessage, writer, del);
      }
      else
      {
        nm.CustomMessagingManager
            .SendNamedMessage(JumpMessage,
                NetworkManager.ServerClientId,
                writer, del);
      }
    }
  }

  /// <summary>
  /// The direction is normalised; a vector with squared length below 0.0001 (length under 0.01)
  /// becomes world forward instead, so receivers never get a zero direction. Payload is id, role
  /// byte, origin xyz, then direction xyz.
  /// </summary>
  private static void SendFire(
      string playerId,
      WatchoutRole role,
      Vector3 origin,
      Vector3 direction)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    if (direction.sqrMagnitude < 0.0001f)
    {
      direction = Vector3.forward;
    }
    else
    {
      direction.Normalize();
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(256, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      writer.WriteValueSafe(
          (byte)(role ==
              WatchoutRole.Hunter ? 1 : 0));
      writer.WriteValueSafe(origin.x);
      writer.WriteValueSafe(origin.y);
      writer.WriteValueSafe(origin.z);
      writer.WriteValueSafe(direction.x);
      writer.WriteValueSafe(direction.y);
      writer.WriteValueSafe(direction.z);

      NetworkDelivery delivery =
          NetworkDelivery.UnreliableSequenced;
      if (nm.IsServer)
      {
        nm.CustomMessagingManager
            .SendNamedMessageToAll(
                FireMessage, writer, delivery);
      }
      else
      {
        nm.CustomMessagingManager
            .SendNamedMessage(FireMessage,
                NetworkManager.ServerClientId,
                writer, delivery);
      }
    }
  }

  /// <summary>
  /// The state travels as a byte, 1 for on, using the same host-broadcast and client-to-server
  /// routing as the other Send methods.
  /// </summary>
  private static void SendFlashlight(
      string playerId,
      WatchoutRole role,
      bool on)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      writer.WriteValueSafe(
          (byte)(role ==
              WatchoutRole.Hunter ? 1 : 0));
      writer.WriteValueSafe((byte)(on ? 1 : 0));

      NetworkDelivery delivery =
          NetworkDelivery.ReliableSequenced;
      if (nm.IsServer)
      {
        nm.CustomMessagingManager
            .SendNamedMessageToAll(
                FlashlightMessage, writer, delivery);
      }
      else
      {
        nm.CustomMessagingManager
            .SendNamedMessage(FlashlightMessage,
                NetworkManager.ServerClientId,
                writer, delivery);
      }
    }
  }

  /// <summary>
  /// Same payload as SendFlashlight, addressed to one client; used for catch-up after a join or a
  /// sync request.
  /// </summary>
  private static void SendFlashlightTo(
      ulong clientId,
      string playerId,
      WatchoutRole role,
      bool on)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      writer.WriteValueSafe(
          (byte)(role ==
              WatchoutRole.Hunter ? 1 : 0));
      writer.WriteValueSafe((byte)(on ? 1 : 0));
      nm.CustomMessagingManager.SendNamedMessage(
          FlashlightMessage, clientId, writer,
          NetworkDelivery.ReliableSequenced);
    }
  }

  /// <summary>
  /// Sends the flashlight state of every tracked avatar that has one, the host's own included, to
  /// one client, so a late joiner sees lights that are already on.
  /// </summary>
  private static void SendFlashlights(ulong clientId)
  {
    foreach (KeyValuePair<string, WatchoutPlayerBase> kv
        in Avatars)
    {
      WatchoutPlayerBase avatar = kv.Value;
      if (avatar == null || !avatar.HasFlashlight)
      {
        continue;
      }

      SendFlashlightTo(clientId,
          avatar.NetworkId,
          RoleOf(avatar),
          avatar.FlashlightOn);
    }
  }

  /// <summary>
  /// Health travels as a float after the id and role byte, reliably, so the latest value always
  /// arrives.
  /// </summary>
  private static void SendHealth(
      string playerId,
      WatchoutRole role,
      float health)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      writer.WriteValueSafe(
          (byte)(role ==
              WatchoutRole.Hunter ? 1 : 0));
      writer.WriteValueSafe(health);
      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      if (nm.IsServer)
      {
        nm.CustomMessagingManager
            .SendNamedMessageToAll(
                HealthMessage, writer, del);
      }
      else
      {
        nm.CustomMessagingManager
            .SendNamedMessage(HealthMessage,
                NetworkManager.ServerClientId,
                writer, del);
      }
    }
  }

  // The host's broadcasts come back to it; it has applied them already.
  private static bool IsEcho(ulong sender)
  {
    NetworkManager nm = NetworkManager.Singleton;
    return nm != null && nm.IsServer &&
        sender == nm.LocalClientId;
  }

  /// <summary>
  /// Reads fields in SendPose's order. The pose is applied unless it is the receiver's own avatar
  /// or the host's own echo. On the host, a pose from another client is then relayed to all, so
  /// clients hear each other only through the host; the original sender gets the relay too and
  /// drops it by id.
  /// </summary>
  private static void OnPose(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);
    reader.ReadValueSafe(out byte roleByte);
    reader.ReadValueSafe(out float x);
    reader.ReadValueSafe(out float y);
    reader.ReadValueSafe(out float z);
    reader.ReadValueSafe(out float yaw);
    reader.ReadValueSafe(out float pitch);

    // Any role byte other than 1 is read as Hider.
    WatchoutRole role = roleByte == 1
        ? WatchoutRole.Hunter
        : WatchoutRole.Hider;

    if (playerId != LocalPlayerId() && !IsEcho(sender))
    {
      ApplyPose(playerId, role,
          new Vector3(x, y, z),
          yaw, pitch);
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer &&
        sender != nm.LocalClientId)
    {
      SendPose(playerId, role, x, y, z,
          yaw, pitch);
    }
  }

  /// <summary>
  /// Creates the remote avatar on its first pose, then hands it the position and angles.
  /// </summary>
  private static void ApplyPose(
      string playerId,
      WatchoutRole role,
      Vector3 position,
      float yaw,
      float pitch)
  {
    WatchoutPlayerBase avatar =
        EnsureAvatar(playerId, role, false);
    if (avatar != null)
    {
      avatar.ApplyNetworkPose(position, yaw,
          pitch);
    }
  }

  /// <summary>
  /// Same apply-then-relay steps as OnPose, for jump events.
  /// </summary>
  private static void OnJump(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);
    reader.ReadValueSafe(out byte roleByte);
    reader.ReadValueSafe(out byte kind);

    WatchoutRole role = roleByte == 1
        ? WatchoutRole.Hunter
        : WatchoutRole.Hider;

    if (playerId != LocalPlayerId() && !IsEcho(sender))
    {
      ApplyJump(playerId, role, kind);
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer &&
        sender != nm.LocalClientId)
    {
      SendJump(playerId, role, kind);
    }
  }

  /// <summary>
  /// Any kind other than JumpLand plays the takeoff animation.
  /// </summary>
  private static void ApplyJump(
      string playerId,
      WatchoutRole role,
      byte kind)
  {
    WatchoutPlayerBase avatar =
        EnsureAvatar(playerId, role, false);
    if (avatar == null)
    {
      return;
    }

    if (kind == JumpLand)
    {
      avatar.PlayNetworkLand();
    }
    else
    {
      avatar.PlayNetworkJump();
    }
  }

  /// <summary>
  /// The relay passes the received direction back through SendFire, which normalises it again
  /// before sending.
  /// </summary>
  private static void OnFire(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);
    reader.ReadValueSafe(out byte roleByte);
    reader.ReadValueSafe(out float ox);
    reader.ReadValueSafe(out float oy);
    reader.ReadValueSafe(out float oz);
    reader.ReadValueSafe(out float dx);
    reader.ReadValueSafe(out float dy);
    reader.ReadValueSafe(out float dz);

    Vector3 origin = new Vector3(ox, oy, oz);
    Vector3 direction = new Vector3(dx, dy, dz);
    WatchoutRole role = roleByte == 1
        ? WatchoutRole.Hunter
        : WatchoutRole.Hider;

    if (playerId != LocalPlayerId() && !IsEcho(sender))
    {
      ApplyFire(playerId, role,
          origin, direction);
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer &&
        sender != nm.LocalClientId)
    {
      SendFire(playerId, role,
          origin, direction);
    }
  }

  /// <summary>
  /// Creates the shooter's avatar if needed and plays the shot along the received ray.
  /// </summary>
  private static void ApplyFire(
      string playerId,
      WatchoutRole role,
      Vector3 origin,
      Vector3 direction)
  {
    WatchoutPlayerBase avatar =
        EnsureAvatar(playerId, role, false);
    if (avatar != null)
    {
      avatar.PlayNetworkFire(origin, direction);
    }
  }

  /// <summary>
  /// Same apply-then-relay steps as OnPose, with the on byte read as true only when it is 1.
  /// </summary>
  private static void OnFlashlight(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);
    reader.ReadValueSafe(out byte roleByte);
    reader.ReadValueSafe(out byte onByte);

    WatchoutRole role = roleByte == 1
        ? WatchoutRole.Hunter
        : WatchoutRole.Hider;
    bool on = onByte == 1;

    if (playerId != LocalPlayerId() && !IsEcho(sender))
    {
      ApplyFlashlight(playerId, role, on);
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer &&
        sender != nm.LocalClientId)
    {
      SendFlashlight(playerId, role, on);
    }
  }

  /// <summary>
  /// Creates the avatar if needed, then sets its flashlight to the received state.
  /// </summary>
  private static void ApplyFlashlight(
      string playerId,
      WatchoutRole role,
      bool on)
  {
    WatchoutPlayerBase avatar =
        EnsureAvatar(playerId, role, false);
    if (avatar != null)
    {
      avatar.ApplyNetworkFlashlight(on);
    }
  }

  /// <summary>
  /// Unlike the other handlers, health is applied even when the id is the receiver's own, so a
  /// health value sent by another machine reaches the local avatar. Only the host's own echo is
  /// skipped.
  /// </summary>
  private static void OnHealth(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);
    reader.ReadValueSafe(out byte roleByte);
    reader.ReadValueSafe(out float health);
    WatchoutRole role = roleByte == 1
        ? WatchoutRole.Hunter
        : WatchoutRole.Hider;
    if (!IsEcho(sender))
    {
      ApplyHealth(playerId, role, health);
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer &&
        sender != nm.LocalClientId)
    {
      SendHealth(playerId, role, health);
    }
  }

  /// <summary>
  /// Passes isLocal true when the id is the receiver's own, so an avatar created here for that id
  /// is bound as local.
  /// </summary>
  private static void ApplyHealth(
      string playerId,
      WatchoutRole role,
      float health)
  {
    WatchoutPlayerBase avatar = EnsureAvatar(playerId,
        role, playerId == LocalPlayerId());
    if (avatar != null)
    {
      avatar.ApplyNetworkHealth(health);
    }
  }

  /// <summary>
  /// Payload is killer id, victim id and token, with no role byte; roles are looked up by id when
  /// the entry is shown.
  /// </summary>
  private static void SendKill(
      string killerId,
      string victimId,
      int token)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(256, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(killerId);
      writer.WriteValueSafe(victimId);
      writer.WriteValueSafe(token);
      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      if (nm.IsServer)
      {
        nm.CustomMessagingManager
            .SendNamedMessageToAll(
                KillMessage, writer, del);
      }
      else
      {
        nm.CustomMessagingManager
            .SendNamedMessage(KillMessage,
                NetworkManager.ServerClientId,
                writer, del);
      }
    }
  }

  /// <summary>
  /// Shows the kill on every receiver, the host's echo included, relying on ShowKill's key set to
  /// drop repeats; the host then relays kills from other clients to all.
  /// </summary>
  private static void OnKill(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string killerId);
    reader.ReadValueSafe(out string victimId);
    reader.ReadValueSafe(out int token);
    ShowKill(killerId, victimId, token);

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer &&
        sender != nm.LocalClientId)
    {
      SendKill(killerId, victimId, token);
    }
  }

  /// <summary>
  /// Drops entries with an empty id and any killer:token pair already shown. Example: killer "a"
  /// with token 3 adds "a:3", and the relayed copy finds it and returns. The icon comes from the
  /// killer's active weapon on this machine, so it is null when that avatar or weapon is not
  /// tracked here.
  /// </summary>
  private static void ShowKill(
      string killerId,
      string victimId,
      int token)
  {
    if (string.IsNullOrEmpty(killerId) ||
        string.IsNullOrEmpty(victimId))
    {
      return;
    }

    if (!SeenKills.Add(killerId + ":" + token))
    {
      return;
    }

    Sprite icon = null;
    if (Avatars.TryGetValue(killerId,
            out WatchoutPlayerBase killer) &&
        killer != null &&
        killer.ActiveWeapon != null)
    {
      icon = killer.ActiveWeapon.FeedIcon;
    }

    UI_KillFeed.Push(
        WatchoutSession.DisplayNameFor(killerId),
        RoleOfId(killerId),
        WatchoutSession.DisplayNameFor(victimId),
        RoleOfId(victimId),
        icon);
  }

  /// <summary>
  /// Prefers the tracked avatar's role, then the session entry with that id, and returns Hider for
  /// any other id.
  /// </summary>
  private static WatchoutRole RoleOfId(string playerId)
  {
    if (Avatars.TryGetValue(playerId,
            out WatchoutPlayerBase avatar) &&
        avatar != null)
    {
      return RoleOf(avatar);
    }

    ISession session = WatchoutSession.Current;
    if (session?.Players != null)
    {
      for (int i = 0;
          i < session.Players.Count; i++)
      {
        IReadOnlyPlayer p = session.Players[i];
        if (p != null && p.Id == playerId)
        {
          return WatchoutSession.RoleOf(p);
        }
      }
    }
    return WatchoutRole.Hider;
  }

  // =========================================================
  // Hiders: shared lives and win by reaching the goal
  // =========================================================
  public static void NotifyHiderReachedGoal(
      WatchoutPlayerBase player)
  {
    // Called when the local hider reaches the goal. Nothing happens once a winner exists or the
    // match is being left, or for a dead, remote or non-hider avatar. The authority declares the
    // win directly; a client sends the claim to the host, which checks the hider again.
    if (_hiderWon || _hunterWon || _leavingMatch)
    {
      return;
    }

    if (!(player is WatchoutPlayerHider) ||
        !player.IsLocalAvatar || player.IsDead)
    {
      return;
    }

    if (IsMatchAuthority)
    {
      TryAnnounceHiderWin();
      return;
    }

    SendHiderGoal(player.NetworkId);
  }

  /// <summary>
  /// A null or non-hider player fails the type test and returns. Removing the grant marks that
  /// hider's respawn as used, so a later request can be granted again and RespawnInFlight stops
  /// counting it. Only the authority then checks whether this death ends the match.
  /// </summary>
  public static void NotifyHiderDied(
      WatchoutPlayerBase player)
  {
    if (!(player is WatchoutPlayerHider) ||
        string.IsNullOrEmpty(player.NetworkId))
    {
      return;
    }

    RespawnGranted.Remove(player.NetworkId);
    if (IsMatchAuthority)
    {
      TryAnnounceHunterWin();
    }
  }

  /// <summary>
  /// Local hiders ask for a respawn: the authority resolves it at once, a client sends the request
  /// to the host, which answers with a grant if it spends a life.
  /// </summary>
  public static void RequestHiderRespawn(
      WatchoutPlayerBase player)
  {
    if (player == null || !player.IsLocalAvatar ||
        !(player is WatchoutPlayerHider))
    {
      return;
    }

    if (IsMatchAuthority)
    {
      ResolveRespawn(player.NetworkId);
      return;
    }

    SendRespawnRequest(player.NetworkId);
  }

  // The host (or single-player) owns the life count and
  // decides the match outcome.
  private static bool IsMatchAuthority
  {
    // No manager, or one not listening, counts as authority, so single-player spends lives and
    // declares wins on its own.
    get
    {
      NetworkManager nm = NetworkManager.Singleton;
      return nm == null || !nm.IsListening ||
          nm.IsServer;
    }
  }

  /// <summary>
  /// Authority decision on one hider respawn. It ignores empty or already granted ids, untracked,
  /// living or non-hider avatars, and a decided match. With no lives left it checks for a hunter
  /// win instead. Otherwise it records the grant, spends a life, bumps the version and publishes
  /// the count before the respawn runs. Example: with 3 lives at version 7, a grant leaves 2 lives
  /// at version 8.
  /// </summary>
  private static void ResolveRespawn(string playerId)
  {
    if (string.IsNullOrEmpty(playerId) ||
        RespawnGranted.Contains(playerId))
    {
      return;
    }

    if (!Avatars.TryGetValue(playerId,
            out WatchoutPlayerBase avatar) ||
        !(avatar is WatchoutPlayerHider) ||
        !avatar.IsDead)
    {
      return;
    }

    if (_hiderWon || _hunterWon)
    {
      return;
    }

    if (_respawnsLeft <= 0)
    {
      TryAnnounceHunterWin();
      return;
    }

    RespawnGranted.Add(playerId);
    _respawnsLeft--;
    _respawnVersion++;
    PublishRespawns();

    // The authority respawns its own avatar directly; a remote hider gets a grant broadcast to
    // all, acted on only by the client whose id matches.
    if (avatar.IsLocalAvatar)
    {
      avatar.CompleteRespawn();
    }
    else
    {
      SendRespawnGrant(playerId);
    }
  }

  /// <summary>
  /// Refreshes the lives display on every machine; only a listening host also broadcasts the
  /// versioned count.
  /// </summary>
  private static void PublishRespawns()
  {
    UI_HiderLives.SetCount(_respawnsLeft);
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer ||
        !nm.IsListening ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    // The client id is unused when sending to all.
    SendRespawns(0ul, true);
  }

  /// <summary>
  /// A client asks the host for the current lives, flashlight states and any declared win; the
  /// one-byte body is read and ignored by OnRespawnSync.
  /// </summary>
  private static void RequestRespawnSync()
  {
    if (IsMatchAuthority)
    {
      return;
    }

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(8, Allocator.Temp, 32))
    {
      writer.WriteValueSafe((byte)1);
      nm.CustomMessagingManager.SendNamedMessage(
          RespawnSyncMessage,
          NetworkManager.ServerClientId,
          writer,
          NetworkDelivery.ReliableSequenced);
    }
  }

  /// <summary>
  /// Carries only the hider id; the host checks it against its own avatar state in ResolveRespawn.
  /// </summary>
  private static void SendRespawnRequest(
      string playerId)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      nm.CustomMessagingManager.SendNamedMessage(
          RespawnRequestMessage,
          NetworkManager.ServerClientId,
          writer,
          NetworkDelivery.ReliableSequenced);
    }
  }

  /// <summary>
  /// Host-only; the grant goes to every client and each one matches the id against its own.
  /// </summary>
  private static void SendRespawnGrant(
      string playerId)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer ||
        nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp,
            1024))
    {
      writer.WriteValueSafe(playerId);
      nm.CustomMessagingManager.SendNamedMessageToAll(
          RespawnGrantMessage,
          writer,
          NetworkDelivery.ReliableSequenced);
    }
  }

  /// <summary>
  /// Snapshot is version then count, read in that order by OnRespawns.
  /// </summary>
  private static void SendRespawns(
      ulong clientId,
      bool toAll)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(32, Allocator.Temp, 64))
    {
      writer.WriteValueSafe(_respawnVersion);
      writer.WriteValueSafe(_respawnsLeft);
      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      if (toAll)
      {
        nm.CustomMessagingManager.SendNamedMessageToAll(
            RespawnCountMessage, writer, del);
      }
      else
      {
        nm.CustomMessagingManager.SendNamedMessage(
            RespawnCountMessage, clientId, writer, del);
      }
    }
  }

  /// <summary>
  /// The body is one byte that OnHunterWin reads and ignores; the message name alone carries the
  /// meaning.
  /// </summary>
  private static void SendHunterWin(ulong clientId,
      bool toAll)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(8, Allocator.Temp, 32))
    {
      writer.WriteValueSafe((byte)1);
      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      if (toAll)
      {
        nm.CustomMessagingManager.SendNamedMessageToAll(
            HunterWinMessage, writer, del);
      }
      else
      {
        nm.CustomMessagingManager.SendNamedMessage(
            HunterWinMessage, clientId, writer, del);
      }
    }
  }

  /// <summary>
  /// Host catch-up for a newly connected client: it skips its own connection, then sends the life
  /// snapshot, flashlight states and any win already declared.
  /// </summary>
  private static void OnClientConnected(
      ulong clientId)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer ||
        clientId == nm.LocalClientId)
    {
      return;
    }

    // Match state is only shared while the Game scene
    // is running.
    if (SceneManager.GetActiveScene().name !=
        GameSceneName)
    {
      return;
    }

    SendRespawns(clientId, false);
    SendFlashlights(clientId);
    if (_hunterWon)
    {
      SendHunterWin(clientId, false);
    }
    if (_hiderWon)
    {
      SendHiderWin(clientId, false);
    }
  }

  /// <summary>
  /// Clients apply a snapshot whose version is not older than the last one applied; an equal
  /// version is accepted, so a repeat of the latest changes nothing. Example: after version 5, a
  /// late version 4 is dropped and version 6 is applied.
  /// </summary>
  private static void OnRespawns(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out int version);
    reader.ReadValueSafe(out int left);

    // The authority counts itself and never applies the
    // echo. Stragglers receive the broadcast via the
    // late-join path instead.
    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer)
    {
      return;
    }

    // Drop stale snapshots. Without this a late packet
    // could raise the count back up.
    if (version < _seenRespawnVersion)
    {
      return;
    }

    _seenRespawnVersion = version;
    _respawnsLeft = Mathf.Clamp(left,
        0, MaxHiderRespawns);
    UI_HiderLives.SetCount(_respawnsLeft);
  }

  /// <summary>
  /// Only the host acts, and it ignores requests sent by itself, since it resolves its own respawns
  /// directly.
  /// </summary>
  private static void OnRespawnRequest(
      ulong sender, FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer ||
        sender == nm.LocalClientId)
    {
      return;
    }

    ResolveRespawn(playerId);
  }

  /// <summary>
  /// The grant is broadcast to all; the host ignores it because it granted already, and a client
  /// completes the respawn only when the id is its own.
  /// </summary>
  private static void OnRespawnGrant(
      ulong sender, FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);

    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer)
    {
      return;
    }

    if (playerId != LocalPlayerId())
    {
      return;
    }

    if (Avatars.TryGetValue(playerId,
            out WatchoutPlayerBase avatar) &&
        avatar != null)
    {
      avatar.CompleteRespawn();
    }
  }

  /// <summary>
  /// Host reply to a client's sync request, sending the same catch-up as OnClientConnected but
  /// without its scene check.
  /// </summary>
  private static void OnRespawnSync(
      ulong sender, FastBufferReader reader)
  {
    reader.ReadValueSafe(out byte _marker);

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer)
    {
      return;
    }

    SendRespawns(sender, false);
    SendFlashlights(sender);
    if (_hunterWon)
    {
      SendHunterWin(sender, false);
    }
    if (_hiderWon)
    {
      SendHiderWin(sender, false);
    }
  }

  /// <summary>
  /// The authority shows its banner when it declares the win, so it ignores this message; clients
  /// show the banner for HunterWinSeconds.
  /// </summary>
  private static void OnHunterWin(
      ulong sender, FastBufferReader reader)
  {
    reader.ReadValueSafe(out byte _marker);
    if (IsMatchAuthority)
    {
      return;
    }

    UI_HunterWin.Show(HunterWinSeconds);
  }

  /// <summary>
  /// Hunters win only when no winner exists yet, the life pool is empty, no granted respawn is
  /// still pending and every tracked hider is dead. Example: with 0 lives and one granted hider
  /// still dead, the check waits until that hider is alive again or its death is recorded.
  /// _hunterWon is set before showing and broadcasting, so later calls return early.
  /// </summary>
  private static void TryAnnounceHunterWin()
  {
    if (_hunterWon || _hiderWon || _respawnsLeft > 0 ||
        RespawnInFlight() || !AllHidersDead())
    {
      return;
    }

    _hunterWon = true;
    UI_HunterWin.Show(HunterWinSeconds);
    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer && nm.IsListening &&
        nm.CustomMessagingManager != null)
    {
      SendHunterWin(0ul, true);
    }
  }

  /// <summary>
  /// A granted hider that is still dead has a respawn in progress that has not completed.
  /// </summary>
  private static bool RespawnInFlight()
  {
    foreach (string id in RespawnGranted)
    {
      if (Avatars.TryGetValue(id, out
              WatchoutPlayerBase avatar) &&
          avatar != null && avatar.IsDead)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Returns false when no hider avatar is tracked, so a match with no hiders never gives a hunter
  /// win.
  /// </summary>
  private static bool AllHidersDead()
  {
    int seen = 0;
    foreach (KeyValuePair<string,
                 WatchoutPlayerBase> kv in Avatars)
    {
      WatchoutPlayerBase avatar = kv.Value;
      if (avatar == null ||
          !(avatar is WatchoutPlayerHider))
      {
        continue;
      }
      seen++;
      if (!avatar.IsDead)
      {
        return false;
      }
    }
    return seen > 0;
  }

  /// <summary>
  /// Client to host only; the host checks the hider again in OnHiderGoal before declaring.
  /// </summary>
  private static void SendHiderGoal(string playerId)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null ||
        string.IsNullOrEmpty(playerId))
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(128, Allocator.Temp, 1024))
    {
      writer.WriteValueSafe(playerId);
      nm.CustomMessagingManager.SendNamedMessage(
          HiderGoalMessage,
          NetworkManager.ServerClientId,
          writer,
          NetworkDelivery.ReliableSequenced);
    }
  }

  /// <summary>
  /// The body is one byte that OnHiderWin reads and ignores, as with the hunter win message.
  /// </summary>
  private static void SendHiderWin(ulong clientId,
      bool toAll)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || nm.CustomMessagingManager == null)
    {
      return;
    }

    using (FastBufferWriter writer =
        new FastBufferWriter(8, Allocator.Temp, 32))
    {
      writer.WriteValueSafe((byte)1);
      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      if (toAll)
      {
        nm.CustomMessagingManager.SendNamedMessageToAll(
            HiderWinMessage, writer, del);
      }
      else
      {
        nm.CustomMessagingManager.SendNamedMessage(
            HiderWinMessage, clientId, writer, del);
      }
    }
  }

  /// <summary>
  /// The host ignores its own sends, unknown ids, non-hiders and dead hiders, so a goal claim
  /// counts only for a living hider the host tracks.
  /// </summary>
  private static void OnHiderGoal(
      ulong sender, FastBufferReader reader)
  {
    reader.ReadValueSafe(out string playerId);

    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer ||
        sender == nm.LocalClientId)
    {
      return;
    }

    if (!Avatars.TryGetValue(playerId,
            out WatchoutPlayerBase avatar) ||
        !(avatar is WatchoutPlayerHider) || avatar.IsDead)
    {
      return;
    }

    TryAnnounceHiderWin();
  }

  /// <summary>
  /// Clients present the win, which also starts their own timed return to the menu; the authority
  /// did both already when it declared.
  /// </summary>
  private static void OnHiderWin(
      ulong sender, FastBufferReader reader)
  {
    reader.ReadValueSafe(out byte _marker);
    if (IsMatchAuthority)
    {
      return;
    }

    PresentHiderWin();
  }

  /// <summary>
  /// Presents the win first, which sets _hiderWon, then broadcasts on a listening host;
  /// single-player only presents.
  /// </summary>
  private static void TryAnnounceHiderWin()
  {
    if (_hiderWon || _hunterWon)
    {
      return;
    }

    PresentHiderWin();
    NetworkManager nm = NetworkManager.Singleton;
    if (nm != null && nm.IsServer && nm.IsListening &&
        nm.CustomMessagingManager != null)
    {
      SendHiderWin(0ul, true);
    }
  }

  /// <summary>
  /// The _hiderWon check stops a second win message from showing the banner again or starting
  /// another leave.
  /// </summary>
  private static void PresentHiderWin()
  {
    if (_hiderWon)
    {
      return;
    }

    _hiderWon = true;
    UI_HiderWin.Show(HiderWinSeconds);
    LeaveMatchAfter(HiderWinSeconds);
  }

  /// <summary>
  /// Waits the given seconds without blocking frames, then returns to the main menu unless play
  /// mode ended meanwhile. The _leavingMatch flag stops a second leave and makes
  /// NotifyHiderReachedGoal ignore further goals until a scene load resets it.
  /// </summary>
  private static async void LeaveMatchAfter(float seconds)
  {
    if (_leavingMatch)
    {
      return;
    }

    _leavingMatch = true;
    await Task.Delay(System.TimeSpan.FromSeconds(
        seconds));
    if (!Application.isPlaying)
    {
      return;
    }

    await WatchoutSession.ReturnToMainMenuAsync();
  }
}
