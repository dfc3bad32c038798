/*
 * Runs a gun held as an item. Base-class hooks decide when a shot may fire and how long its
 * cooldown is. Each shot aims from the player camera, scatters inside a cone, widens the spray,
 * plays effects and then spawns a bullet or raycasts. Only the local avatar's shots spend magazine
 * rounds, are reported over the network and apply hits. PlayRemoteShot replays a peer's shot with
 * effects and a bullet but no hits. Update decays the spray after a short pause, and while
 * reloading LateUpdate runs a timed animation that moves reserve rounds into the magazine halfway
 * through.
 */
using System;
using System.Collections;
using UnityEngine;

public class WatchoutWeapon : WatchoutItem
{
	// --- Feuer ---
	[Header("Fire")]
	[SerializeField] private bool automatic = true;
	/// <summary>
	/// The cooldown is 1/shotsPerSecond, so 8 gives 0.125 s between shots; zero or less gives no
	/// cooldown.
	/// </summary>
	[SerializeField] private float shotsPerSecond = 8f;
	[SerializeField] private float range = 100f;
	/// <summary>
	/// All bits are set, so by default raycasts and bullets see every layer.
	/// </summary>
	[SerializeField] private LayerMask hitMask = ~0;
	[SerializeField] private ParticleSystem muzzleFlash;
	[SerializeField] private AudioClip shotSound;
	[SerializeField] private Light muzzleLight;
	[SerializeField] private float muzzleLightDuration = 0.05f;
	/// <summary>
	/// When set, each shot spawns this bullet instead of raycasting up to range.
	/// </summary>
	[SerializeField] private WatchoutBullet ammo;

	[SerializeField] private float damage = 30f;

	[Header("Magazin")]
	[SerializeField] private int magazineSize = 30;
	[SerializeField] private int magazine = 30;      // aktuell im Mag.
	[SerializeField] private int reserve = 90;       // Reserve gesamt
	[SerializeField] private Sprite feedIcon;        // HUD-Anzeige dieser Waffe

	// --- Spray (CS:GO-Style) ---
	[Header("Spray")]
	[SerializeField] private float spreadMin = 0.1f;           // Grundstreuung (°)
	[SerializeField] private float spreadMax = 6f;             // Maximum (°)
	[SerializeField] private float spreadPerShot = 0.85f;      // Aufschlag je Schuss (°)
	[SerializeField] private float spreadRecovery = 12f;       // Abfall nach Stillstand (°/s)
	[SerializeField] private float spreadSettleDelay = 0.15f;  // Pause nach dem Feuern
	/// <summary>
	/// Scaled by horizontal speed and reaching its full value at 6 units/s; see StancePenalty.
	/// </summary>
	[SerializeField] private float spreadMoveDegrees = 2.5f;   // Malus voller Lauf-Geschwindigkeit
	[SerializeField] private float spreadAirDegrees = 5f;      // Malus in der Luft

	[SerializeField] private AudioClip reloadSound;

	/// <summary>
	/// TickReload ends the reload once _reloadTime reaches this many seconds.
	/// </summary>
	private const float ReloadDuration = 1f;

	private float _spread;
	/// <summary>
	/// Starts far in the past so the settle delay cannot hold back recovery before the first shot.
	/// </summary>
	private float _lastShotTime = -99f;
	/// <summary>
	/// The reserve as clamped in Awake; Refill raises reserve back to it, while AddReserve can push
	/// reserve past it.
	/// </summary>
	private int _fullReserve;
	/// <summary>
	/// Shot and reload sounds share this source, and each play resets its spatialBlend and pitch.
	/// </summary>
	private AudioSource _shotSource;
	/// <summary>
	/// Holds the running hide coroutine so that a new flash restarts the timer instead of an older
	/// timer switching the light off early.
	/// </summary>
	private Coroutine _lightFlash;

