using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using IReadOnlyPlayer = Unity.Services.Multiplayer.IReadOnlyPlayer;

/// <summary>Holds the role a player takes when playing without a session.</summary>
[DisallowMultipleComponent]
public class WatchoutSoloRole : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Defaults to Hunter, unlike session play, where a player with no published role is a Hider.
    /// </summary>
    [UnityEngine.SerializeField] private WatchoutRole role = WatchoutRole.Hunter;

    // The role set in the inspector.
    public WatchoutRole Role => role;
}
