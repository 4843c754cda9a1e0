using System;
using System.IO;
using FPVRacer.Physics;
using UnityEngine;

namespace FPVRacer.Flight
{
    /// <summary>
    /// Saved rate/PID profile of the flight controller (JSON via JsonUtility). rates holds the
    /// rates themselves and may be null; the gains, d-min values, throttle limit, motor output
    /// limit and throttle curve apply only when extendedVersion is above 0.
    /// </summary>
    [Serializable]
    public class RateConfig
    {
        public int extendedVersion;
        public RateProfile rates;
        public float rollP, pitchP, yawP;
        public float rollI, pitchI, yawI;
        public float rollD, pitchD, yawD;
        public float rollF, pitchF, yawF;
        public float dMinRoll, dMinPitch, dMinYaw;
        public ThrottleLimitType throttleLimitType;
        public float throttleLimitPercent;
        public float motorOutputLimitPercent;
        public float thrMid, thrExpo;

        /// <summary>
        /// Null when there is no file at the path; the editor keeps a relative path relative to
        /// the project, a build resolves it beside the data folder.
        /// </summary>
        public static RateConfig Load(string path)
        {
            string resolved = RuntimeConfigPath.Resolve(path);
            if (!File.Exists(resolved)) return null;
            return JsonUtility.FromJson<RateConfig>(File.ReadAllText(resolved));
        }

        public void Save(string path)
        {
            string resolved = RuntimeConfigPath.Resolve(path);
            string dir = Path.GetDirectoryName(resolved);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(resolved, JsonUtility.ToJson(this, true));
        }

        /// <summary>
        /// The rates first, then the extended values onto the controller's fields of the same
        /// names. The caller rebuilds the PIDs afterwards.
        /// </summary>
        public void ApplyTo(FlightController fc)
        {
            if (rates != null) fc.ApplyRateProfile(rates);
            if (extendedVersion <= 0) return;
            fc.rollP = rollP; fc.pitchP = pitchP; fc.yawP = yawP;
            fc.rollI = rollI; fc.pitchI = pitchI; fc.yawI = yawI;
            fc.rollD = rollD; fc.pitchD = pitchD; fc.yawD = yawD;
            fc.rollF = rollF; fc.pitchF = pitchF; fc.yawF = yawF;
            fc.dMinRoll = dMinRoll; fc.dMinPitch = dMinPitch; fc.dMinYaw = dMinYaw;
            fc.throttleLimitType = throttleLimitType;
            fc.throttleLimitPercent = throttleLimitPercent;
            fc.motorOutputLimitPercent = motorOutputLimitPercent;
            fc.thrMid = thrMid; fc.thrExpo = thrExpo;
        }
    }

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
