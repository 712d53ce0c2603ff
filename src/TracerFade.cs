/*
 * Linearly fades the alpha of a LineRenderer's start and end colours from 1 to 0, then destroys
 * the whole game object; it does so at once if the object has no LineRenderer.
 */
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    // Fades a tracer LineRenderer out over DURATION seconds then deletes itself.
    internal class TracerFade : MonoBehaviour
    {
        private const float DURATION = 0.2f;

        private float _start;
        private LineRenderer _lr;

        private void Start()
        {
            _start = Time.time;
            _lr = GetComponent<LineRenderer>();
        }

        private void Update()
        {
            // Elapsed time as a fraction of DURATION: 0.1 s after Start gives t = 0.5, so both
            // ends get alpha 0.5.
            float t = (Time.time - _start) / DURATION;
            if (t >= 1f || _lr == null) { Destroy(gameObject); return; }
            Color c = _lr.startColor;
            Color e = _lr.endColor;
            c.a = 1f - t;
            e.a = 1f - t;
            _lr.startColor = c;
            _lr.endColor = e;
        }
    }
}
