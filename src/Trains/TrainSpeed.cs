/*
 * Keeps throttle values, which are multiples of a nominal speed, inside ±2 and turns NaN or
 * infinity into safe defaults.
 */
using System;
using System.Globalization;

namespace ValheimRailway.Trains
{
    internal static class TrainSpeed
    {
        internal const float MaximumThrottle = 2f;
        internal const float DefaultThrottle = 0.25f;
        private static readonly float[] Presets = { 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f };

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static float ClampThrottle(float value)
        {
            return IsFinite(value) ? Math.Max(-MaximumThrottle, Math.Min(MaximumThrottle, value)) : 0f;
        }

        /// <summary>
        /// For example, nominal 5 and value 12 give 2.4, which is clamped to 2 and returns 10.
        /// </summary>
        internal static float ClampSpeed(float value, float nominalSpeed)
        {
            if (!IsFinite(nominalSpeed) || nominalSpeed <= 0f)
                return 0f;
            return ClampThrottle(value / nominalSpeed) * nominalSpeed;
        }

        internal static bool TryParseThrottle(string text, out float throttle)
        {
            // Out-of-range text is rejected rather than clamped, and on failure throttle is 0.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out throttle) &&
                IsFinite(throttle) && throttle >= -MaximumThrottle && throttle <= MaximumThrottle)
                return true;
            throttle = 0f;
            return false;
        }

        /// <summary>
        /// A selection is always forward and lies in [0.25, 2]. Negative input becomes 0.25.
        /// </summary>
        internal static float Selection(float value)
        {
            return IsFinite(value) ? Math.Max(DefaultThrottle, Math.Min(MaximumThrottle, value)) : DefaultThrottle;
        }

        internal static float NextPreset(float current)
        {
            current = Selection(current);
            foreach (var preset in Presets)
                if (preset > current + 0.001f)
                    return preset;
            return DefaultThrottle;
        }
    }
}
