// Stand-in for the game's weapons: GunControl, Revolver, Shotgun, Nailgun, Railcannon and what they fire
// (RevolverBeam, Coin, Grenade, Projectile, Explosion, Harpoon). Each weapon fires its own plain shot while enabled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// GunControl finds a weapon in allWeapons by reading the Revolver, Shotgun, Nailgun or Railcannon
/// component on each object, then deactivates the previous weapon and activates the match. Each
/// weapon's Update fires from the CameraController transform when GameInput's Fire1 allows it and
/// GunControl is missing or activated. A shot instantiates the weapon's prefab, sets sourceWeapon
/// on the spawned object, and adds one to Shots. The railcannon fires only when
/// WeaponCharges.raicharge is at least 5, and it resets that charge to zero.
/// </summary>
public class GunControl : MonoSingleton<GunControl>
{
    public GameObject currentWeapon;
    public bool activated = true;
    public List<GameObject> allWeapons = new List<GameObject>();

    // Host side: shows the weapon of that kind ("revolver", "shotgun", "nailgun", "railcannon"), variation and alt flag.
    public GameObject SwitchWeapon(string kind, int variation, bool alt = false)
    {
        GameObject found = allWeapons.Find(w => Matches(w, kind, variation, alt));
        if (found == null) return null;
        if (currentWeapon != null && currentWeapon != found) currentWeapon.SetActive(false);
        currentWeapon = found;
        found.SetActive(true);
        return found;
    }

    private static bool Matches(GameObject w, string kind, int variation, bool alt)
    {
        switch ((kind ?? "").ToLowerInvariant())
        {
            case "revolver":
                Revolver r = w.GetComponent<Revolver>();
                return r != null && r.gunVariation == variation && r.altVersion == alt;
            case "shotgun":
                Shotgun s = w.GetComponent<Shotgun>();
                return s != null && s.variation == variation;
            case "nailgun":
                Nailgun n = w.GetComponent<Nailgun>();
                return n != null && n.variation == variation && n.altVersion == alt;
            case "railcannon":
                Railcannon c = w.GetComponent<Railcannon>();
                return c != null && c.variation == variation;
        }
        return false;
    }

    // The camera the weapons shoot from.
    internal static Transform Cam => CameraController.Instance != null ? CameraController.Instance.transform : null;

    internal static bool CanFire(GunControl gc) => gc == null || gc.activated;
}

public class Revolver : MonoBehaviour
{
    public int gunVariation;
    public bool altVersion;
    public GunControl gc;
    public GameObject revolverBeam;
    public GameObject revolverBeamSuper;
    public AudioClip[] gunShots;
    public AudioClip chargingSound;
    public AudioClip chargedSound;
    public AudioClip superGunSound;
    public GameObject coin;

    private AudioSource _aud;
    private float _drawTime;

    // Host side: shots fired by the revolver itself.
    public int Shots { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        _aud = GetComponent<AudioSource>();
        _drawTime = Time.time;
    }

    private void Update()
    {
        Transform cam = GunControl.Cam;
        if (cam == null || !GunControl.CanFire(gc) || !GameInput.Shared.Fire1.WasPerformedThisFrame) return;
        GameObject beam = Instantiate(revolverBeam, cam.position, cam.rotation);
        RevolverBeam rb = beam.GetComponent<RevolverBeam>();
        rb.sourceWeapon = gameObject;
        rb.gunVariation = gunVariation;
        if (_aud != null && gunShots != null && gunShots.Length > 0) _aud.PlayOneShot(gunShots[0]);
        Shots++;
    }
}

public class Shotgun : MonoBehaviour
{
    public int variation;
    public GameObject grenade;
    public GameObject bullet;
    public GameObject explosion;
    public float spread = 10f;
    public AudioClip shootSound;
    public AudioClip pump1sound;
    public AudioClip pump2sound;

    private GameObject pumpChargeSound;
    private AudioClip environmentalSawSound;
    private AudioClip chainsawBroken;
    private AudioSource _aud;

