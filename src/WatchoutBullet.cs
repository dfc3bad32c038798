using UnityEngine;

/// <summary>
/// A shot that flies from the weapon instead of hitting at once.
///
/// Each frame it casts along the step it moves and hands the nearest valid hit to its weapon,
/// skipping the same colliders as the weapon's ray. A replayed shot flies alike but hurts nobody.
/// </summary>
public class WatchoutBullet : MonoBehaviour
{
    [SerializeField] private float speed = 120f;
    [SerializeField] private float lifetime = 2f;

    private WatchoutWeapon _weapon;
    private WatchoutPlayerBase _user;
    private LayerMask _mask;
    private bool _applyHits;
    private Vector3 _direction;
    private float _age;
    private bool _launched;

    public void Launch(WatchoutWeapon weapon, WatchoutPlayerBase user, Vector3 origin, Vector3 direction,
        LayerMask mask, bool applyHits)
    {
        _weapon = weapon;
        _user = user;
        _mask = mask;
        _applyHits = applyHits;
        _direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
        _age = 0f;
        _launched = true;
        transform.SetPositionAndRotation(origin, Quaternion.LookRotation(_direction, Vector3.up));
        // A template kept inactive still flies once launched.
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }
    }

    private void Update()
    {
        // A bullet that was never launched (a template left in the scene) stays put.
        if (!_launched)
        {
            return;
        }

        var from = transform.position;
        var step = speed * Time.deltaTime;
        _age += Time.deltaTime;
        if (HitAlong(from, step) || _age >= lifetime)
        {
            Destroy(gameObject);
            return;
        }
        transform.position = from + _direction * step;
    }

    private bool HitAlong(Vector3 from, float step)
    {
        var hits = Physics.RaycastAll(from, _direction, step, _mask, QueryTriggerInteraction.Ignore);
        // Sorted so the first valid hit is the nearest.
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        var wall = LayerMask.NameToLayer("PlayerWall");
        foreach (var hit in hits)
        {
            var t = hit.collider.transform;
            if ((_user != null && t.IsChildOf(_user.transform)) || t.IsChildOf(transform)
                || hit.collider.gameObject.layer == wall)
            {
                continue;
            }

            if (_applyHits && _weapon != null)
            {
                _weapon.NotifyHit(_user, hit.collider, hit);
            }
            return true;
        }
        return false;
    }
}
