/*
 * Tracks which player holds each floodlight and relays aim changes as Netcode named messages.
 * Local calls go through Post, which applies a change at once and, when online, sends it: a client
 * sends to the server, and the server sends to everyone. The server applies each client message
 * and rebroadcasts it, so every machine sees changes in the same order. Attach must be given the
 * NetworkManager, so that Bind registers the handler when networking starts and Unbind drops it,
 * along with all holds, when networking stops.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// Watchout floodlight sync: who holds each light, and its aim.
/// A light's key is its hierarchy path, alike on every machine.
/// Claims are last-writer-wins in the host's relay order.
public static class WatchoutFloodlightNet
{
  private const string Message = "watchout.floodlight";
  /// <summary>
  /// These are the message kinds, each written as a single byte.
  /// </summary>
  private const byte Free = 0;
  private const byte Hold = 1;
  private const byte Aim = 2;
  /// <summary>
  /// Non-final aim reports go out at most once per 50 ms of unscaled time, and the timer is shared
  /// by all lights.
  /// </summary>
  private const float AimInterval = 0.05f;
  /// <summary>
  /// This is the holder id used when the session has no player id, as in offline play.
  /// </summary>
  private const string SoloId = "local";

  // Key -> holder player id, on every machine.
  private static readonly Dictionary<string, string> Holders =
      new Dictionary<string, string>();
  private static bool _registered;
  private static float _nextAimTime;

  public static void Attach(NetworkManager manager)
  {
    if (manager == null)
    {
      return;
    }

    // Removing before adding stops repeated Attach calls from subscribing twice.
    manager.OnServerStarted -= Bind;
    manager.OnClientStarted -= Bind;
    manager.OnServerStopped -= Unbind;
    manager.OnClientStopped -= Unbind;
    manager.OnServerStarted += Bind;
    manager.OnClientStarted += Bind;
    manager.OnServerStopped += Unbind;
    manager.OnClientStopped += Unbind;
    // If networking is already running its start events have already fired, so binding happens
    // now.
    if (manager.IsListening)
    {
      Bind();
    }
  }

  /// True while a player on another machine holds the light.
  public static bool IsBusy(WatchoutFloodlight light)
  {
    // A light that is free or held by the local player is not busy.
    return light != null &&
        Holders.TryGetValue(KeyOf(light), out string holder) &&
        holder != LocalId();
  }

  public static void Claim(WatchoutFloodlight light)
  {
    Post(light, Hold, 0f, 0f);
  }

  public static void Release(WatchoutFloodlight light)
  {
    Post(light, Free, 0f, 0f);
  }

  public static void ReportAim(WatchoutFloodlight light,
      float yaw, float pitch, bool final)
  {
    // A final report is always sent, and it also restarts the interval.
    if (!final && Time.unscaledTime < _nextAimTime)
    {
      return;
    }

    _nextAimTime = Time.unscaledTime + AimInterval;
    Post(light, Aim, yaw, pitch);
  }

  // Applies here at once, then tells the others.
  private static void Post(WatchoutFloodlight light,
      byte kind, float yaw, float pitch)
  {
    if (light == null)
    {
      return;
    }

    string key = KeyOf(light);
    string id = LocalId();
    // Applying locally first means Hold and Free take effect here even when offline.
    Apply(key, id, kind, yaw, pitch);
    if (Online())
    {
      Send(key, id, kind, yaw, pitch, 0ul, true);
    }
  }

  private static void Bind()
  {
    NetworkManager nm = NetworkManager.Singleton;
    // _registered stops a second registration when a host raises both the server and the client
    // start events.
    if (_registered || !Online())
    {
      return;
    }

    nm.CustomMessagingManager
        .RegisterNamedMessageHandler(Message, OnMessage);
    nm.OnClientConnectedCallback -= OnClientConnected;
    nm.OnClientConnectedCallback += OnClientConnected;
    _registered = true;
  }

  private static void Unbind(bool wasHost)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (_registered && nm != null)
    {
      nm.CustomMessagingManager?
          .UnregisterNamedMessageHandler(Message);
      nm.OnClientConnectedCallback -= OnClientConnected;
    }

    // Holds never outlive the match's network.
    Holders.Clear();
    _registered = false;
  }

  private static bool Online()
  {
    NetworkManager nm = NetworkManager.Singleton;
    return nm != null && nm.IsListening &&
        nm.CustomMessagingManager != null;
  }

  private static string LocalId()
  {
    string id = WatchoutSession.Current
        ?.CurrentPlayer?.Id;
    // Offline, every claim is stored under the solo id, so IsBusy returns false for all of them.
    return string.IsNullOrEmpty(id) ? SoloId : id;
  }

  private static string KeyOf(WatchoutFloodlight light)
  {
    // For example, a light named Floodlight under a root named Arena gets the key
    // "Arena/Floodlight".
    string key = light.name;
    for (Transform t = light.transform.parent;
        t != null; t = t.parent)
    {
      key = t.name + "/" + key;
    }
    return key;
  }

  private static void Apply(string key, string id,
      byte kind, float yaw, float pitch)
  {
    if (kind == Hold)
    {
      // A Hold overwrites any current holder, so the last claim applied wins.
      Holders[key] = id;
      return;
    }

    if (kind == Free)
    {
      // Only the holder's release counts, so a stale one
      // cannot free a light someone else took since.
      if (Holders.TryGetValue(key, out string holder) &&
          holder == id)
      {
        Holders.Remove(key);
      }
      return;
    }

    // Aim sent by this machine's own player is ignored here, so only other players' aim moves the
    // light.
    if (id == LocalId())
    {
      return;
    }

    // Messages carry only the path, so every floodlight is searched and matched by key.
    WatchoutFloodlight[] lights =
        Object.FindObjectsByType<WatchoutFloodlight>(
            FindObjectsSortMode.None);
    for (int i = 0; i < lights.Length; i++)
    {
      if (lights[i] != null && KeyOf(lights[i]) == key)
      {
        lights[i].ApplyNetworkAim(yaw, pitch);
      }
    }
  }

  private static void Send(string key, string id,
      byte kind, float yaw, float pitch,
      ulong clientId, bool toAll)
  {
    NetworkManager nm = NetworkManager.Singleton;
    // The writer starts at 256 bytes and may grow to 1024 to fit long paths or ids.
    using (FastBufferWriter writer =
        new FastBufferWriter(256, Allocator.Temp, 1024))
    {
      writer.WriteValueSafe(key);
      writer.WriteValueSafe(id);
      writer.WriteValueSafe(kind);
      writer.WriteValueSafe(yaw);
      writer.WriteValueSafe(pitch);
      NetworkDelivery del =
          NetworkDelivery.ReliableSequenced;
      // A direct send goes to clientId. Otherwise the server sends to all, and a client sends to
      // the server alone.
      if (!toAll)
      {
        nm.CustomMessagingManager.SendNamedMessage(
            Message, clientId, writer, del);
      }
      else if (nm.IsServer)
      {
        nm.CustomMessagingManager.SendNamedMessageToAll(
            Message, writer, del);
      }
      else
      {
        nm.CustomMessagingManager.SendNamedMessage(
            Message, NetworkManager.ServerClientId,
            writer, del);
      }
    }
  }

  private static void OnMessage(ulong sender,
      FastBufferReader reader)
  {
    reader.ReadValueSafe(out string key);
    reader.ReadValueSafe(out string id);
    reader.ReadValueSafe(out byte kind);
    reader.ReadValueSafe(out float yaw);
    reader.ReadValueSafe(out float pitch);

    // The host's broadcasts come back to it; it has applied them already.
    NetworkManager nm = NetworkManager.Singleton;
    bool host = nm != null && nm.IsServer;
    if (host && sender == nm.LocalClientId)
    {
      return;
    }

    Apply(key, id, kind, yaw, pitch);
    // The server then relays the client's change to everyone, which makes it the single point that
    // orders changes.
    if (host)
    {
      Send(key, id, kind, yaw, pitch, 0ul, true);
    }
  }

  // A late joiner learns which lights are held.
  private static void OnClientConnected(ulong clientId)
  {
    NetworkManager nm = NetworkManager.Singleton;
    if (nm == null || !nm.IsServer ||
        clientId == nm.LocalClientId)
    {
      return;
    }

    // Each current hold is sent to the new client alone as a Hold message with zero aim.
    foreach (KeyValuePair<string, string> kv in Holders)
    {
      Send(kv.Key, kv.Value, Hold, 0f, 0f,
          clientId, false);
    }
  }
}
