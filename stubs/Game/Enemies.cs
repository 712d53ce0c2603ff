// Stand-in for the game's enemies and level objects: Enemy, EnemyIdentifier(+Identifier), V2 with its NavMeshAgent
// and EnemyRevolver, Guttertank, DefaultReferenceManager, Glass, Breakable and Bonus.
using System.Runtime.CompilerServices;
using UnityEngine;

// What an enemy aims at.
public class EnemyTarget
{
    public Transform targetTransform;
}

public class Enemy : MonoBehaviour
{
    public float health = 10f;
    public bool parryable;
    public GroundCheck gc;

    public void KnockBack(Vector3 force)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.velocity += force;
    }

    private bool CanBeKnockedBack()
    {
        EnemyIdentifier eid = GetComponent<EnemyIdentifier>();
        Rigidbody rb = GetComponent<Rigidbody>();
        return (eid == null || !eid.dead) && (rb == null || !rb.isKinematic);
    }
}

public class EnemyIdentifier : MonoBehaviour
{
    public bool dead;
    public string hitter;
    public EnemyType enemyType;
    public EnemyTarget target;
    public float totalDamageModifier = 1f;

    // Host side: what hit it.
    public int Hits { get; private set; }
    public float DamageTaken { get; private set; }
    public string LastHitter { get; private set; }
    public GameObject LastSourceWeapon { get; private set; }
    public GameObject LastHitObject { get; private set; }
    public Vector3 LastForce { get; private set; }

    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f,
        GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false)
    {
        if (dead) return;
        Hits++;
        DamageTaken += multiplier;
        LastHitter = hitter;
        LastSourceWeapon = sourceWeapon;
        LastHitObject = target;
        LastForce = force;
        Enemy en = GetComponent<Enemy>();
        if (en == null) return;
        en.health -= multiplier;
        if (en.health <= 0f) { en.health = 0f; dead = true; }
    }
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;
}

// The agent V2 walks with (found by type name).
public class NavMeshAgent : Behaviour
{
}

public class EnemyRevolver : MonoBehaviour
{
    public GameObject bullet;
    public GameObject muzzleFlash;
    public GameObject primaryPrepare;
}

public class Guttertank : MonoBehaviour
{
    public Grenade rocket;
    public GameObject rocketPrepSound;
    public GameObject punchPrepSound;
}

public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager>
{
    public GameObject guttertank;
    public GameObject explosion;
    public GameObject projectile;
    public GameObject parryableFlash;
}

// The 1-4 boss: falls in (intro), lands, then strafes around the player and shoots; knocked out at knockOutHealth
// in its first phase (escaping), dead at 0. It drops spawnOnDeath either way.
public class V2 : MonoBehaviour
{
    public bool secondEncounter;
    public bool active;
    public bool inIntro = true;
    public bool firstPhase = true;
    public float knockOutHealth = 20f;
    public float movementSpeed = 10f;
    public SkinnedMeshRenderer smr;
    public Transform escapeTarget;
    public GameObject spawnOnDeath;
    public GameObject[] weapons;
    public GameObject dashJumpSound;
    public GameObject gunFlash;

    private bool escaping;
    private bool dead;
    /// <summary>
    /// Difficulty is fixed at 2 in this stub and nothing here changes it. The game takes it from
    /// the chosen difficulty setting.
    /// </summary>
    private int difficulty = 2;
    private bool introHitGround;

    private Rigidbody _rb;
    private Enemy _enemy;
    private EnemyIdentifier _eid;
    private float _landTime;
    private float _nextShot;
    private float _nextDodge;
    private float _side = 1f;

