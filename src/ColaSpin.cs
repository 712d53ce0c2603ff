/*
 * Spins a thrown cola around a random axis tilted slightly off X, at the configured speed in
 * degrees per second, starting from a random angle. Once its rigidbody is non-kinematic and slower
 * than 2 units per second (squared speed under 4), the spin winds down to zero. Init must supply
 * the body, or the spin never slows.
 */
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 던진 콜라의 착지 전까지 비스듬하고 불규칙한 3D 회전.
    /// </summary>
    internal class ColaSpin : MonoBehaviour
    {
        private Rigidbody _rb;
        private float _speed;
        private Vector3 _axis;

        public void Init(Rigidbody rb)
        {
            _rb = rb;
            _speed = Plugin.Instance.MColaSpinSpeed.Value;
            // X축 기준으로 살짝 비스듬한 회전축
            _axis = new Vector3(
                1f,
                Random.Range(-0.25f, 0.25f),
                Random.Range(-0.15f, 0.15f)).normalized;
            transform.localRotation = Quaternion.AngleAxis(Random.Range(0f, 360f), _axis);
        }

        private void Update()
        {
            if (_rb != null && !_rb.isKinematic &&
                _rb.velocity.sqrMagnitude < 4f)
            {
                _speed = Mathf.MoveTowards(_speed, 0f, Time.deltaTime * 2000f); // ~1s 감속
            }
            if (_speed > 0f)
                transform.Rotate(_axis, _speed * Time.deltaTime, Space.Self);
        }
    }
}
