/*
 * Throws a saw that runs through three states each frame and reports back when it is caught. Spawn
 * builds the object, its scaled visual and an optional looping 3D sound, then launches it at
 * damage multiplier 1 and records it as the active saw. Update spins the visual and moves the saw
 * outward until an enemy in radius stops it or range runs out, grinds that enemy on a timer, then
 * homes on the left hand or camera. TryPunch relaunches only the active saw, and only while it
 * returns. Catch and OnDestroy both call Return, which tells the owner once.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// The Sawed-On's thrown chainsaw: flies out along the aim, grinds the first enemy it touches
    /// in place, then flies back to the left hand and is caught. A Feedbacker punch near the
    /// returning saw sends it out again, harder.
    /// </summary>
    internal class ThrownChainsaw : MonoBehaviour
    {
        /// <summary>
        /// Update checks these in order within one frame, so a state change made earlier in the
        /// frame is acted on later in that same frame.
        /// </summary>
        private enum State { Out, Grind, Back }

        /// <summary>
        /// Holds only the most recently spawned saw, so TryPunch can reach no other.
        /// </summary>
        private static ThrownChainsaw _active;

        private RobloxRifle _owner;
        private GameObject _sourceWeapon;
        private Transform _visual;
        private State _state;
        private Vector3 _dir;
        /// <summary>
        /// _travelled is the distance of the current outward leg, reset by each Launch; _damageMul
        /// is 1 for a throw and the punch multiplier after a punch; _spin is accumulated degrees.
        /// </summary>
        private float _travelled, _damageMul = 1f, _grindEnd, _nextTick, _spin;
        private EnemyIdentifier _target;
        private Collider _targetCol;
        /// <summary>
        /// Makes Return run once, though both Catch and OnDestroy call it.
        /// </summary>
        private bool _caught;

        public static void Spawn(RobloxRifle owner, Vector3 position, Vector3 direction, Material source,
            AudioClip sawLoop, AudioMixerGroup mixerGroup, GameObject sourceWeapon)
        {
            var p = Plugin.Instance;
            var go = new GameObject("RobloxThrownChainsaw");
            go.transform.position = position;
            var saw = go.AddComponent<ThrownChainsaw>();
            saw._owner = owner;
            saw._sourceWeapon = sourceWeapon;
            saw._visual = Chainsaw.Create(go.transform, 0, source, centered: true).transform;
            saw._visual.localScale = Vector3.one * p.SOThrownWorldPerStud.Value;
            if (sawLoop != null)
            {
                var aud = go.AddComponent<AudioSource>();
                aud.clip = sawLoop;
                aud.loop = true;
                aud.spatialBlend = 1f;
                aud.outputAudioMixerGroup = mixerGroup;
                aud.Play();
            }
            saw.Launch(direction, 1f);
            _active = saw;
        }

        /// <summary>A Feedbacker punch: a returning saw within SOPunchRange of the camera goes out again.</summary>
        public static void TryPunch()
        {
            var saw = _active;
            var cam = ViewAnim.CamTransform();
            if (saw == null || saw._state != State.Back || cam == null) return;
            var p = Plugin.Instance;
            if (Vector3.Distance(saw.transform.position, cam.position) > p.SOPunchRange.Value) return;
            saw.Launch(cam.forward, p.SOPunchDamageMultiplier.Value);
        }

        private void Launch(Vector3 direction, float damageMul)
        {
            // A near-zero direction would give LookRotation nothing to face, so world forward is
            // used instead.
            _dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            transform.rotation = Quaternion.LookRotation(_dir);
            _state = State.Out;
            _travelled = 0f;
            _damageMul = damageMul;
            // A punched saw forgets its old target and must find one again before grinding.
            _target = null;
        }

        private void Update()
        {
            var p = Plugin.Instance;
            float dt = Time.deltaTime;
            _spin += p.SOThrownSpin.Value * dt;
            _visual.localRotation = Quaternion.AngleAxis(_spin, Vector3.up);
            float speed = p.SOThrowSpeed.Value;

            if (_state == State.Out)
            {
                transform.position += _dir * (speed * dt);
                _travelled += speed * dt;
                if (FindEnemy(p.SOThrowRadius.Value))
                {
                    _state = State.Grind;
                    _grindEnd = Time.time + p.SOGrindTime.Value;
                    // With SOGrindTime 1.5 and SOTick 0.25, cuts land near 0, 0.25 … 1.25 s, about
                    // six, since the end check runs before the tick check.
                    _nextTick = Time.time; // the first cut lands at once
                }
                else if (_travelled >= p.SOThrowRange.Value) _state = State.Back;
            }
            if (_state == State.Grind)
            {
                if (_target == null || _target.dead || Time.time >= _grindEnd) _state = State.Back;
                else if (Time.time >= _nextTick)
                {
                    // The 0.03 s floor stops a zero SOTick from cutting every frame.
                    _nextTick = Time.time + Mathf.Max(0.03f, p.SOTick.Value);
                    var hitObj = _targetCol != null ? _targetCol.gameObject : _target.gameObject;
                    // The hit point is the spot on the collider's bounds nearest the saw, else the
                    // enemy's own position.
                    var point = _targetCol != null ? _targetCol.bounds.ClosestPoint(transform.position) : _target.transform.position;
                    _target.hitter = "chainsawzone";
                    _target.DeliverDamage(hitObj, _dir * 2000f, point, p.SOThrowDamagePerTick.Value * _damageMul,
                        false, 0f, _sourceWeapon, false, false);
                }
            }
            if (_state == State.Back)
            {
                // Back to the left hand, or to the camera when the arm can't say where it is.
                var cam = ViewAnim.CamTransform();
                var arm = RobloxArm.ActiveArm;
                Vector3 hand;
                if (arm == null || !arm.TryGetHandWorld(out hand))
                {
                    // With neither a hand nor a camera, the saw waits in place this frame.
                    if (cam == null) return;
                    hand = cam.position;
                }
                var to = hand - transform.position;
                // The return runs 1.3 times the outward speed.
                float step = speed * 1.3f * dt;
                // Catching within one step or 0.5 units, whichever is larger, keeps the saw from
                // overshooting and circling the hand.
                if (to.magnitude <= Mathf.Max(step, 0.5f)) { Catch(); return; }
                _dir = to.normalized;
                transform.position += _dir * step;
            }
        }

        // The first living enemy within radius: through an EnemyIdentifierIdentifier on the
        // collider, else an EnemyIdentifier above it.
        private bool FindEnemy(float radius)
        {
            // Mask -1 and Collide include every layer and trigger colliders; the first match in
            // array order wins, not the nearest.
            foreach (var c in Physics.OverlapSphere(transform.position, radius, -1, QueryTriggerInteraction.Collide))
            {
                if (c == null) continue;
                EnemyIdentifier eid = null;
                var eii = c.GetComponent<EnemyIdentifierIdentifier>();
                if (eii != null) eid = eii.eid;
                if (eid == null) eid = c.GetComponentInParent<EnemyIdentifier>();
                if (eid == null || eid.dead) continue;
                _target = eid;
                _targetCol = c;
                return true;
            }
            return false;
        }

        private void Catch()
        {
            // The later OnDestroy call to Return is stopped by _caught.
            Return();
            Destroy(gameObject);
        }

        private void Return()
        {
            if (_caught) return;
            _caught = true;
            if (_owner != null) _owner.OnSawCaught();
            else RobloxRifle.SawInHand = true; // the rifle is gone: just free the saw
        }

        private void OnDestroy()
        {
            // A saw destroyed in flight (a scene change) still counts as back in the hand.
            Return();
            // Clears only if still active, so destroying an older saw leaves a newer one reachable
            // by TryPunch.
            if (_active == this) _active = null;
        }
    }
}