	// Nachlade-Animation
	private const float ReloadDip = 0.5f;   // Zeitpunkt des Nachfüllens in Sekunden
	private float _reloadTime = -1f;        // < 0 = nicht am Nachladen
	/// <summary>
	/// Makes FillMagazine move rounds only once per reload.
	/// </summary>
	private bool _reloadFilled;

	/// <summary>Aktuelle Streuung in Grad (ohne Lauf-/Luft-Malus).</summary>
	public float SpreadDegrees => _spread;

	/// <summary>0 = perfekt genau ... 1 = Spray am Limit, für das Fadenkreuz.</summary>
	public float SpreadNormalized => spreadMax > spreadMin
		? Mathf.Clamp01((_spread - spreadMin) / (spreadMax - spreadMin))
		: 0f;

	public Sprite FeedIcon => feedIcon;

	public int MagazineSize => magazineSize;
	public int Magazine => magazine;
	public int Reserve => reserve;

	public bool HasMagazineAmmo => magazineSize <= 0 || magazine > 0;
	public bool IsReloading => _reloadTime >= 0f;

	protected override void Awake()
	{
		base.Awake();
		// Reuses an existing AudioSource or adds one, then sets 3D linear falloff between 2 and 80
		// units.
		_shotSource = GetComponent<AudioSource>();
		if (_shotSource == null)
		{
			_shotSource = gameObject.AddComponent<AudioSource>();
		}
		_shotSource.playOnAwake = false;
		_shotSource.loop = false;
		_shotSource.spatialBlend = 1f;
		_shotSource.rolloffMode = AudioRolloffMode.Linear;
		_shotSource.minDistance = 2f;
		_shotSource.maxDistance = 80f;

		if (muzzleLight != null)
		{
			muzzleLight.enabled = false;
		}

		// With a magazine, 40 rounds in a size-30 magazine become 30; without one, only negative
		// counts are raised to zero.
		magazineSize = Mathf.Max(0, magazineSize);
		reserve = Mathf.Max(0, reserve);
		magazine = magazineSize > 0 ? Mathf.Clamp(magazine, 0, magazineSize) : Mathf.Max(0, magazine);
		_fullReserve = reserve;
		_spread = spreadMin;
	}

	protected override bool CanUse(WatchoutPlayerBase user, bool pressed, bool held)
	{
		if (!held)
		{
			return false;
		}
		if (IsReloading)
		{
			return false;
		}
		// Only the local avatar is checked for ammo; remote avatars and a null user skip the
		// check, so this copy's count never blocks them.
		if (user != null && user.IsLocalAvatar && !HasMagazineAmmo)
		{
			// Leeres Mag: nicht als Schuss zählen.
			return false;
		}
		// Semi-automatic fire also needs pressed, so holding the trigger alone repeats only when
		// automatic is set.
		return automatic || pressed;
	}

	protected override float UseCooldown(WatchoutPlayerBase user)
	{
		return shotsPerSecond > 0f ? 1f / shotsPerSecond : 0f;
	}

	protected override void OnUsed(WatchoutPlayerBase user)
	{
		// The cone uses the spray from before this shot's increase, so the first shot after
		// settling scatters by only spreadMin plus the stance penalty.
		Aim(user, out var origin, out var direction);
		direction = ApplySpread(user, direction);
		AddSpread();

		PlayShotEffects(user != null && user.IsLocalAvatar);

		// Only the local avatar's side spends ammo, reports the shot and passes applyHits as true.
		if (user != null && user.IsLocalAvatar)
		{
			ConsumeShot();
			WatchoutPlayerNet.ReportFire(user, origin, direction);
		}
		FireProjectile(user, origin, direction, user != null && user.IsLocalAvatar);
	}

