using UnityEngine;

/// <summary>
/// A mounted light that the hunter takes over and aims with the mouse.
///
/// If no pivots are assigned, they are built at runtime: yaw on the first child
/// transform whose name contains "Top", and pitch on a new transform at the centre
/// of the lights, so the beams swing about the lamps.
///
/// The aim is two floats, reported through WatchoutFloodlightNet so other players
/// see the light move.
/// </summary>
public class WatchoutFloodlight : MonoBehaviour, IWatchoutUsable, IWatchoutMouseDevice
{
    [Header("Pivots")]
    [SerializeField] private Transform yawPivot;
    [SerializeField] private Transform pitchPivot;

    [Header("Aim")]
    [SerializeField] private float turnSpeed = 1f;
    [SerializeField] private float yawRange = 120f;
    [SerializeField] private float minPitch = -20f;
    [SerializeField] private float maxPitch = 40f;

    /// <summary>
    /// Rest rotations are captured after the rig is built, so yaw and pitch are applied as offsets
    /// from the pose the light was placed in.
    /// </summary>
    private Quaternion _yawRest;
    private Quaternion _pitchRest;
    private float _yaw;
    private float _pitch;
    private WatchoutPlayerBase _user;

    /// <summary>
    /// Whether a player on this machine is aiming with it.
    /// </summary>
    public bool IsControlled => _user != null;

    private void Awake()
    {
        BuildRig();
        // BuildRig must run first: it may create the pitch pivot, and these reads need both pivots
        // to be non-null.
        _yawRest = yawPivot.localRotation;
        _pitchRest = pitchPivot.localRotation;
    }

    private void OnDisable()
    {
        // Ending control here lets the hunter and the net state let go if the light is disabled
        // mid-aim.
        if (_user != null)
        {
            _user.EndMouseControl();
        }
    }

    public void OnUsed(WatchoutPlayerBase user)
    {
        if (!(user is WatchoutPlayerHunter hunter))
        {
            return;
        }

        // A light is taken by one player at a time; a second user is turned away while this
        // machine or the net reports it busy.
        if (_user != null || WatchoutFloodlightNet.IsBusy(this))
        {
            return;
        }

        _user = hunter;
        WatchoutFloodlightNet.Claim(this);
        hunter.BeginMouseControl(this);
    }

    public void OnMouseControl(Vector2 delta)
    {
        _yaw += delta.x * turnSpeed;
        // A yaw range of zero or less means no limit, so the light can turn all the way round.
        if (yawRange > 0f)
        {
            _yaw = Mathf.Clamp(_yaw, -yawRange, yawRange);
        }

        // Mouse up gives a positive delta.y, which lowers pitch; with the defaults pitch stays
        // within -20 to 40 degrees.
        _pitch = Mathf.Clamp(_pitch - delta.y * turnSpeed, minPitch, maxPitch);
        ApplyPose();
        // The final argument marks the last report, which is sent only on release.
        WatchoutFloodlightNet.ReportAim(this, _yaw, _pitch, false);
    }

    public void OnMouseControlEnd()
    {
        // The very last aim, so every observer finishes where the hunter let go.
        WatchoutFloodlightNet.ReportAim(this, _yaw, _pitch, true);
        // Release comes after the final report so the last aim goes out while this player still
        // holds the light.
        WatchoutFloodlightNet.Release(this);
        _user = null;
    }

    /// <summary>Applies an aim received from whoever is aiming, so bystanders see the light move.</summary>
    public void ApplyNetworkAim(float yaw, float pitch)
    {
        // The local user's own aim wins, so echoes of its reports cannot pull the light back.
        if (_user != null)
        {
            return;
        }

        _yaw = yaw;
        _pitch = pitch;
        ApplyPose();
    }

    private void ApplyPose()
    {
        // The rest rotation comes first, so the angles turn about the pivot's own placed axes, not
        // the parent's.
        yawPivot.localRotation = _yawRest * Quaternion.Euler(0f, _yaw, 0f);
        pitchPivot.localRotation = _pitchRest * Quaternion.Euler(_pitch, 0f, 0f);
    }

    /// <summary>
    /// Puts the pitch pivot at the centre of the lights, so the beams swing about the
    /// lamps.
    ///
    /// The lights are the yaw pivot's children plus every spot light below this object.
    /// The pivot sits at their centroid, centred across the body, and the lights are
    /// moved under it keeping their world pose.
    /// </summary>
    private void BuildRig()
    {
        if (yawPivot == null)
        {
            yawPivot = FindHead();
        }
        // An assigned pitch pivot is used as it is; nothing is reparented.
        if (pitchPivot != null)
        {
            return;
        }

        var lights = new System.Collections.Generic.List<Transform>();
        foreach (Transform child in yawPivot)
        {
            lights.Add(child);
        }
        foreach (Light light in GetComponentsInChildren<Light>(true))
        {
            if (light.type == LightType.Spot && !lights.Contains(light.transform))
            {
                lights.Add(light.transform);
            }
        }

        if (lights.Count == 0)
        {
            // With no lights, pitch and yaw share one transform, so both rotations write to it and
            // the later one wins.
            pitchPivot = yawPivot;
            return;
        }

        var centre = Vector3.zero;
        foreach (var light in lights)
        {
            centre += yawPivot.InverseTransformPoint(light.position);
        }
        centre /= lights.Count;
        // Zeroing x keeps the pivot on the body's centre line; with lamps at local x -1 and 3, the
        // pivot sits at x 0, not 1.
        centre.x = 0f;

        var pitch = new GameObject("FloodlightAim").transform;
        pitch.SetParent(yawPivot, false);
        pitch.localPosition = centre;
        pitch.localRotation = Quaternion.identity;

        foreach (var light in lights)
        {
            // Keeping world pose stops the lamps jumping when moved under the new pivot.
            light.SetParent(pitch, true);
        }

        pitchPivot = pitch;
    }

    /// <summary>
    /// Finds the first transform below this one whose name contains "Top", or this
    /// transform if there is none.
    /// </summary>
    private Transform FindHead()
    {
        // Inactive children are skipped here, unlike the light search in BuildRig.
        foreach (var t in GetComponentsInChildren<Transform>())
        {
            if (t != transform && t.name.Contains("Top"))
            {
                return t;
            }
        }

        // Falling back to the root makes the whole object yaw.
        return transform;
    }
}
