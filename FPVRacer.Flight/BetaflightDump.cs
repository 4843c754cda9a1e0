/*
 * Reads a pasted Betaflight CLI dump and copies the values it recognizes onto a FlightController.
 * Apply finds every "set key = value" line with SetRx, strips any '#' comment from the value, and
 * passes the pair to ApplyOne. ApplyOne maps the key to a controller field through the parse
 * helpers Num, Int and Hundredth. Keys that are rejected are counted in the Result as either
 * unsupported, through IsKnownUnsupported, or unknown. Motor and battery values go only into the
 * Result. RebuildPIDs runs once after the loop, and only if at least one value was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FPVRacer.Flight
{
    public static class BetaflightDump
    {
        /// <summary>
        /// Multiline lets ^ and $ match per line, so each "set" line of a pasted dump is one match;
        /// the lazy value group with trailing \s* keeps trailing spaces out of the value. Only spaces
        /// and tabs may follow '=', so an empty value never takes the next line as its value.
        /// </summary>
        static readonly Regex SetRx = new Regex(
            @"^\s*set\s+([a-z0-9_]+)\s*=[ \t]*(.+?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        // Bekannt, aber (noch) nicht simuliert.
        static readonly HashSet<string> KnownUnsupported = new HashSet<string>
        { "dyn_notch_count", "dyn_notch_q", "dyn_notch_min_hz", "dyn_notch_max_hz",
          "rpm_filter_harmonics", "rpm_filter_q", "rpm_filter_min_hz",
          "simplified_pids_mode", "simplified_master_multiplier",
          "gps_rescue_", "vtx_", "osd_", "led_", "serialrx_", "blackbox_",
          "acc_calibration", "mag_", "baro_", "failsafe_", "small_angle",
          "gyro_rpm_notch_harmonics", "dterm_notch_hz", "dterm_notch_cutoff" };

        /// <summary>
        /// Tally returned to the caller; the nullable motor and battery fields stay null unless a
        /// matching key appeared in the dump and parsed.
        /// </summary>
        public class Result
        {
            public int applied;
            public int unknown;
            /// <summary>
            /// Holds rejected keys, or "rates_type=value" for a rejected rates_type; a key repeated
            /// in the dump is added once per occurrence.
            /// </summary>
            public readonly List<string> unsupported = new List<string>();
            public float? motorKv;
            public int? motorPoles;
            public int? batteryCells;
            public int? batteryCapacityMah;

            /// <summary>
            /// Example: 12 applied, 2 unsupported and 0 unknown gives "12 Werte übernommen, 2 nicht
            /// simuliert."; a part whose count is zero is left out.
            /// </summary>
            public string Summary =>
                $"{applied} Werte übernommen" +
                (unsupported.Count > 0 ? $", {unsupported.Count} nicht simuliert" : "") +
                (unknown > 0 ? $", {unknown} unbekannt" : "") + ".";
        }

        public static Result Apply(string cli, FlightController fc)
        {
            var res = new Result();
            // A null controller or blank text returns all-zero counts without calling RebuildPIDs.
            if (fc == null || string.IsNullOrWhiteSpace(cli)) return res;

            foreach (Match m in SetRx.Matches(cli))
            {
                // The regex ignores case, so "SET P_ROLL = 45" also matches; lowercasing lets such
                // keys hit the lowercase case labels in ApplyOne.
                string key = m.Groups[1].Value.ToLowerInvariant();
                string raw = m.Groups[2].Value.Trim();

                // "key = value # comment": everything after '#' is dropped.
                int hash = raw.IndexOf('#');
                // Example: "45 # tuned" becomes "45".
                if (hash >= 0) raw = raw.Substring(0, hash).Trim();

                // False covers both an unrecognized key and a recognized key whose value fails to
                // parse, so "p_roll = abc" is counted as unknown and leaves rollP unchanged.
                bool ok = ApplyOne(key, raw, fc, res);
                if (ok)
                {
                    res.applied++;
                    continue;
                }
                // A rejected rates_type counts once: ApplyOne already put it with its value into
                // unsupported, so it is not counted as unknown here.
                if (IsKnownUnsupported(key))
                    res.unsupported.Add(key);
                else if (key != "rates_type")
                    res.unknown++;
            }

            // Runs once after all fields are set, so the PID rebuild sees the final values rather
            // than a half-applied dump.
            if (res.applied > 0) fc.RebuildPIDs();
            return res;
        }

        /// <summary>
        /// An entry matches exactly, or as a prefix if it ends in '_'. For example, "vtx_band"
        /// matches "vtx_", while "small_angle" matches only itself.
        /// </summary>
        static bool IsKnownUnsupported(string key)
        {
            foreach (var u in KnownUnsupported)
            {
                if (key == u) return true;
                // präfix-Einträge wie "gps_rescue_", "vtx_"
                if (u.EndsWith("_") && key.StartsWith(u)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the key is handled and the value is accepted; setters run only
        /// after a successful parse. Lines are applied in dump order, so a later line overwrites an
        /// earlier one. Both d_roll and d_max_roll write rollD, and whichever comes last wins.
        /// </summary>
        static bool ApplyOne(string key, string raw, FlightController fc, Result res)
        {
            switch (key)
            {
                case "rates_type":
                    // Case-insensitive; any other rate type leaves fc.ratesType unchanged.
                    switch (raw.ToUpperInvariant())
                    {
                        case "BETAFLIGHT": fc.ratesType = RatesType.Betaflight; return true;
                        case "ACTUAL":     fc.ratesType = RatesType.Actual;     return true;
                        default:           res.unsupported.Add("rates_type=" + raw); return false;
                    }

                // Die Raten stehen in der CLI als Wert × 100.
                case "roll_rc_rate":  return Hundredth(raw, v => fc.rcRateRoll = v);
                // Example: "pitch_rc_rate = 135" sets rcRatePitch to 1.35.
                case "pitch_rc_rate": return Hundredth(raw, v => fc.rcRatePitch = v);
                case "yaw_rc_rate":   return Hundredth(raw, v => fc.rcRateYaw = v);

                case "roll_expo":  return Hundredth(raw, v => fc.expoRoll = v);
                case "pitch_expo": return Hundredth(raw, v => fc.expoPitch = v);
                case "yaw_expo":   return Hundredth(raw, v => fc.expoYaw = v);

                case "roll_srate":  return Hundredth(raw, v => fc.superRateRoll = v);
                case "pitch_srate": return Hundredth(raw, v => fc.superRatePitch = v);
                case "yaw_srate":   return Hundredth(raw, v => fc.superRateYaw = v);

                case "p_roll":  return Num(raw, v => fc.rollP = v);
                case "i_roll":  return Num(raw, v => fc.rollI = v);
                case "d_roll":  return Num(raw, v => fc.rollD = v);
                case "p_pitch": return Num(raw, v => fc.pitchP = v);
                case "i_pitch": return Num(raw, v => fc.pitchI = v);
                case "d_pitch": return Num(raw, v => fc.pitchD = v);
                case "p_yaw":   return Num(raw, v => fc.yawP = v);
                case "i_yaw":   return Num(raw, v => fc.yawI = v);
                case "d_yaw":   return Num(raw, v => fc.yawD = v);

                // Feedforward = F-Term (Prädiktiv-D aus dem Stick).
                case "f_roll":  return Num(raw, v => fc.rollF = v);
                case "f_pitch": return Num(raw, v => fc.pitchF = v);
                case "f_yaw":   return Num(raw, v => fc.yawF = v);

                // D-Min/D-Max: d_max_* setzt den normalen D-Wert.
                case "d_min_roll":  return Num(raw, v => fc.dMinRoll = v);
                case "d_min_pitch": return Num(raw, v => fc.dMinPitch = v);
                case "d_min_yaw":   return Num(raw, v => fc.dMinYaw = v);
                case "d_max_roll":  return Num(raw, v => fc.rollD = v);
                case "d_max_pitch": return Num(raw, v => fc.pitchD = v);
                case "d_max_yaw":   return Num(raw, v => fc.yawD = v);

                // Both the min and max names write the same field, so the later of the two in the
                // dump decides dMaxGain; the advance pair below works the same way.
                case "d_min_gain":
                case "d_max_gain":
                    return Num(raw, v => fc.dMaxGain = v);
                case "d_min_advance":
                case "d_max_advance":
                    return Num(raw, v => fc.dMaxAdvance = v);

                case "feedforward_boost":
                    return Num(raw, v => fc.feedforwardBoost = v);
                case "feedforward_max_rate_limit":
                    return Num(raw, v => fc.feedforwardMaxRateLimit = v);

                case "tpa_rate":
                    return Num(raw, v => fc.tpaRate = v);
                case "tpa_breakpoint":
                    return Num(raw, v => fc.tpaBreakpoint = v);
                case "tpa_low_rate":
                    return Num(raw, v => fc.tpaLowRate = v);
                case "tpa_low_breakpoint":
                    return Num(raw, v => fc.tpaLowBreakpoint = v);

                case "iterm_relax":
                    // Any value other than OFF, in any case, switches it on, and the key always
                    // counts as applied.
                    fc.itermRelax = !raw.Equals("OFF", StringComparison.OrdinalIgnoreCase);
                    return true;
                case "iterm_windup":
                    return Num(raw, v => fc.itermWindupPercent = v);

                case "anti_gravity_gain":
                    return Num(raw, v => fc.antiGravityGain = v);
                case "anti_gravity_p_gain":
                    return Num(raw, v => fc.antiGravityPGain = v);
                case "anti_gravity_cutoff_hz":
                    return Num(raw, v => fc.antiGravityCutoffHz = v);

                case "throttle_boost":
                    return Num(raw, v => fc.throttleBoost = v);
                case "throttle_boost_cutoff":
                    return Num(raw, v => fc.throttleBoostCutoffHz = v);

                // thr_mid/thr_expo: Betaflight schreibt 0..100,
                // der FlightController rechnet mit 0..1 — wie bei den Raten.
                case "thr_mid":  return Hundredth(raw, v => fc.thrMid = v);
                case "thr_expo": return Hundredth(raw, v => fc.thrExpo = v);

                case "throttle_limit_type":
                    // SCALE and CLIP match in any case; any other text sets Off and still counts
                    // as applied.
                    fc.throttleLimitType = raw.Equals("SCALE", StringComparison.OrdinalIgnoreCase)
                        ? ThrottleLimitType.Scale
                        : raw.Equals("CLIP", StringComparison.OrdinalIgnoreCase)
                            ? ThrottleLimitType.Clip
                            : ThrottleLimitType.Off;
                    return true;
                case "throttle_limit_percent":
                    // Example: 10 is raised to 25, and 120 is lowered to 100.
                    return Num(raw, v => fc.throttleLimitPercent = Mathf.Clamp(v, 25f, 100f));
                case "motor_output_limit":
                    return Num(raw, v => fc.motorOutputLimitPercent = Mathf.Clamp(v, 20f, 100f));

                case "dshot_idle_value":
                    // The CLI value is divided by 10000, so 550 becomes 0.055; anything above 2000
                    // is capped at 0.20.
                    return Num(raw, v => fc.idleThrottle = Mathf.Clamp(v / 10000f, 0f, 0.20f));
                case "airmode_start_throttle_percent":
                    // Example: 35 becomes 0.35, and the result is clamped into 0..1.
                    return Num(raw, v => fc.airmodeStartThrottle = Mathf.Clamp01(v / 100f));

                // Dynamisches Gyro-/D-Term-Tiefpassintervall.
                case "gyro_lpf1_dyn_min_hz": return Num(raw, v => fc.gyroLpf1MinHz = v);
                case "gyro_lpf1_dyn_max_hz": return Num(raw, v => fc.gyroLpf1MaxHz = v);
                case "gyro_lpf1_dyn_expo":   return Num(raw, v => fc.gyroLpf1Expo = v);
                case "dterm_lpf1_dyn_min_hz":return Num(raw, v => fc.dtermLpf1MinHz = v);
                case "dterm_lpf1_dyn_max_hz":return Num(raw, v => fc.dtermLpf1MaxHz = v);
                case "dterm_lpf1_dyn_expo":  return Num(raw, v => fc.dtermLpf1Expo = v);
                case "yaw_lowpass_hz":       return Num(raw, v => fc.yawLowpassHz = v);
                case "pidsum_limit":         return Num(raw, v => fc.pidSumLimit = v);
                case "pidsum_limit_yaw":     return Num(raw, v => fc.pidSumLimitYaw = v);

                // Motor/Akku — landen nur im Ergebnis.
                case "motor_kv":         return Num(raw, v => res.motorKv = v);
                // NumberStyles.Integer rejects decimals, so "14.0" fails and is counted as
                // unknown.
                case "motor_poles":      return Int(raw, v => res.motorPoles = v);
                case "bat_cells":        return Int(raw, v => res.batteryCells = v);
                case "bat_capacity":     return Int(raw, v => res.batteryCapacityMah = v);

                default:
                    return false;
            }
        }

        /// <summary>
        /// InvariantCulture makes "1.35" parse on any system locale. NumberStyles.Float does not
        /// allow a thousands or comma separator, so "1,35" fails and the caller gets false.
        /// </summary>
        static bool Num(string s, System.Action<float> set)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return false;
            set(v);
            return true;
        }
        static bool Int(string s, System.Action<int> set)
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return false;
            set(v);
            return true;
        }
        static bool Hundredth(string s, System.Action<float> set)
        {
            // Parses like Num, then divides by 100, turning CLI rate, expo and throttle values
            // such as 70 into 0.7.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return false;
            set(v / 100f);
            return true;
        }
    }
}