    // Host side: shots fired by the shotgun itself.
    public int Shots { get; private set; }

    internal void Setup(GameObject pumpCharge, AudioClip saw, AudioClip broken)
    {
        pumpChargeSound = pumpCharge;
        environmentalSawSound = saw;
        chainsawBroken = broken;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { _aud = GetComponent<AudioSource>(); }

    private void Update()
    {
        Transform cam = GunControl.Cam;
        if (cam == null || !GunControl.CanFire(GunControl.Instance) || !GameInput.Shared.Fire1.WasPerformedThisFrame) return;
        for (int i = 0; i < 12; i++)
        {
            GameObject pellet = Instantiate(bullet, cam.position, cam.rotation);
            pellet.transform.Rotate(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f);
            Projectile p = pellet.GetComponent<Projectile>();
            p.sourceWeapon = gameObject;
            p.weaponType = "shotgun" + variation;
        }
        if (_aud != null) _aud.PlayOneShot(shootSound);
        Shots++;
    }
}

public class Nailgun : MonoBehaviour
{
    public int variation;
    public bool altVersion;
    public AudioClip snapSound;

    private GameObject _nail;
    private float _next;

    // Host side: nails fired by the nailgun itself.
    public int Shots { get; private set; }

    internal void Setup(GameObject nail) { _nail = nail; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { _next = Time.time; }

    private void Update()
    {
        Transform cam = GunControl.Cam;
        if (cam == null || !GunControl.CanFire(GunControl.Instance) || !GameInput.Shared.Fire1.IsPressed || Time.time < _next) return;
        _next = Time.time + 0.1f;
        Projectile p = Instantiate(_nail, cam.position + cam.forward * 0.5f, cam.rotation).GetComponent<Projectile>();
        p.sourceWeapon = gameObject;
        p.weaponType = "nailgun" + variation;
        Shots++;
    }
}

public class Railcannon : MonoBehaviour
{
    public int variation;

    private GameObject _beam;
    private GameObject _harpoon;
    private float _enabledAt;

    // Host side: shots fired by the railcannon itself.
    public int Shots { get; private set; }