	/// <summary>
	/// Lädt nach. Die Reserve füllt das Mag nach ReloadDip Sekunden,
	/// die Animation läuft ReloadDuration lang. Ton beim Start.
	/// </summary>
	public bool TryReload()
	{
		// Refuses while already reloading, without a magazine, with a full magazine or with an
		// empty reserve.
		if (IsReloading || magazineSize <= 0 || magazine >= magazineSize || reserve <= 0)
		{
			return false;
		}

		// Resets the spray and starts the clock at 0; from then on LateUpdate runs TickReload
		// instead of the base motion.
		StopUseMotion();
		_spread = spreadMin;
		_reloadTime = 0f;
		_reloadFilled = false;
		PlayReloadSound();
		return true;
	}

	private void Update()
	{
		// The spray holds until spreadSettleDelay after the last shot, then falls at
		// spreadRecovery degrees per second: at 12°/s, 6° drops to 0.1° in about 0.49 s.
		if (_spread <= spreadMin || Time.time < _lastShotTime + spreadSettleDelay)
		{
			return;
		}
		_spread = Mathf.MoveTowards(_spread, spreadMin, spreadRecovery * Time.deltaTime);
	}

	/// <summary>
	/// Der Reload überschreibt das Wiegen.
	/// </summary>
	protected override void LateUpdate()
	{
		if (IsReloading)
		{
			TickReload();
			return;
		}
		base.LateUpdate();
	}

	public void AddReserve(int amount)
	{
		// Zero or negative amounts are ignored, and there is no upper cap.
		if (amount <= 0)
		{
			return;
		}
		reserve += amount;
	}

	/// <summary>Magazin voll und Reserve auf den Startwert.</summary>
	public bool Refill()
	{
		// Returns true only if the magazine or the reserve actually rose; without a magazine, only
		// the reserve is restored.
		bool changed = false;
		if (magazineSize > 0 && magazine < magazineSize)
		{
			magazine = magazineSize;
			changed = true;
		}
		if (reserve < _fullReserve)
		{
			reserve = _fullReserve;
			changed = true;
		}
		return changed;
	}

	/// <summary>
	/// Streut die Schussrichtung zufällig im Kegel: Grundstreuung plus
	/// Lauf-/Luft-Malus des Werfers.
	/// </summary>
	private Vector3 ApplySpread(WatchoutPlayerBase user, Vector3 direction)
	{
		// The cone's half-angle is the current spray plus the stance penalty; a total near zero
		// leaves the direction as it was.
		float degrees = _spread + StancePenalty(user);
		if (degrees <= 0.0001f)
		{
			return direction;
		}

		// A random point in the unit disc, scaled by tan(angle), becomes a sideways offset to a
		// forward length of 1, which keeps the result inside the cone; at 5° the disc radius is
		// about 0.087.
		Vector2 circle = UnityEngine.Random.insideUnitCircle * Mathf.Tan(degrees * Mathf.Deg2Rad);
		return (Quaternion.LookRotation(direction, Vector3.up) * new Vector3(circle.x, circle.y, 1f)).normalized;
	}

	private float StancePenalty(WatchoutPlayerBase user)
	{
		if (user == null)
		{
			return 0f;
		}
		// In the air the flat air penalty replaces the movement penalty rather than adding to it.
		if (!user.IsGrounded)
		{
			return spreadAirDegrees;
		}
		// Vertical speed is ignored. Below 0.5 units/s there is no penalty; above that it grows
		// linearly up to full at 6 units/s, so 3 units/s with 2.5° gives 1.25°.
		Vector3 horizontal = new Vector3(user.Velocity.x, 0f, user.Velocity.z);
		float speed = horizontal.magnitude;
		return speed <= 0.5f
			? 0f
			: spreadMoveDegrees * Mathf.Clamp01(speed / 6f);
	}

	private void AddSpread()
	{
		_lastShotTime = Time.time;
		// The Max keeps the cap from falling below spreadMin. Starting from 0.1° at 0.85° per
		// shot, the seventh shot would give 6.05°, which is capped at 6°.
		_spread = Mathf.Min(_spread + spreadPerShot, Mathf.Max(spreadMin, spreadMax));
	}

