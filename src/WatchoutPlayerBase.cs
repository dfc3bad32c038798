using System.Collections;
using UnityEngine;

/// <summary>
/// A player's avatar: the local one reads keyboard and mouse, the network code drives the others.
///
/// The camera, flashlight, weapon and controller are found on the avatar itself when not
/// assigned. Health reaches the other machines through WatchoutPlayerNet; an avatar dies when it
/// reaches 0 by either path, and a dead local hider asks the host for a respawn.
/// </summary>
public class WatchoutPlayerBase : MonoBehaviour
{
    /// <summary>
    /// Shorter falls are not landings, so stepping off a ledge or settling at spawn stays quiet.
    /// </summary>
    private const float MinAirTime = 0.2f;

    [Header("Move")]
    [SerializeField] private float moveSpeed = 4.5f;
    [SerializeField] private float jumpHeight = 1.1f;

    [Header("Look")]
    [SerializeField] private float lookSensitivity = 2f;
    [SerializeField] private float minPitch = -80f;
    [SerializeField] private float maxPitch = 80f;
    [SerializeField] private float useReach = 3f;

    [Header("Health")]
    [SerializeField] private float maxHealth = 100f;
    [SerializeField] private float respawnDelay = 3f;

    [Header("Parts")]
    [SerializeField] private Camera playerCamera;
    [SerializeField] private Light flashlight;
    [SerializeField] private WatchoutWeapon weapon;
    [SerializeField] private AudioClip jumpSound;
    [SerializeField] private AudioClip landSound;

    private CharacterController _controller;
    private AudioSource _audio;
    private IWatchoutMouseDevice _device;
    private Coroutine _respawn;
    private Vector3 _velocity;
    private float _fall;
    private float _airTime;
    private float _pitch;
    private float _health;
    private bool _grounded = true;
    private bool _dead;

    public string NetworkId { get; private set; }
    public bool IsLocalAvatar { get; private set; }
    public bool IsDead => _dead;
    public float Health => _health;
    public float LookPitch => _pitch;
    public bool IsGrounded => _grounded;
    public Vector3 Velocity => _velocity;
    public Camera PlayerCamera => playerCamera;
    public WatchoutWeapon ActiveWeapon => weapon;
    public bool HasFlashlight => flashlight != null;
    public bool FlashlightOn => flashlight != null && flashlight.enabled;

    private void Awake()
    {
        FindParts();
        _health = maxHealth;
        _audio = GetComponent<AudioSource>();
        if (_audio == null)
        {
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 1f;
        }
    }

    private void OnDisable()
    {
        // A device must not stay held by an avatar that is gone.
        EndMouseControl();
    }

    /// <summary>Makes this the avatar of a player; only the local one sees through its camera.</summary>
    public void BindAvatar(string id, bool isLocal)
    {
        FindParts();
        NetworkId = id;
        IsLocalAvatar = isLocal;
        if (playerCamera != null)
        {
            playerCamera.enabled = isLocal;
        }

        if (isLocal)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    private void Update()
    {
        if (!IsLocalAvatar || _dead)
        {
            return;
        }

        var mouse = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) * lookSensitivity;
        if (Input.GetKeyDown(KeyCode.E))
        {
            Use();
        }

        if (_device != null)
        {
            // The device has the mouse; the avatar stands still but keeps falling.
            if (mouse.x != 0f || mouse.y != 0f)
            {
                _device.OnMouseControl(mouse);
            }
            Move(Vector3.zero, false);
        }
        else
        {
            Look(mouse);
            Move(ReadMove(), Input.GetKeyDown(KeyCode.Space));
            if (weapon != null)
            {
                var pressed = Input.GetMouseButtonDown(0);
                var held = Input.GetMouseButton(0);
                if (pressed || held)
                {
                    weapon.TryUse(this, pressed, held);
                }
                if (Input.GetKeyDown(KeyCode.R))
                {
                    weapon.TryReload();
                }
            }
        }

        if (Input.GetKeyDown(KeyCode.F) && flashlight != null)
        {
            flashlight.enabled = !flashlight.enabled;
            WatchoutPlayerNet.ReportFlashlight(this);
        }

        // The net code limits the rate itself.
        WatchoutPlayerNet.ReportPose(this);
    }

