using UnityEngine;

namespace ValsaFen
{
    /// <summary>
    /// Detects a brisk back-and-forth stroke and reports the direction of the
    /// return stroke as a burst direction.
    /// </summary>
    internal struct PrismShake
    {
        private const float SampleInterval = 0.045f;
        private const float StrokeWindow = 0.38f;
        private const float BurstCooldown = 0.85f;
        private const float MinimumSpeed = 0.9f;
        private const float MinimumStep = 0.043f;

        private bool sampled;
        private Vector3 previous, stroke;
        private float previousAt, strokeUntil, readyAt;

        internal bool Sample(Vector3 position, float now,
                             out Vector3 burstDirection)
        {
            burstDirection = Vector3.zero;
            float elapsed = now - previousAt;
            // Sample at a fixed interval so frame rate does not change what
            // counts as a brisk stroke, and do not join strokes across a long
            // gap or a sudden jump in position.
            if (sampled && elapsed < SampleInterval) return false;
            var delta = position - previous;
            previous = position; previousAt = now;
            // A gap over 0.18 or a jump over 0.6 (0.36 squared) only sets a new baseline and
            // clears any open stroke, so no burst can span it.
            if (!sampled || elapsed > 0.18f || delta.sqrMagnitude > 0.36f)
            {
                sampled = true; strokeUntil = 0f; return false;
            }
            // The step floor grows with the gap. At 0.045 the speed term is 0.0405, so the 0.043
            // floor applies; at 0.1 a step must reach 0.09.
            float minimumStep = Mathf.Max(MinimumStep, MinimumSpeed * elapsed);
            if (now < readyAt || delta.sqrMagnitude < minimumStep * minimumStep)
                return false;

            var outward = delta.normalized;
            // A dot product below -0.72 means the step turns back by roughly 136 degrees or more
            // from the stored stroke.
            if (now < strokeUntil && Vector3.Dot(stroke, outward) < -0.72f)
            {
                // Clearing the window means a new outward stroke is needed after the cooldown.
                readyAt = now + BurstCooldown; strokeUntil = 0f;
                burstDirection = outward; return true;
            }
            // Any other qualifying step becomes the new stroke and restarts the window.
            stroke = outward; strokeUntil = now + StrokeWindow;
            return false;
        }

        internal void ResetMotion() { sampled = false; strokeUntil = 0f; }
    }
}