	/// <summary>Schuss von der Netzwerk-Gegenstelle, kein Schaden/Munition.</summary>
	public void PlayRemoteShot(WatchoutPlayerBase user, Vector3 origin, Vector3 direction)
	{
		// Uses the peer's origin and direction as given, so no spread is added here, and the
		// bullet is launched with applyHits false.
		PlayShotEffects(false);
		FireProjectile(user, origin, direction, false);
	}

	/// <summary>Mündungsfeuer und Schusston; lokal weniger räumlich.</summary>
	public void PlayShotEffects(bool local)
	{
		if (muzzleFlash != null)
		{
			muzzleFlash.Play(true);
		}
		FlashMuzzleLight();

		if (shotSound == null || _shotSource == null)
		{
			return;
		}
		// Local shots are mostly 2D (0.15) and all other shots fully 3D; the random pitch varies
		// repeated shots.
		_shotSource.spatialBlend = local ? 0.15f : 1f;
		_shotSource.pitch = UnityEngine.Random.Range(0.96f, 1.05f);
		_shotSource.PlayOneShot(shotSound);
	}

	/// <summary>
	/// Zielt von der Kamera aus durch den Fadenkreuz-Mittelpunkt; die Waffe
	/// selbst ist in der First-Person kein gutes Zielrohr.
	/// </summary>
	private void Aim(WatchoutPlayerBase user, out Vector3 origin, out Vector3 direction)
	{
		// Falls back to the weapon's own transform when there is no user or no camera.
		Transform aim = user != null && user.PlayerCamera != null
			? user.PlayerCamera.transform
			: transform;
		// The shot starts at the muzzle but travels along the camera's forward direction.
		origin = MuzzlePoint(aim);
		direction = aim.forward;
	}

	private void FireProjectile(WatchoutPlayerBase user, Vector3 origin, Vector3 direction, bool applyHits)
	{
		if (ammo != null)
		{
			WatchoutBullet bullet = Instantiate(ammo, origin, Quaternion.LookRotation(direction, Vector3.up));
			bullet.Launch(this, user, origin, direction, hitMask, applyHits);
			return;
		}
		// Without a bullet prefab, the raycast only serves to apply hits, so shots that don't
		// apply hits stop here.
		if (!applyHits)
		{
			return;
		}

		// Hits are sorted by distance. The nearest one that is neither part of the shooter nor on
		// the PlayerWall layer gets the hit, and the scan stops there.
		RaycastHit[] hits = Physics.RaycastAll(origin, direction, range, hitMask, QueryTriggerInteraction.Ignore);
		Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
		for (int i = 0; i < hits.Length; i++)
		{
			if (user != null && hits[i].collider.transform.IsChildOf(user.transform))
			{
				continue;
			}
			if (hits[i].collider.gameObject.layer == LayerMask.NameToLayer("PlayerWall"))
			{
				continue;
			}
			NotifyHit(user, hits[i].collider, hits[i]);
			break;
		}
	}

	private Vector3 MuzzlePoint(Transform aim)
	{
		if (muzzleFlash != null)
		{
			return muzzleFlash.transform.position;
		}
		if (muzzleLight != null)
		{
			return muzzleLight.transform.position;
		}
		// Without a flash or a light, the shot starts 0.45 units in front of the aim transform.
		return aim.position + aim.forward * 0.45f;
	}

	public void NotifyHit(WatchoutPlayerBase user, Collider other, RaycastHit hit)
	{
		// A public route to the overridable OnShotHit, which the raycast path uses.
		OnShotHit(user, other, hit);
	}

