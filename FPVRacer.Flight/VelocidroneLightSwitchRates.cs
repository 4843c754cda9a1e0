/*
 * Builds a preset RateConfig with extendedVersion 2, so ApplyTo copies its gains, d-min values and
 * throttle settings onto a flight controller. Rates stay null, so the controller keeps its current
 * rate profile.
 */
namespace FPVRacer.Flight
{
    /// <summary>
    /// Light-switch rate and gain preset.
    /// </summary>
    public static class VelocidroneLightSwitchRates
    {
        /// <summary>
        /// Each call returns a new instance, so callers can edit or save it without changing later
        /// presets.
        /// </summary>
        public static RateConfig Create() => new RateConfig
        {
            extendedVersion = 2,
            rollP       = 31f,
            pitchP      = 32f,
            yawP        = 31f,
            rollI       = 45f,
            pitchI      = 45f,
            yawI        = 45f,
            rollD       = 35f,
            pitchD      = 35f,
            yawD        = 0f,
            rollF       = 90f,
            pitchF      = 90f,
            yawF        = 90f,
            dMinRoll    = 25f,
            dMinPitch   = 25f,
            dMinYaw     = 20f,
            throttleLimitType    = ThrottleLimitType.Scale,
            throttleLimitPercent = 80f,
            motorOutputLimitPercent = 100f,
            thrMid   = 0.5f,
            thrExpo  = 0f,
        };
    }
}
