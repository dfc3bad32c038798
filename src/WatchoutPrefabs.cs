using UnityEngine;

/// <summary>Tiny config bag: the hunter and hider prefabs and optional rustle clips.</summary>
public class WatchoutPrefabs : ScriptableObject
{
    /// <summary>
    /// Prefab references per role; the shown code never instantiates them.
    /// </summary>
    public GameObject hunter;
    public GameObject hider;

    /// <summary>Optional rustle sound clips.</summary>
    public AudioClip[] rustleClips;
}