    internal void Setup(GameObject beam, GameObject harpoon) { _beam = beam; _harpoon = harpoon; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { _enabledAt = Time.time; }

    private void Update()
    {
        WeaponCharges wc = WeaponCharges.Instance;
        if (wc == null || GunControl.Cam == null || !GunControl.CanFire(GunControl.Instance)) return;
        if (!GameInput.Shared.Fire1.WasPerformedThisFrame || wc.raicharge < 5f) return;
        wc.raicharge = 0f;
        Shoot();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Shoot()
    {
        Transform cam = GunControl.Cam;
        Shots++;
        if (variation == 1)
        {
            Harpoon h = Instantiate(_harpoon, cam.position + cam.forward, cam.rotation).GetComponent<Harpoon>();
            h.drill = true;
            h.sourceWeapon = gameObject;
            return;
        }
        RevolverBeam b = Instantiate(_beam, cam.position, cam.rotation).GetComponent<RevolverBeam>();
        b.sourceWeapon = gameObject;
        if (CameraController.Instance != null) CameraController.Instance.CameraShake(1f);
    }
}

// The screwdriver: flies forward, sticks in the enemy collider it reaches and drills it a while.
public class Harpoon : MonoBehaviour
{
    public bool drill;
    public GameObject sourceWeapon;
    public float speed = 80f;

    private Component target;
    private bool drilling;
    private float _drillEnd;
    private float _nextTick;

    // Host side.
    public Component Target => target;
    public bool Drilling => drilling;

    private void Update()
    {
        if ((object)target == null)
        {
            Vector3 from = transform.position;
            Vector3 to = from + transform.forward * speed * Time.deltaTime;
            int mask = (1 << Layers.Enemies) | (1 << Layers.BigEnemies) | (1 << Layers.EnemyLimbs);
            if (Physics.Linecast(from, to, out RaycastHit hit, mask, QueryTriggerInteraction.Collide))
            {
                transform.position = hit.point;
                OnTriggerEnter(hit.collider);
            }
            else transform.position = to;
            return;
        }
        if (!drilling) return;
        if (target == null || Time.time >= _drillEnd)
        {
            drilling = false;
            Destroy(gameObject, 1f);
            return;
        }
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + 0.25f;
        EnemyIdentifier eid = Eid();
        if (eid != null) eid.DeliverDamage(target.gameObject, Vector3.zero, transform.position, 0.05f, false, 0f, sourceWeapon, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if ((object)target != null || other == null) return;
        EnemyIdentifierIdentifier eii = other.GetComponent<EnemyIdentifierIdentifier>();
        EnemyIdentifier eid = eii != null ? eii.eid : other.GetComponentInParent<EnemyIdentifier>();
        if (eid == null || eid.dead) return;
        target = eii != null ? eii : (Component)eid;
        transform.SetParent(other.transform, true);
        if (drill)
        {
            drilling = true;
            _drillEnd = Time.time + 2f;
            _nextTick = Time.time;
        }
        else eid.DeliverDamage(other.gameObject, transform.forward * 1000f, transform.position, 1f, false, 0f, sourceWeapon, false, false);
    }

    private EnemyIdentifier Eid() => target is EnemyIdentifierIdentifier eii ? eii.eid : target as EnemyIdentifier;
}

public class RevolverBeam : MonoBehaviour
{
    public float damage = 1f;
    public GameObject sourceWeapon;
    public Vector3 alternateStartPoint;
    public int gunVariation;
    public int ricochetAmount;
}

public class Coin : MonoBehaviour
{
    public Rigidbody rb;
    public GameObject sourceWeapon;

    // Plain ground friction, as the player's: a landed coin slides to a stop.
    private void FixedUpdate()
    {
        if (rb == null || rb.velocity.y > 0.01f || !Physics.Raycast(transform.position, Vector3.down, 0.2f,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)) return;
        Vector3 v = rb.velocity;
        rb.velocity = new Vector3(v.x * 0.85f, v.y, v.z * 0.85f);
    }
}

// A thrown grenade, or a rocket (flies forward at rocketSpeed).
public class Grenade : MonoBehaviour
{
    public bool rocket;
    public bool enemy;
    public EnemyIdentifier originEnemy;
    public List<EnemyType> ignoreEnemyType = new List<EnemyType>();
    public GameObject sourceWeapon;
    public float rocketSpeed = 40f;
    public float totalDamageMultiplier = 1f;

    private void Update()
    {
        if (rocket) transform.position += transform.forward * rocketSpeed * Time.deltaTime;
    }
}

// A bullet, pellet or nail: flies forward; an enemy one hurts the player when it comes within 1 m.
public class Projectile : MonoBehaviour
{
    public float speed = 60f;
    public EnemyType safeEnemyType;
    public EnemyTarget target;
    public float damage = 10f;
    public bool unparryable;
    public bool undeflectable;
    public string weaponType;
    public GameObject sourceWeapon;
    public bool friendly;

    // Host side: whether it hit the player.
    public bool HitPlayer { get; private set; }

    private void Update()
    {
        transform.position += transform.forward * speed * Time.deltaTime;
        if (friendly) return;
        NewMovement nm = NewMovement.Instance;
        if (nm == null || Vector3.Distance(transform.position, nm.transform.position + Vector3.up * 0.5f) > 1f) return;
        HitPlayer = true;
        nm.GetHurt(Mathf.RoundToInt(damage), true, 1f, false, false, 0.35f);
        Destroy(gameObject);
    }
}

public class Explosion : MonoBehaviour
{
    public bool harmless;
    public GameObject sourceWeapon;
    public float enemyDamageMultiplier = 1f;
    public float maxSize = 5f;
    public float damage = 25f;
}