	/// <summary>
	/// Schaden nur vom Jäger an Versteckte. Überschreibbar für andere Gegenstände.
	/// </summary>
	protected virtual void OnShotHit(WatchoutPlayerBase user, Collider other, RaycastHit hit)
	{
		if (other == null || damage <= 0f)
		{
			return;
		}
		// Searching the parents lets hits on child colliders count for the player that owns them.
		WatchoutPlayerBase hitPlayer = other.GetComponentInParent<WatchoutPlayerBase>();
		if (hitPlayer == null || hitPlayer == user || hitPlayer.IsDead)
		{
			return;
		}
		// Only a hunter hitting a hider deals damage; every other pairing, and a null user, is
		// ignored.
		if (!(user is WatchoutPlayerHunter) || !(hitPlayer is WatchoutPlayerHider))
		{
			return;
		}
		hitPlayer.Hurt(damage, user);
	}

	private void FlashMuzzleLight()
	{
		if (muzzleLight == null)
		{
			return;
		}
		muzzleLight.enabled = true;
		if (_lightFlash != null)
		{
			StopCoroutine(_lightFlash);
		}
		_lightFlash = StartCoroutine(HideMuzzleLight());
	}

	private IEnumerator HideMuzzleLight()
	{
		yield return new WaitForSeconds(muzzleLightDuration);
		if (muzzleLight != null)
		{
			muzzleLight.enabled = false;
		}
		_lightFlash = null;
	}

	private void ConsumeShot()
	{
		// Does nothing without a magazine, and never takes the count below zero.
		if (magazineSize <= 0 || magazine <= 0)
		{
			return;
		}
		magazine -= 1;
	}

	// --- Reload ---

	private void TickReload()
	{
		_reloadTime += Time.deltaTime;

		// Ein einziges Wippen über die ganze Dauer, am Ende in Ruheposition
		float dip = ReloadDipAmount(_reloadTime / ReloadDuration);
		// The offsets scale with dip, so at the peak (0.5 s) the weapon sits 0.72 units lower and
		// is tilted 32° about X.
		transform.localPosition = RestPosition + new Vector3(0.03f, -0.72f, 0.08f) * dip;
		transform.localRotation = RestRotation * Quaternion.Euler(32f * dip, 8f * dip, -12f * dip);

		// Reserve ins Mag, sobald die Waffe ganz unten ist.
		if (!_reloadFilled && _reloadTime >= ReloadDip)
		{
			// Moves the reserve into the magazine at the lowest point of the dip.
			FillMagazine();
		}

		if (_reloadTime < ReloadDuration)
		{
			return;
		}
		FillMagazine();
		// Snapping back to rest and setting _reloadTime to -1 hands LateUpdate back to the base
		// motion.
		transform.localPosition = RestPosition;
		transform.localRotation = RestRotation;
		_reloadTime = -1f;
	}

	private static float ReloadDipAmount(float t)
	{
		t = Mathf.Clamp01(t);
		// A triangle rising from 0 to 1 at t=0.5 and back down, then smoothstep: t=0.4 gives a
		// triangle value of 0.8 and a dip of 0.896.
		float tri = t < 0.5f ? t / 0.5f : 1f - (t - 0.5f) / 0.5f;
		return tri * tri * (3f - 2f * tri); // glatte Hoch-runter-Kurve
	}

	private void FillMagazine()
	{
		if (_reloadFilled)
		{
			return;
		}
		// Takes only what fits and what the reserve holds: 12 rounds in a size-30 magazine with 10
		// in reserve become 22 rounds and 0 reserve.
		int needed = magazineSize - magazine;
		int taken = Mathf.Min(needed, reserve);
		if (taken > 0)
		{
			magazine += taken;
			reserve -= taken;
		}
		// The flag is set even when nothing was taken, so the later call at the end of the reload
		// adds nothing.
		_reloadFilled = true;
	}

	private void PlayReloadSound()
	{
		if (reloadSound == null || _shotSource == null)
		{
			return;
		}
		// The reload sound plays mostly 2D and overrides the blend left by the last shot.
		_shotSource.spatialBlend = 0.15f;
		_shotSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
		_shotSource.PlayOneShot(reloadSound);
	}
}
