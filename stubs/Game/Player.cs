// Stand-in for the game's player side: NewMovement, CameraController, InputManager and its input source,
// WeaponCharges, TimeController, PlayerTracker, the Punch arms and the ItemIdentifier they pick up.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class NewMovement : MonoSingleton<NewMovement>
{
    public Rigidbody rb;
    public GroundCheck gc;
    public int hp = 100;
    public bool dead;

    protected override void Awake()
    {
        base.Awake();
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    // Plain ground friction: horizontal speed fades while standing on the floor.
    private void FixedUpdate()
    {
        if (rb == null || gc == null || !gc.onGround || rb.velocity.y > 0.01f) return;
        Vector3 v = rb.velocity;
        rb.velocity = new Vector3(v.x * 0.85f, v.y, v.z * 0.85f);
    }

    public void Launch(Vector3 direction, float strength, bool ignoreMass = false)
    {
        rb.velocity = direction * strength;
    }

    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false, bool instablack = false, float hardDamageMultiplier = 0.35f)
    {
        if (dead) return;
        hp -= damage;
        if (hp <= 0) { hp = 0; dead = true; }
    }

    public void GetHealth(int health, bool silent, bool fromExplosion = false, bool bloodsplatter = true)
    {
        if (dead) return;
        hp = Mathf.Min(100, hp + health);
    }
}

public class CameraController : MonoSingleton<CameraController>
{
    public void CameraShake(float shakeAmount)
    {
        GameHost.LastCameraShake = shakeAmount;
        GameHost.CameraShakes++;
    }
}

// One button of the input source. The host presses it; WasPerformedThisFrame holds during the frame after the press.
public class InputButton
{
    private bool _held;
    private int _performedFrame = -1;
    private int _tapUntilFrame = -1;

    public bool IsPressed => _held || Time.frameCount <= _tapUntilFrame;
    public bool WasPerformedThisFrame => Time.frameCount == _performedFrame;

    // Host side: press and hold.
    public void Down()
    {
        if (!IsPressed) _performedFrame = Time.frameCount + 1;
        _held = true;
    }

    // Host side: release.
    public void Up() { _held = false; _tapUntilFrame = -1; }

    // Host side: press for the next frame only.
    public void Tap()
    {
        if (!IsPressed) _performedFrame = Time.frameCount + 1;
        _tapUntilFrame = Time.frameCount + 1;
    }
}

// The input source: one set of buttons for the whole run (it survives scene loads).
public class GameInput
{
    public static readonly GameInput Shared = new GameInput();

    public readonly InputButton Fire1 = new InputButton();
    public readonly InputButton Fire2 = new InputButton();
    public readonly InputButton Punch = new InputButton();
}

public class InputManager : MonoSingleton<InputManager>
{
    /// <summary>
    /// The input source is one shared set of buttons that only the host presses through Down, Up
    /// and Tap. The game's input source reads the player's devices instead.
    /// </summary>
    public GameInput InputSource => GameInput.Shared;
}

public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float rev1charge = 400f;
    public float raicharge = 5f;

    private void Update()
    {
        rev1charge = Mathf.Min(400f, rev1charge + 50f * Time.deltaTime);
        raicharge = Mathf.Min(5f, raicharge + 1.25f * Time.deltaTime);
    }
}

public class TimeController : MonoSingleton<TimeController>
{
    public void ParryFlash() { GameHost.ParryFlashes++; }
}

public class PlayerTracker : MonoSingleton<PlayerTracker>
{
    public Vector3 PredictPlayerPosition(float time, bool aimAtHead = false)
    {
        NewMovement nm = NewMovement.Instance;
        if (nm == null) return transform.position;
        Vector3 vel = nm.rb != null ? nm.rb.velocity : Vector3.zero;
        return nm.transform.position + vel * time + (aimAtHead ? Vector3.up * 0.5f : Vector3.zero);
    }
}

public class ItemIdentifier : MonoBehaviour
{
    public ItemType itemType;
}

// An arm. On the Punch button's performed frame it punches: PunchStart, ActiveStart (parry, pick up or let go),
// BlastCheck (red arm), ActiveEnd, PunchEnd over 0.35 s. heldAction follows the button's hold.
public class Punch : MonoBehaviour
{
    public FistType type;
    public bool holding;
    public ItemIdentifier heldItem;
    public AudioSource heavyHit;
    public AudioSource normalHit;

    private InputAction heldAction;
    private bool holdingInput;
    private AudioSource aud;

    private float _start = -1f;
    private int _stage;
    private float _activeEndTime, _punchEndTime;

    // Host side: what the arm did.
    public int Punches { get; private set; }
    public int ParryCount { get; private set; }
    public int Blasts { get; private set; }
    public InputAction HeldAction => heldAction;

    private void Awake()
    {
        if (heldAction == null) heldAction = new InputAction("Punch");
        aud = GetComponent<AudioSource>();
    }

    private void Update()
    {
        InputButton button = GameInput.Shared.Punch;
        heldAction.SetPressed(button.IsPressed);
        if (!button.IsPressed) holdingInput = false;
        if (button.WasPerformedThisFrame && _stage == 0)
        {
            holdingInput = true;
            _start = Time.time;
            _stage = 1;
            PunchStart();
        }
        if (_stage == 0) return;
        float t = Time.time - _start;
        if (_stage == 1 && t >= 0.05f) { _stage = 2; ActiveStart(); }
        if (_stage == 2 && t >= 0.15f) { _stage = 3; if (type == FistType.VF1) BlastCheck(); }
        if (_stage == 3 && t >= 0.2f) { _stage = 4; ActiveEnd(); }
        if (_stage == 4 && t >= 0.35f) { _stage = 0; PunchEnd(); }
    }

    private void OnDisable() { _stage = 0; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PunchStart()
    {
        Punches++;
        if (aud != null) aud.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActiveStart()
    {
        Transform cam = CameraController.Instance != null ? CameraController.Instance.transform : transform;
        foreach (Enemy en in FindObjectsOfType<Enemy>())
        {
            if (!en.parryable) continue;
            Vector3 to = en.transform.position - cam.position;
            if (to.magnitude > 4f || Vector3.Angle(cam.forward, to) > 70f) continue;
            en.parryable = false;
            Parry();
            break;
        }
        if (holding)
        {
            // A punch while holding lets the item go where it is.
            heldItem.transform.SetParent(null, true);
            foreach (Collider c in heldItem.GetComponentsInChildren<Collider>()) c.enabled = true;
            holding = false;
            heldItem = null;
            return;
        }
        foreach (ItemIdentifier item in FindObjectsOfType<ItemIdentifier>())
        {
            if (Vector3.Distance(item.transform.position, cam.position) > 3f) continue;
            holding = true;
            heldItem = item;
            foreach (Collider c in item.GetComponentsInChildren<Collider>()) c.enabled = false;
            item.transform.SetParent(transform, false);
            item.transform.localPosition = new Vector3(0f, -0.1f, 0.5f);
            break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BlastCheck()
    {
        if (!holdingInput) return;
        holdingInput = false;
        Blasts++;
        DefaultReferenceManager drm = DefaultReferenceManager.Instance;
        Transform cam = CameraController.Instance != null ? CameraController.Instance.transform : transform;
        if (drm != null && drm.explosion != null) Instantiate(drm.explosion, cam.position + cam.forward * 2f, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActiveEnd() { _activeEndTime = Time.time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PunchEnd() { _punchEndTime = Time.time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Parry()
    {
        ParryCount++;
        GameHost.Parries++;
    }
}
