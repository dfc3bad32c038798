using UnityEngine;

/// <summary>
/// An in-hand item: a cooldown between uses, and a motion played on each use.
///
/// If a use clip is set, it is played once as an offset on top of the rest pose and
/// the item returns to rest when it ends; otherwise a short recoil is played.
/// </summary>
public abstract class WatchoutItem : MonoBehaviour
{
    /// <summary>
    /// Recoil drops by 12 per second, so a full kick of 1 fades out in about 0.083 seconds.
    /// </summary>
    private const float RecoilRecovery = 12f;
    private const float RecoilRise = 0.006f;
    private const float RecoilKickback = 0.035f;
    private const float RecoilPitch = 10f;
    private const float RecoilYaw = 1.5f;

    [SerializeField] private float useCooldown = 0.12f;
    [SerializeField] private AnimationClip useAnimation;

    /// <summary>
    /// One hidden sampling object is shared by every item; each sample resets it before use.
    /// </summary>
    private static Transform _sample;
    private Vector3 _restPosition;
    private Quaternion _restRotation;
    private float _nextUseTime;
    private float _recoil;
    private float _useTime = -1f;

    /// <summary>
    /// The clip played on each use, or null for the fallback recoil.
    /// </summary>
    public AnimationClip UseAnimation
    {
        get => useAnimation;
        set => useAnimation = value;
    }
    /// <summary>
    /// Rest pose is read once in Awake, so a subclass that moves the item's local placement must
    /// update it some other way.
    /// </summary>
    protected Vector3 RestPosition => _restPosition;
    protected Quaternion RestRotation => _restRotation;

    protected virtual void Awake()
    {
        _restPosition = transform.localPosition;
        _restRotation = transform.localRotation;
    }

    protected virtual void LateUpdate()
    {
        TickMotion();
    }

    public bool TryUse(WatchoutPlayerBase user, bool pressed, bool held)
    {
        if (user == null || !CanUse(user, pressed, held))
        {
            return false;
        }

        // The cooldown is checked after CanUse, so an input that does not count as a use never
        // touches the timer.
        if (Time.time < _nextUseTime)
        {
            return false;
        }

        // The next use time is set before OnUsed runs, so a use that fails inside OnUsed still
        // costs the cooldown.
        _nextUseTime = Time.time + UseCooldown(user);
        BeginUseMotion();
        OnUsed(user);
        return true;
    }

    protected abstract void OnUsed(WatchoutPlayerBase user);

    /// <summary>
    /// Whether a firing input counts as a use. Pressed is the default, one use per
    /// click; items that fire while held override this.
    /// </summary>
    protected virtual bool CanUse(WatchoutPlayerBase user, bool pressed, bool held)
    {
        return pressed;
    }

    /// <summary>
    /// The gap between uses for this player. The declared cooldown by default.
    /// </summary>
    protected virtual float UseCooldown(WatchoutPlayerBase user)
    {
        return useCooldown;
    }

    // === Motion ===

    protected void StopUseMotion()
    {
        _useTime = -1f;
        _recoil = 0f;
        transform.localPosition = _restPosition;
        transform.localRotation = _restRotation;
    }

    private void BeginUseMotion()
    {
        _recoil = 1f;
        // Clips of 0.001 seconds or less are treated as missing and the recoil plays.
        _useTime = useAnimation != null && useAnimation.length > 0.001f ? 0f : -1f;
    }

    /// <summary>
    /// Plays the use clip as an offset from the rest pose, or the fallback recoil if
    /// there is no clip.
    ///
    /// The pose is built against the rest pose each frame, not stacked on last frame's
    /// sample, so motion does not compound.
    /// </summary>
    private void TickMotion()
    {
        // Checking the clip again covers UseAnimation being cleared during playback; the recoil
        // then takes over from its current value.
        if (_useTime >= 0f && useAnimation != null)
        {
            _useTime += Time.deltaTime;
            if (_useTime >= useAnimation.length)
            {
                transform.localPosition = _restPosition;
                transform.localRotation = _restRotation;
                _useTime = -1f;
                _recoil = 0f;
                return;
            }

            SampleOffset(useAnimation, _useTime, out var offsetPosition, out var offsetRotation);
            transform.localPosition = _restPosition + offsetPosition;
            transform.localRotation = _restRotation * offsetRotation;
            return;
        }

        if (_recoil <= 0f)
        {
            return;
        }

        _recoil = Mathf.MoveTowards(_recoil, 0f, Time.deltaTime * RecoilRecovery);
        // Squaring eases the kick out: at half recovery the offset is a quarter, e.g. 0.035 × 0.25
        // ≈ 0.009 back.
        var kick = _recoil * _recoil;
        transform.localPosition = _restPosition
                                  + new Vector3(0f, RecoilRise * kick, -RecoilKickback * kick);
        transform.localRotation = _restRotation * Quaternion.Euler(
            -RecoilPitch * kick,
            RecoilYaw * kick,
            0f);
    }

    private static void SampleOffset(
        AnimationClip clip,
        float time,
        out Vector3 position,
        out Quaternion rotation)
    {
        if (_sample == null)
        {
            _sample = new GameObject("WatchoutItemUseSample")
            {
                hideFlags = HideFlags.HideAndDontSave,
            }.transform;
        }

        // Resetting before sampling makes a clip that does not key position or rotation give a
        // zero offset.
        _sample.localPosition = Vector3.zero;
        _sample.localRotation = Quaternion.identity;
        clip.SampleAnimation(_sample.gameObject, time);
        position = _sample.localPosition;
        rotation = _sample.localRotation;
    }
}
