using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

/// Gives the process its one NetworkManager (with a transport), kept
/// across scene loads, with the game's message handlers attached.
public static class WatchoutNetwork
{
  public static NetworkManager Ensure()
  {
    NetworkManager manager = NetworkManager.Singleton;
    if (manager == null)
    {
      GameObject go = new GameObject("NetworkManager");
      go.AddComponent<UnityTransport>();
      manager = go.AddComponent<NetworkManager>();
      Object.DontDestroyOnLoad(go);
    }

    WatchoutPlayerNet.Attach(manager);
    WatchoutFloodlightNet.Attach(manager);
    return manager;
  }
}
