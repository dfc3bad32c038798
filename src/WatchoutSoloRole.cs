using UnityEngine;

/// <summary>Holds the role a player takes when playing without a session.</summary>
[DisallowMultipleComponent]
public class WatchoutSoloRole : MonoBehaviour
{
    /// <summary>
    /// Defaults to Hunter, unlike session play, where a player with no published role is a Hider.
    /// </summary>
    [SerializeField] private WatchoutRole role = WatchoutRole.Hunter;

    // The role set in the inspector.
    public WatchoutRole Role => role;
}