    // Host side.
    public bool Escaping => escaping;
    public bool Dead => dead;
    public bool IntroHitGround => introHitGround;
    public int Difficulty => difficulty;
    public int Shots { get; private set; }
    public int Dodges { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        _rb = GetComponent<Rigidbody>();
        _enemy = GetComponent<Enemy>();
        _eid = GetComponent<EnemyIdentifier>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (dead) return;
        if (_eid != null && _eid.dead)
        {
            dead = true;
            active = false;
            DropPickup();
            return;
        }
        if (inIntro)
        {
            if (!introHitGround && _enemy.gc != null && _enemy.gc.onGround) { introHitGround = true; _landTime = Time.time; }
            if (introHitGround && Time.time - _landTime >= 0.8f)
            {
                inIntro = false;
                active = true;
                _nextShot = Time.time + 1f;
                _nextDodge = Time.time + 3f;
            }
            return;
        }
        if (escaping) return;
        if (firstPhase && _enemy.health <= knockOutHealth)
        {
            escaping = true;
            active = false;
            DropPickup();
            return;
        }
        if (!active) return;
        if (Time.time >= _nextShot) { _nextShot = Time.time + 1.5f; Shoot(); }
        if (Time.time >= _nextDodge) { _nextDodge = Time.time + 3f; Dodge(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (_rb == null || dead) return;
        if (escaping)
        {
            if (escapeTarget == null) return;
            Vector3 to = escapeTarget.position - transform.position;
            if (to.magnitude < 1f) { gameObject.SetActive(false); return; }
            _rb.velocity = to.normalized * movementSpeed * 2f;
            return;
        }
        NewMovement nm = NewMovement.Instance;
        if (!active || inIntro || nm == null) return;
        Vector3 toPlayer = nm.transform.position - transform.position;
        toPlayer.y = 0f;
        float dist = toPlayer.magnitude;
        if (dist < 0.01f) return;
        Vector3 dir = toPlayer / dist;
        Vector3 side = Vector3.Cross(Vector3.up, dir) * _side;
        Vector3 want = (side + dir * Mathf.Clamp((dist - 12f) / 6f, -1f, 1f)).normalized * movementSpeed;
        _rb.velocity = new Vector3(want.x, _rb.velocity.y, want.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        NewMovement nm = NewMovement.Instance;
        if (!active || nm == null) return;
        Vector3 toPlayer = nm.transform.position - transform.position;
        toPlayer.y = 0f;
        if (toPlayer.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Dodge()
    {
        Dodges++;
        _side = -_side;
        if (_rb != null) _rb.velocity += transform.right * _side * 15f;
        if (dashJumpSound != null) Instantiate(dashJumpSound, transform.position, transform.rotation);
    }

    private void Shoot()
    {
        EnemyRevolver rev = weapons != null && weapons.Length > 0 && weapons[0] != null ? weapons[0].GetComponent<EnemyRevolver>() : null;
        PlayerTracker pt = PlayerTracker.Instance;
        if (rev == null || rev.bullet == null || pt == null) return;
        Vector3 from = rev.transform.position;
        Vector3 aim = pt.PredictPlayerPosition(0.2f, true) - from;
        Projectile p = Instantiate(rev.bullet, from, Quaternion.LookRotation(aim)).GetComponent<Projectile>();
        if (p != null && _eid != null)
        {
            p.safeEnemyType = _eid.enemyType;
            p.target = _eid.target;
        }
        if (rev.muzzleFlash != null) Instantiate(rev.muzzleFlash, from, Quaternion.LookRotation(aim));
        Shots++;
    }

    private void DropPickup()
    {
        if (spawnOnDeath == null || spawnOnDeath.activeSelf) return;
        spawnOnDeath.transform.position = transform.position;
        spawnOnDeath.SetActive(true);
    }
}

public class Glass : MonoBehaviour
{
    public bool broken;

    public void Shatter()
    {
        if (broken) return;
        broken = true;
        foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = false;
        foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
    }
}

public class Breakable : MonoBehaviour
{
    public bool broken;
    public bool unbreakable;
    public bool precisionOnly;
    public bool specialCaseOnly;
    public bool knuckleBlasterIgnoreDurability;
    public bool weak = true;
    public float durability = 1f;

    public void Break(float damage = 1f)
    {
        if (broken || unbreakable) return;
        durability -= damage;
        if (durability > 0f && !weak) return;
        broken = true;
        gameObject.SetActive(false);
    }
}

public class Bonus : MonoBehaviour
{
    private GameObject breakEffect;

    // Host side.
    public GameObject BreakEffect => breakEffect;

    internal void Setup(GameObject effect) { breakEffect = effect; }
}
