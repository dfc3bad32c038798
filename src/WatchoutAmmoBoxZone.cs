using UnityEngine;

/// <summary>Forwards trigger entry to the ammo box (for a dedicated zone child).</summary>
[DisallowMultipleComponent]
public class WatchoutAmmoBoxZone : MonoBehaviour
{
    private WatchoutAmmoBox _box;

    public void Bind(WatchoutAmmoBox box)
    {
        _box = box;
    }

    /// <summary>
    /// Nothing happens until Bind has been called.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (_box != null)
        {
            _box.TryRefill(other);
        }
    }
}
