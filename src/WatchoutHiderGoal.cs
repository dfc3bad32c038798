using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A goal that hiders reach by touching one of its hitboxes.
///
/// The hitboxes default to this object's own collider. Each hitbox is made a trigger,
/// and hitboxes on other objects get a WatchoutHiderGoalZone that forwards touches
/// here. The goal reports only once.
/// </summary>
[DisallowMultipleComponent]
public class WatchoutHiderGoal : MonoBehaviour
{
    [SerializeField] private List<Collider> hitboxes = new List<Collider>();

    /// <summary>
    /// Set once a hider is reported and never cleared, so each goal sends at most one report.
    /// </summary>
    private bool _reported;

    private void Awake()
    {
        // An empty list falls back to this object's own collider.
        if (hitboxes.Count == 0)
        {
            var own = GetComponent<Collider>();
            if (own != null)
            {
                hitboxes.Add(own);
            }
        }

        if (hitboxes.Count == 0)
        {
            Debug.LogWarning("Hider goal has no hitbox.", this);
            return;
        }

        // Tracks hitboxes already bound so a collider listed twice is set up only once.
        var bound = new HashSet<Collider>();
        for (var i = 0; i < hitboxes.Count; i++)
        {
            BindHitbox(hitboxes[i], bound);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        TryEnter(other);
    }

    public void TryEnter(Collider other)
    {
        if (_reported || other == null)
        {
            return;
        }

        var hider = other.GetComponentInParent<WatchoutPlayerHider>();
        // Only the hider whose avatar is local reports, so each touch is sent once, by that
        // player's machine; dead hiders do not count.
        if (hider == null || !hider.IsLocalAvatar || hider.IsDead)
        {
            return;
        }

        _reported = true;
        WatchoutPlayerNet.NotifyHiderReachedGoal(hider);
    }

    private void BindHitbox(Collider hitbox, HashSet<Collider> bound)
    {
        if (hitbox == null || !bound.Add(hitbox))
        {
            return;
        }

        hitbox.isTrigger = true;

        // A collider on this object already sends its touches to OnTriggerEnter here, so it needs
        // no zone.
        if (hitbox.gameObject == gameObject)
        {
            return;
        }

        // A zone already present is reused, because the attribute allows only one per object.
        var zone = hitbox.GetComponent<WatchoutHiderGoalZone>();
        if (zone == null)
        {
            zone = hitbox.gameObject.AddComponent<WatchoutHiderGoalZone>();
        }

        zone.Bind(this);
    }
}
