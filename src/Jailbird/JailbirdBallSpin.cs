using UnityEngine;

namespace GeneralModFixes.Fixes.Jailbird
{
    /// <summary>Spins the Jailbird's ball about its local up axis after a short delay, and eases it
    /// back to its rest rotation afterwards.</summary>
    internal sealed class JailbirdBallSpin
    {
        private enum Phase { Rest, Spinning, Returning }

        private const float SpinDelay = 0.5f;   // wait before the spin starts
        private const float SpinTime = 1.7f;    // duration of the spin
        private const float SpinEase = 0.18f;   // ease-in/out time of the spin
        private const float ReturnTime = 2.5f;  // back to rest after a spin
        private const float CancelReturnTime = 1.5f; // back to rest after a cancel
        private const float ReturnEase = 0.3f;
        /// <summary>
        /// A half turn. The sign sets the spin direction about the local up axis.
        /// </summary>
        private const float SpinAngle = -180f;

        private readonly Transform _ball;
        private readonly Quaternion _rest;
        private Phase _phase;
        private float _start;
        private float _from;
        private float _angle;
        private float _returnTime = ReturnTime;

        private JailbirdBallSpin(Transform ball)
        {
            _ball = ball;
            _rest = ball.localRotation; // the ball's starting local rotation, not identity
        }

        /// <summary>The child named Ball under a parent named JailbirdMain, or null if the item has none.</summary>
        public static JailbirdBallSpin Find(GameObject item)
        {
            foreach (var t in item.GetComponentsInChildren<Transform>(true))
                if (t.name == "Ball" && t.parent != null && t.parent.name == "JailbirdMain")
                    return new JailbirdBallSpin(t);
            return null;
        }

        /// <summary>
        /// _start lies in the future, so the angle holds during the delay. Starting from _angle
        /// lets a spin that begins mid-return carry on from where the ball is. A spin never ends on
        /// its own: the ball stays at SpinAngle until Return.
        /// </summary>
        public void Spin() { _phase = Phase.Spinning; _start = Time.time + SpinDelay; _from = _angle; }

        public void Return(bool cancelled = false)
        {
            // Set before the early exit, so a cancel at rest still picks the shorter time for the
            // next return.
            _returnTime = cancelled ? CancelReturnTime : ReturnTime;
            if (_phase == Phase.Rest && Mathf.Approximately(_angle, 0f)) return;
            _phase = Phase.Returning; _start = Time.time; _from = _angle;
        }

        public void Apply()
        {
            if (_ball == null) return;
            float t = Time.time - _start;
            switch (_phase)
            {
                case Phase.Spinning:
                    // During the delay t is negative, so the angle is left unchanged.
                    if (t >= 0) _angle = Mathf.Lerp(_from, SpinAngle, Eased(t, SpinTime, SpinEase));
                    break;
                case Phase.Returning:
                    _angle = Mathf.Lerp(_from, 0f, Eased(t, _returnTime, ReturnEase));
                    // Snaps to exactly 0 and switches to Rest once the return time has passed,
                    // ending any easing remainder.
                    if (t >= _returnTime) { _angle = 0f; _phase = Phase.Rest; }
                    break;
            }
            // Multiplying on the right turns about the ball's own local up, relative to its rest
            // rotation.
            _ball.localRotation = _rest * Quaternion.AngleAxis(_angle, Vector3.up);
        }

        // eased progress (0..1) over total: speeds up for ease seconds, cruises, then slows down for
        // ease seconds, reaching 1 at total exactly
        private static float Eased(float t, float total, float ease)
        {
            if (t <= 0f) return 0f;
            if (t >= total) return 1f;
            // Capped at half the total so the ease-in and ease-out never overlap.
            ease = Mathf.Min(ease, total * 0.5f);
            // Distance covered at full speed. The two ease phases each cover ease/2, so the whole
            // run is total − ease. For 1.7 s with 0.18 s eases, cruise is 1.52. At t = 0.18
            // progress is 0.09 / 1.52 ≈ 0.06.
            float cruise = total - ease;
            float distance;
            if (t < ease) distance = 0.5f * t * t / ease;                       // easing in
            else if (t < total - ease) distance = 0.5f * ease + (t - ease);     // cruising
            else { float left = total - t; distance = cruise - 0.5f * left * left / ease; } // easing out
            return Mathf.Clamp01(distance / cruise);
        }
    }
}
