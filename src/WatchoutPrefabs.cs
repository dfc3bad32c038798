using UnityEngine;

/// <summary>Tiny config bag: the hunter and hider prefabs and optional rustle clips.</summary>
public class WatchoutPrefabs : ScriptableObject
{
    /// <summary>
    /// Prefab references per role; WatchoutPlayerNet instantiates one per player.
    /// </summary>
    public GameObject hunter;
    public GameObject hider;

    /// <summary>Optional rustle sound clips.</summary>
    public AudioClip[] rustleClips;
}
