/*
 * Refills the active weapon when a local, living hunter enters the box's trigger collider. Awake
 * finds the collider and forces it to be a trigger. If the collider sits on another object, Awake
 * attaches a WatchoutAmmoBoxZone there, bound to this box. Both trigger paths end in TryRefill.
 */
using UnityEngine;

/// <summary>
/// Refills the active weapon of the local hunter that enters the hitbox.
/// </summary>
[DisallowMultipleComponent]
public class WatchoutAmmoBox : MonoBehaviour
{
    [SerializeField] private Collider hitbox;
    [SerializeField] private AudioClip refillSound;
    [SerializeField] private float refillVolume = 0.8f;

    private void Awake()
    {
        if (hitbox == null)
        {
            hitbox = GetComponent<Collider>();
        }

        if (hitbox == null)
        {
            Debug.LogWarning("Ammo box has no hitbox.", this);
            return;
        }

        hitbox.isTrigger = true;
        // A hitbox on this object already delivers OnTriggerEnter here, so no forwarding zone is
        // needed.
        if (hitbox.gameObject == gameObject)
        {
            return;
        }

        // Reusing an existing zone keeps a repeated setup from adding a duplicate.
        var zone = hitbox.GetComponent<WatchoutAmmoBoxZone>();
        if (zone == null)
        {
            zone = hitbox.gameObject.AddComponent<WatchoutAmmoBoxZone>();
        }

        zone.Bind(this);
    }

    private void OnTriggerEnter(Collider other)
    {
        TryRefill(other);
    }

    public void TryRefill(Collider other)
    {
        if (other == null)
        {
            return;
        }

        // Searching parents lets a hit on any child collider of the hunter count.
        var hunter = other.GetComponentInParent<WatchoutPlayerHunter>();
        if (hunter == null || !hunter.IsLocalAvatar || hunter.IsDead)
        {
            return;
        }

        var weapon = hunter.ActiveWeapon;
        // The sound below plays only when Refill reports success.
        if (weapon == null || !weapon.Refill())
        {
            return;
        }

        if (refillSound != null)
        {
            // PlayClipAtPoint plays through a temporary source, independent of this object.
            AudioSource.PlayClipAtPoint(refillSound, transform.position, refillVolume);
        }
    }
}
