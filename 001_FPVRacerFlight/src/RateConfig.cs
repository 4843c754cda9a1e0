namespace FPVRacer.Flight
{
    /// <summary>
    /// Rates computation algorithm.
    /// Maps to Betaflight's rates_type CLI setting.
    /// </summary>
    public enum RatesType
    {
        /// <summary>
        /// Numeric values are fixed to match the rates_type setting, so reordering or renumbering
        /// breaks that mapping.
        /// </summary>
        Betaflight = 0,
        Raceflight = 1,
        KISS = 2,
        Actual = 3,
        Quick = 4,
    }

    /// <summary>
    /// Throttle limiting behavior when motors saturate.
    /// </summary>
    public enum ThrottleLimitType
    {
        /// <summary>
        /// Off and Clip both leave the output capped at a limit, while Scale reduces authority
        /// instead.
        /// </summary>
        Off = 0,     // No limiting — motors clip
        Scale = 1,   // Scale authority down when saturating
        Clip = 2,    // Clip at limit
    }

    /// <summary>
    /// Flight mode controlling level-correction behavior.
    /// </summary>
    public enum FlightMode
    {
        Acro = 0,    // Pure rate mode — no level correction
        Angle = 1,   // Level-hold mode — angle PID targets level attitude
    }
}