    // === Local movement ===

    private Vector3 ReadMove()
    {
        var input = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) input.z += 1f;
        if (Input.GetKey(KeyCode.S)) input.z -= 1f;
        if (Input.GetKey(KeyCode.D)) input.x += 1f;
        if (Input.GetKey(KeyCode.A)) input.x -= 1f;
        // Diagonals are no faster than straight lines.
        if (input.sqrMagnitude > 1f)
        {
            input.Normalize();
        }
        return transform.TransformDirection(input);
    }

    private void Look(Vector2 mouse)
    {
        // Mouse X turns the body; mouse Y pitches only the camera, up being negative pitch.
        transform.rotation = transform.rotation * Quaternion.Euler(0f, mouse.x, 0f);
        _pitch = Mathf.Clamp(_pitch - mouse.y, minPitch, maxPitch);
        ApplyPitch();
    }

    private void Move(Vector3 wish, bool jump)
    {
        if (_controller == null || !_controller.enabled)
        {
            return;
        }

        // A small downward push keeps a grounded controller touching the floor.
        if (_controller.isGrounded && _fall < 0f)
        {
            _fall = -2f;
        }

        if (jump && _controller.isGrounded)
        {
            _fall = Mathf.Sqrt(2f * jumpHeight * -Physics.gravity.y);
            PlayClip(jumpSound);
            WatchoutPlayerNet.ReportJump(this);
        }

        _fall += Physics.gravity.y * Time.deltaTime;
        _controller.Move((wish * moveSpeed + Vector3.up * _fall) * Time.deltaTime);
        _velocity = _controller.velocity;

        var grounded = _controller.isGrounded;
        if (grounded && !_grounded && _airTime >= MinAirTime)
        {
            PlayClip(landSound);
            WatchoutPlayerNet.ReportLand(this);
        }
        _airTime = grounded ? 0f : _airTime + Time.deltaTime;
        _grounded = grounded;
    }

    /// <summary>
    /// Ends control of a device, or uses the first usable thing in reach in front of the camera.
    /// </summary>
    private void Use()
    {
        if (_device != null)
        {
            EndMouseControl();
            return;
        }

        var eye = playerCamera != null ? playerCamera.transform : transform;
        var hits = Physics.RaycastAll(eye.position, eye.forward, useReach, -1, QueryTriggerInteraction.Collide);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (var hit in hits)
        {
            if (hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }

            var usable = hit.collider.GetComponentInParent<IWatchoutUsable>();
            if (usable != null)
            {
                usable.OnUsed(this);
                return;
            }

            // Triggers without a use are passed through; anything solid blocks the reach.
            if (!hit.collider.isTrigger)
            {
                return;
            }
        }
    }

    /// <summary>Gives the mouse to a device until EndMouseControl.</summary>
    public void BeginMouseControl(IWatchoutMouseDevice device)
    {
        if (_device != device)
        {
            EndMouseControl();
        }
        _device = device;
    }

    /// <summary>Tells the device once that control ended, and gives the mouse back to looking.</summary>
    public void EndMouseControl()
    {
        // Cleared first, so a device that ends control again from its callback is not called twice.
        var device = _device;
        _device = null;
        if (device != null)
        {
            device.OnMouseControlEnd();
        }
    }

    // === Health ===

    /// <summary>Damage dealt on this machine; health and a kill go out to the others.</summary>
    public void Hurt(float damage, WatchoutPlayerBase attacker)
    {
        if (_dead || damage <= 0f)
        {
            return;
        }

        _health = Mathf.Max(0f, _health - damage);
        WatchoutPlayerNet.ReportHealth(this);
        if (_health <= 0f)
        {
            WatchoutPlayerNet.ReportKill(attacker, this);
            Die();
        }
    }

    /// <summary>Health from the network; 0 kills, above 0 brings a dead avatar back.</summary>
    public void ApplyNetworkHealth(float health)
    {
        if (health <= 0f)
        {
            Die();
        }
        else
        {
            Revive(Mathf.Min(health, maxHealth));
        }
    }

    /// <summary>Called on the local hider once the host grants a respawn.</summary>
    public void CompleteRespawn()
    {
        Revive(maxHealth);
        WatchoutPlayerNet.MoveToSpawn(this);
        WatchoutPlayerNet.ReportHealth(this);
        WatchoutPlayerNet.ReportPose(this, true);
    }

    private void Die()
    {
        _health = 0f;
        if (_dead)
        {
            return;
        }

        _dead = true;
        EndMouseControl();
        WatchoutPlayerNet.NotifyHiderDied(this);
        if (!IsLocalAvatar)
        {
            return;
        }

        UI_DeathScreen.Show();
        if (this is WatchoutPlayerHider)
        {
            _respawn = StartCoroutine(AskRespawn());
        }
    }

    private void Revive(float health)
    {
        _health = health;
        if (!_dead)
        {
            return;
        }

        _dead = false;
        if (_respawn != null)
        {
            StopCoroutine(_respawn);
            _respawn = null;
        }
        if (IsLocalAvatar)
        {
            UI_DeathScreen.Hide();
        }
    }

    private IEnumerator AskRespawn()
    {
        yield return new WaitForSeconds(respawnDelay);
        _respawn = null;
        // The host may refuse when no respawn is left; the hider then stays dead.
        if (_dead)
        {
            WatchoutPlayerNet.RequestHiderRespawn(this);
        }
    }

    // === Placement and network replay ===

    /// <summary>Places the avatar with its controller off, and clears its motion and pitch.</summary>
    public void SnapToSpawn(Vector3 position, Quaternion rotation)
    {
        var wasOn = _controller != null && _controller.enabled;
        if (wasOn)
        {
            _controller.enabled = false;
        }
        transform.SetPositionAndRotation(position, rotation);
        if (wasOn)
        {
            _controller.enabled = true;
        }

        _velocity = Vector3.zero;
        _fall = 0f;
        _airTime = 0f;
        _pitch = 0f;
        ApplyPitch();
    }

    public void ApplyNetworkPose(Vector3 position, float yaw, float pitch)
    {
        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        _pitch = pitch;
        ApplyPitch();
    }

    public void PlayNetworkJump()
    {
        _grounded = false;
        PlayClip(jumpSound);
    }

    public void PlayNetworkLand()
    {
        _grounded = true;
        PlayClip(landSound);
    }

    public void PlayNetworkFire(Vector3 origin, Vector3 direction)
    {
        if (weapon != null)
        {
            weapon.PlayRemoteShot(this, origin, direction);
        }
    }

    public void ApplyNetworkFlashlight(bool on)
    {
        if (flashlight != null)
        {
            flashlight.enabled = on;
        }
    }

    private void ApplyPitch()
    {
        if (playerCamera != null)
        {
            playerCamera.transform.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
        }
    }

    private void PlayClip(AudioClip clip)
    {
        if (clip != null && _audio != null)
        {
            _audio.PlayOneShot(clip);
        }
    }

    /// <summary>
    /// Fills unassigned parts from the avatar's own hierarchy. The flashlight is the first light
    /// that is not part of the weapon, so a muzzle light is never taken for it.
    /// </summary>
    private void FindParts()
    {
        if (_controller == null) _controller = GetComponent<CharacterController>();
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>(true);
        if (weapon == null) weapon = GetComponentInChildren<WatchoutWeapon>(true);
        if (flashlight != null)
        {
            return;
        }

        foreach (var light in GetComponentsInChildren<Light>(true))
        {
            if (weapon == null || !light.transform.IsChildOf(weapon.transform))
            {
                flashlight = light;
                return;
            }
        }
    }
}
