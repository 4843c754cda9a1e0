/*
 * Turns stick input and body angular velocity into four normalized motor commands for a simulated
 * X quadcopter, following Betaflight's flight-control pipeline. SetInput stores the sticks, and
 * each physics substep ProcessSubstep takes one of two paths. It either hands everything to a
 * ReferenceFlightController, or it runs rates, throttle curve and limit, TPA, anti-gravity,
 * dynamic filter cutoffs and three BetaflightAxis objects, then feeds the clamped sums to
 * Mixer.XQuad. Gains, rates and TPA constants are captured when RebuildPIDs runs, so changes to
 * those fields take effect only after it. Latches, filter states and the previous mix range
 * persist across substeps until ResetPIDs, RebuildPIDs or OnCollision clear them. The PT1, PT2 and
 * PT3 classes are the cascaded low-pass stages used for anti-gravity, throttle boost and
 * hardware-profile smoothing.
 */
using System;
using UnityEngine;

namespace FPVRacer.Flight
{
    /// <summary>
    /// X-Quad-Mixer: verteilt Gas und die Regleranteile roll/pitch/yaw auf vier Motoren.
    /// </summary>
    public static class Mixer
    {
        /// <summary>
        /// Betaflight X-Quad.
        /// motorOutputLimit: normalisiert 0..1 (Betaflight-`motor_output_limit` in %
        /// teilt durch 100 — dieselbe Konvention wie throttle_limit_percent).
        /// Staucht die Stellspanne: der idle-Boden bleibt, der obere Bereich bis
        /// zum Vollausschlag wird eingezogen. Anders als thr_expo/Throttle-Limit
        /// trifft das AUCH die PID-Regelreserve — der Quad wird langsamer UND
        /// ruhiger, obwohl sein Gas unveraendert ist.
        /// Default 1.0 => Identitaet.
        /// Rueckgabe: Mischbandbreite vor der Skalierung.
        /// </summary>
        public static float XQuad(float throttle, float roll, float pitch, float yaw, float[] cmds,
                                  float idle, bool airmodeEnabled,
                                  float motorOutputLimit = 1f)
        {
            // X-quad sign pattern: each axis adds to two motors and subtracts from the other two,
            // so a pure roll, pitch or yaw demand leaves the mean output unchanged.
            float m0 = -roll + pitch + yaw;
            float m1 = -roll - pitch - yaw;
            float m2 = roll + pitch - yaw;
            float m3 = roll - pitch + yaw;
            float mixMin = Mathf.Min(m0, Mathf.Min(m1, Mathf.Min(m2, m3)));
            float mixMax = Mathf.Max(m0, Mathf.Max(m1, Mathf.Max(m2, m3)));
            // Spread between the most and least loaded motor before any scaling; this is the
            // return value, and the caller feeds it to the axes on the next substep.
            float mixRange = mixMax - mixMin;

            // Ohne Airmode wird die Regelautoritaet bei wenig Gas zurueckgenommen.
            float authority = 1f;
            // Authority ramps linearly from 0.5 at zero throttle to 1 at half throttle, so
            // throttle 0.2 gives 0.5 + 0.2/0.5 × 0.5 = 0.7; from 0.5 up, or with airmode, it stays
            // 1.
            if (!airmodeEnabled && throttle < 0.5f)
                authority = ScaleRange(throttle, 0f, 0.5f, 0.5f, 1f);
            // A spread above 1 cannot fit in the 0..1 motor range, so it is normalized to 1 (times
            // authority); smaller spreads are scaled by authority only. Example: range 1.6 with
            // authority 1 gives scale 0.625.
            float mixScale = mixRange > 1f ? authority / mixRange : authority;

            // LegacyScale acts on each motor separately before mixScale, so the ratios between
            // motors can shift with throttle.
            m0 = LegacyScale(m0, throttle) * mixScale;
            m1 = LegacyScale(m1, throttle) * mixScale;
            m2 = LegacyScale(m2, throttle) * mixScale;
            m3 = LegacyScale(m3, throttle) * mixScale;
            // Min and max are taken again because the throttle clamp below must use the scaled
            // terms.
            mixMin = Mathf.Min(m0, Mathf.Min(m1, Mathf.Min(m2, m3)));
            mixMax = Mathf.Max(m0, Mathf.Max(m1, Mathf.Max(m2, m3)));

            // Shifts throttle so that, where possible, no motor term leaves 0..1: with mixMin −0.1
            // and mixMax 0.2, throttle 0.95 becomes 0.8 and throttle 0.05 becomes 0.1.
            float thr = Mathf.Clamp(throttle, -mixMin, 1f - mixMax);
            // Output span above the idle floor, shrunk by the output limit clamped to 0.01..1.
            // With idle 0.035 and limit 0.8 the span is 0.965 × 0.8 = 0.772, so a fully driven
            // motor reads 0.807 instead of 1.
            float span = (1f - idle) * Mathf.Clamp(motorOutputLimit, 0.01f, 1f);
            // cmds must hold at least four entries; each command is the clamped mix mapped into
            // idle..idle+span, so no motor drops below the idle floor.
            cmds[0] = idle + span * Mathf.Clamp01(thr + m0);
            cmds[1] = idle + span * Mathf.Clamp01(thr + m1);
            cmds[2] = idle + span * Mathf.Clamp01(thr + m2);
            cmds[3] = idle + span * Mathf.Clamp01(thr + m3);
            // Returns the unscaled spread computed at the top, not the scaled one.
            return mixRange;
        }

        /// <summary>
        /// At throttle 0 this yields mix + |mix| (double a positive term, zero for a negative one),
        /// at throttle 1 it yields mix − |mix| (zero for positive, double for negative), and
        /// exactly mix at 0.5. Example: mix 0.1 at throttle 0.25 gives 0.2 + 0.25 × (0 − 0.2) =
        /// 0.15.
        /// </summary>
        static float LegacyScale(float mix, float throttle)
        {
            float abs = Mathf.Abs(mix);
            return ScaleRange(throttle, 0f, 1f, mix + abs, mix - abs);
        }

        /// <summary>
        /// Linear map without clamping, so inputs outside the source range extrapolate; srcFrom
        /// must differ from srcTo.
        /// </summary>
        static float ScaleRange(float x, float srcFrom, float srcTo, float dstFrom, float dstTo)
            => (x - srcFrom) * (dstTo - dstFrom) / (srcTo - srcFrom) + dstFrom;
    }

    /// <summary>
    /// Flugregler des Simulators: Raten, PID-Achsen, Filter und Mixer,
    /// dazu Inspector-Defaults und das gespeicherte Rate-/PID-Profil.
    /// </summary>
    public class FlightController : MonoBehaviour
    {
        /// <summary>
        /// ratesType selects the formula in RateAt: Actual goes through RateProfile.ActualRate, and
        /// every other value through BetaflightRates.Calculate.
        /// </summary>
        [Header("Rates Type")]
        [Tooltip("rates_type. BETAFLIGHT und ACTUAL werden gerechnet; die uebrigen Typen meldet der Import als nicht unterstuetzt, statt die Zahlen falsch zu deuten.")]
        public RatesType ratesType = RatesType.Betaflight;

        // --- RC-Raten ---
        [Header("RC Rates")]
        public float rcRateRoll = 0.69f;    // ← roll_rar
        /// <summary>
        /// All rate, super-rate and expo fields hold fractions; multiplying by 100 and rounding
        /// gives the integer form used by RateProfile and by the Actual formula, so 0.69 maps to
        /// 69.
        /// </summary>
        public float rcRatePitch = 0.69f;   // pitch_rar
        public float rcRateYaw = 0.69f;     // yaw_rar
        [Header("Super Rate")]
        public float superRateRoll = 0.69f;  // ← roll_rsr
        public float superRatePitch = 0.69f; // pitch_rsr
        public float superRateYaw = 0.69f;   // yaw_rsr
        [Header("RC Expo")]
        public float expoRoll = 0.1f;   // ← roll_re
        public float expoPitch = 0.1f;  // pitch_re
        public float expoYaw = 0.1f;    // yaw_re

        // --- PID ---
        [Header("Roll PID")]
        public float rollP = 31f;   // ← roll_p
        /// <summary>
        /// RebuildPIDs copies the P, I, D, F and d-min values into the axis objects, so edits made
        /// later do nothing until it runs again.
        /// </summary>
        public float rollI = 56f;   // roll_i
        public float rollD = 28f;   // ← roll_d
        [Header("Pitch PID")]
        public float pitchP = 32f;  // pitch_p
        public float pitchI = 58f;  // pitch_i
        public float pitchD = 32f;  // pitch_d
        [Header("Yaw PID")]
        public float yawP = 31f;    // yaw_p
        public float yawI = 56f;    // yaw_i
        [Header("Feedforward (f_roll/pitch/yaw)")]
        public float rollF = 84f;     // ← feedforward roll
        public float pitchF = 87f;    // feedforward pitch
        public float yawF = 84f;      // feedforward yaw
        /// <summary>
        /// Passed to the axes multiplied by 0.1, so 15 becomes 1.5.
        /// </summary>
        [Tooltip("feedforward_boost (×0.1 internally)")]
        public float feedforwardBoost = 15f;
        [Tooltip("Smoothing cutoff (Hz) for the feedforward setpoint-derivative")]
        public float feedforwardSmoothingHz = 55f;
        // feedforward_max_rate_limit (Prozent der Vollrate)
        [Tooltip("feedforward_max_rate_limit (percent of full rate)")]
        public float feedforwardMaxRateLimit = 90f;
        // --- D_MAX / d-min ---
        [Header("D_MAX / d-min (d_min_*, d_max_gain, d_max_advance)")]
        public float dMinRoll = 21f;    // ← d_min roll
        public float dMinPitch = 23f;   // d_min pitch
        /// <summary>
        /// Stays 0 unless a loaded profile or EnableReferenceProfile sets it.
        /// </summary>
        public float dMinYaw;           // d_min yaw (nur aus dem JSON)
        public float dMaxGain = 37f;    // d_max_gain
        public float dMaxAdvance = 20f; // d_max_advance

        // --- TPA ---
        // Throttle-PID-Attenuation: ueber dem Breakpoint werden P/I/D abgesenkt.
        // Berechnung in UpdateTpaFactor() analog Betaflight pid.c:
        //   tpa = 1 - tpaRate*max(throttle - bp_n, 0) / (1 - bp_n)
        [Header("TPA (throttle PID attenuation, mode D)")]
        public float tpaRate = 65f;          // ← tpa_rate (Prozent abgesenkt bei Vollgas)
        /// <summary>
        /// RebuildPIDs clamps the normalized value to 0..0.99, so 1350 becomes 0.35.
        /// </summary>
        public float tpaBreakpoint = 1350f;  // ← tpa_breakpoint (µs: (bp-1000)/1000 → norm.)
        public float tpaLowRate = 20f;       // tpa_low_rate
        /// <summary>
        /// Normalized the same way, but clamped to 0.01..1 and then capped at the main breakpoint,
        /// so 1050 becomes 0.05.
        /// </summary>
        public float tpaLowBreakpoint = 1050f; // ← tpa_low_breakpoint

        // --- I-Term-Relax / Windup / Anti-Gravity ---
        [Header("I-term relax / windup / anti-gravity")]
        [Tooltip("iterm_relax = RP (roll/pitch only)")]
        public bool itermRelax = true;             // iterm_relax = RP
        public float itermWindupPercent = 85f;     // iterm_windup
        /// <summary>
        /// antiGravityPGain goes to every axis; antiGravityGain and the cutoff are read only by
        /// UpdateAntiGravity.
        /// </summary>
        public float antiGravityGain = 80f;        // anti_gravity_gain (80 => ag_gain 8)
        public float antiGravityPGain = 100f;      // anti_gravity_p_gain → ag_p_gain
        public float antiGravityCutoffHz = 5f;     // anti_gravity_cutoff (Hz)

        // --- Gas ---
        [Header("Throttle boost")]
        public float throttleBoost = 5f;       // throttle_boost
        public float throttleBoostCutoffHz = 15f;  // throttle_boost_cutoff (Hz)

        // --- gyro lowpass 1 (dynamic) + 2 (static) ---
        [Header("Gyro LPF1 (dynamic, Hz) + LPF2 static 500")]
        public float gyroLpf1MinHz = 250f;   // gyro_lowpass_dyn_min_hz
        public float gyroLpf1MaxHz = 500f;   // gyro_lowpass_dyn_max_hz
        /// <summary>
        /// DynLpfCutoff divides the expo by 10, so 5 bends the curve with weight 0.5.
        /// </summary>
        public float gyroLpf1Expo = 5f;      // gyro_lowpass_expo

        // --- dterm lowpass 1 (dynamic) + 2 (static) ---
        [Header("Dterm LPF1 (dynamic, Hz) + LPF2 static 150")]
        public float dtermLpf1MinHz = 75f;   // dterm_lowpass_dyn_min_hz
        public float dtermLpf1MaxHz = 150f;  // dterm_lowpass_dyn_max_hz
        public float dtermLpf1Expo = 5f;     // dterm_lowpass_expo

        // --- yaw lowpass + pidsum limits ---
        [Header("Yaw lowpass + pidsum limits")]
        public float yawLowpassHz = 100f;    // yaw_lowpass
        /// <summary>
        /// Applied to each raw axis sum in ProcessSubstep before the division by 1000; yaw has its
        /// own limit.
        /// </summary>
        public float pidSumLimit = 500f;     // pidsum_limit
        public float pidSumLimitYaw = 400f;  // pidsum_limit_yaw

        [HideInInspector]
        public float dFilterCutoff = 0.09f;

        // --- Throttle Curve ---
        [Header("Throttle Curve")]
        // thr_mid → THR_MID, thr_expo → THR_EXPO; thr_expo=0 => lineares Gas.
        [Tooltip("thr_mid/thr_expo=0 → linear throttle. 0.50 = identity (real-drone behaviour).")]
        public float thrMid = 0.5f;   // thr_mid (Anteil 0..1)

        // --- throttle_limit_type / throttle_limit_percent ---
        // throttle_limit_type: "OFF" | "SCALE" | "CLIP"
        [Header("Throttle Limit")]
        [Tooltip("throttle_limit_type: Off | Scale (whole range squeezed) | Clip (capped at the top)")]
        public ThrottleLimitType throttleLimitType = ThrottleLimitType.Scale;  // throttle_limit_type (SCALE)
        /// <summary>
        /// ApplyRateProfile and ApplyThrottleLimit both clamp this to 25..100, and at 100 or above
        /// the limit is bypassed.
        /// </summary>
        [Tooltip("throttle_limit_percent (25-100). Only used when the type is Scale or Clip.")]
        [Range(25f, 100f)]
        public float throttleLimitPercent = 80f;  // throttle_limit_percent (%)
        // motor_output_limit (normalisiert 0..1). Betaflight-PID-Profil-Parameter,
        // zieht die Stellspanne zwischen Leerlauf und Vollausschlag ein. Anders als
        // thr_expo/throttle_limit trifft es AUCH die Regelreserve.
        [Header("Motor Output Limit")]
        [Tooltip("motor_output_limit (1-100 %). Betaflight-PID-Profil-Parameter: staucht die Spanne zwischen Leerlauf und Vollausschlag. Anders als das Throttle-Limit trifft es AUCH die Regelreserve — der Quad wird langsamer UND ruhiger, das Verhaeltnis von Gas zu Regelanteil bleibt gleich.")]
        [Range(20f, 100f)]
        public float motorOutputLimitPercent = 80f;  // motor_output_limit (%)

        // --- dshot_idle_value 350 (=3.5%) ---
        [Header("Airmode")]
        [Tooltip("DShot idle floor (dshot_idle_value 350 = 3.5%). Motors always spin once armed.")]
        public float idleThrottle = 0.035f;  // dshot_idle_value 350 → 0.035
        // --- airmode_start_throttle_percent 25 ---
        [Tooltip("airmode_start_throttle_percent (fraction). Full airmode latches once throttle exceeds this.")]
        public float airmodeStartThrottle = 0.25f;

        /// <summary>
        /// Pfad des gespeicherten Rate-/PID-Zustands (RateConfig). Fehlt die
        /// Datei, gelten die Inspector-Defaults.
        /// </summary>
        [Header("Persistenz")]
        [Tooltip("Gespeichertes Rate-/PID-Profil (RateConfig.Save/Load). Fehlt die Datei, bleiben die obigen Inspector-Defaults massgeblich.")]
        public string rateConfigPath = "Assets/Config/rate_config.json";

        /// <summary>
        /// A saved profile replaces only the fields RateConfig.ApplyTo writes; RebuildPIDs runs in
        /// every case, so the axes exist even without a file.
        /// </summary>
        void Awake()
        {
            // Persistiertes Profil ueberschreibt die Inspector-Defaults;
            // danach werden die Achsen aufgebaut.
            var cfg = RateConfig.Load(rateConfigPath);
            if (cfg != null)
            {
                cfg.ApplyTo(this);
            }
            RebuildPIDs();
        }

        // --- Raten-Formel: ACTUAL oder Betaflight ---
        public float RateAt(float stick, float rcRate, float expo, float superRate)
        {
            // For Actual the fractional fields are rounded to integer percent before the call
            // (0.69 becomes 69); the Betaflight formula receives them as fractions.
            if (ratesType == RatesType.Actual)
                return RateProfile.ActualRate(stick, Mathf.RoundToInt(rcRate * 100f), Mathf.RoundToInt(expo * 100f), Mathf.RoundToInt(superRate * 100f));
            return BetaflightRates.Calculate(stick, rcRate, expo, superRate);
        }

        // FlightController als Rate-Datensatz (s. RateConfig).
        public RateProfile ToRateProfile()
        {
            // Values are scaled by 100 and rounded, so anything finer than 0.01 is lost on a round
            // trip through ApplyRateProfile; the limit type becomes the string SCALE, CLIP or OFF.
            return new RateProfile
            {
                ratesType = ratesType,
                rollRcRate = Mathf.RoundToInt(rcRateRoll * 100f), pitchRcRate = Mathf.RoundToInt(rcRatePitch * 100f), yawRcRate = Mathf.RoundToInt(rcRateYaw * 100f),
                rollExpo = Mathf.RoundToInt(expoRoll * 100f), pitchExpo = Mathf.RoundToInt(expoPitch * 100f), yawExpo = Mathf.RoundToInt(expoYaw * 100f),
                rollSrate = Mathf.RoundToInt(superRateRoll * 100f), pitchSrate = Mathf.RoundToInt(superRatePitch * 100f), yawSrate = Mathf.RoundToInt(superRateYaw * 100f),
                thrMid = Mathf.RoundToInt(thrMid * 100f), thrExpo = Mathf.RoundToInt(thrExpo * 100f),
                throttleLimitType = throttleLimitType == ThrottleLimitType.Scale ? "SCALE"
                    : throttleLimitType == ThrottleLimitType.Clip ? "CLIP" : "OFF",
                throttleLimitPercent = Mathf.RoundToInt(throttleLimitPercent),
            };
        }

        // Rate-Datensatz anwenden (s. RateConfig); Raten/Expo/Srate, Gaskurve
        // und Throttle-Limit uebernehmen, PIDs neu aufbauen.
        public void ApplyRateProfile(RateProfile p)
        {
            // A null profile leaves every field unchanged and skips the rebuild.
            if (p == null) return;
            ratesType = p.ratesType;
            rcRateRoll = p.rollRcRate / 100f; rcRatePitch = p.pitchRcRate / 100f; rcRateYaw = p.yawRcRate / 100f;
            expoRoll = p.rollExpo / 100f; expoPitch = p.pitchExpo / 100f; expoYaw = p.yawExpo / 100f;
            superRateRoll = p.rollSrate / 100f; superRatePitch = p.pitchSrate / 100f; superRateYaw = p.yawSrate / 100f;
            thrMid = p.thrMid / 100f; thrExpo = p.thrExpo / 100f;
            // Any string other than SCALE or CLIP, including null, falls back to Off.
            throttleLimitType = p.throttleLimitType == "SCALE" ? ThrottleLimitType.Scale
                                : p.throttleLimitType == "CLIP" ? ThrottleLimitType.Clip : ThrottleLimitType.Off;
            throttleLimitPercent = Mathf.Clamp(p.throttleLimitPercent, 25, 100);
            // The rebuild is needed because the full-stick rates handed to the axes derive from
            // the rate fields just set.
            RebuildPIDs();
        }
        // ===========================================
        // Eingebauter PID-Regler
        // ===========================================

        // Setpoints in deg/s (RC rates -> degrees/second)
        public float SetpointRoll  { get; private set; }
        public float SetpointPitch { get; private set; }
        public float SetpointYaw   { get; private set; }

        // Gyro rates in deg/s (from drone's Rigidbody.angularVelocity * 57.29578)
        public float GyroRoll  { get; private set; }
        public float GyroPitch { get; private set; }
        public float GyroYaw   { get; private set; }

        // Summed PID contribution per axis (pidSum/1000 — signiert), für CSV-Log
        public float PidOutRoll  { get; private set; }
        public float PidOutPitch { get; private set; }
        public float PidOutYaw   { get; private set; }

        // Eingaben: roll/pitch/yaw -1..1, throttle 0..1
        // motorCommands[] = zuletzt berechnete Motorfraktionen (0..1)

        readonly float[] motorCommands = new float[4];
        /// <summary>
        /// Four third-order filters used only with HardwareProfile: indices 0 to 2 smooth the roll,
        /// pitch and yaw setpoints and index 3 smooths the throttle, each at 41 Hz.
        /// </summary>
        readonly Pt3Filter[] hardwareRc = { new Pt3Filter(), new Pt3Filter(), new Pt3Filter(), new Pt3Filter() };
        /// <summary>
        /// Read-only views of the clamped values stored by SetInput.
        /// </summary>
        public float InputThrottle { get { return inputThrottle; } }
        public float InputRoll { get { return inputRoll; } }
        public float InputPitch { get { return inputPitch; } }
        public float InputYaw { get { return inputYaw; } }

        // ---- Persistenter Controller-Zustand ----
        BetaflightAxis _axRoll, _axPitch, _axYaw;
        /// <summary>
        /// Both filters start with cutoff 0 and receive their cutoff and dt on every Apply call
        /// from UpdateAntiGravity and ApplyThrottleBoost.
        /// </summary>
        readonly Pt2Filter _antiGravityLpf = new Pt2Filter(0f);
        readonly Pt1Filter _throttleBoostLpf = new Pt1Filter(0f);
        /// <summary>
        /// RebuildPIDs passes this as the yaw D gain.
        /// </summary>
        public float yawD = 0f;      // yaw_d

        // --- Gaskurve ---
        // thr_expo (0..1): verflacht die Gaskurve um thr_mid herum; 0 = linear.
        [Tooltip("thr_expo (0..1). Verflacht die Gaskurve um thr_mid herum. 0 = linear.")]
        [Range(0f, 1f)]
        public float thrExpo = 0f;    // thr_expo (0..1)

        // Eingang
        private float inputRoll = 0f;
        private float inputPitch = 0f;
        private float inputYaw = 0f;
        private float inputThrottle = 0f; // 0..1

        // Flug-Status
        private float _prevThrottle = 0f;
        /// <summary>
        /// Written by one substep's mixer and read by the next substep's axis updates, so the axes
        /// see the mix spread one substep late.
        /// </summary>
        private float _lastMixRange = 0f;       // Mischbandbreite des letzten Mixer-Laufs (fuer iterm_relax)
        /// <summary>
        /// Set in ProcessSubstep and cleared only by ResetPIDs.
        /// </summary>
        private bool _airmodeEnabled = false;

        /// <summary>
        /// Settings are layered in order, each layer overwriting the one before: a common reference
        /// tuning, then hardware overrides, then the switch flag's rate set, then the saved
        /// profile. RebuildPIDs runs last.
        /// </summary>
        public void EnableReferenceProfile(bool hardware = false)
        {
            // Reference mode is on unless hardware is requested while SourceFlightDynamics is
            // false.
            ReferenceMode = !hardware || SourceFlightDynamics;
            HardwareProfile = hardware;
            rcRateRoll = rcRatePitch = rcRateYaw = 1f; superRateRoll = superRatePitch = superRateYaw = .7f; expoRoll = expoPitch = expoYaw = .1f;
            rollP = pitchP = 60f; rollI = pitchI = yawI = 45f; rollD = pitchD = 35f; yawP = 100f; yawD = 0f;
            rollF = pitchF = yawF = 90f; dMinRoll = dMinPitch = 25f; dMinYaw = 20f; throttleLimitType = ThrottleLimitType.Off;
            throttleLimitPercent = motorOutputLimitPercent = 100f; idleThrottle = .1f; ratesType = RatesType.Betaflight;
            // The hardware block restores rates, gains, output limit and idle to the Inspector
            // defaults, except that the throttle limit type stays Off.
            if (hardware)
            {
                rcRateRoll = rcRatePitch = rcRateYaw = .69f; superRateRoll = superRatePitch = superRateYaw = .69f;
                rollP = 31f; rollI = 56f; rollD = 28f; rollF = 84f; dMinRoll = 21f;
                pitchP = 32f; pitchI = 58f; pitchD = 32f; pitchF = 87f; dMinPitch = 23f;
                yawP = 31f; yawI = 56f; yawD = 0f; yawF = 84f; dMinYaw = 0f;
                motorOutputLimitPercent = 80f; throttleLimitPercent = 80f; throttleLimitType = ThrottleLimitType.Off; idleThrottle = .035f;
            }
            if (VelocidroneLightSwitch)
            {
                VelocidroneLightSwitchRates.Create().ApplyTo(this);
            }
            // If Load returns null, this step is skipped.
            RateConfig.Load(rateConfigPath)?.ApplyTo(this);
            RebuildPIDs();
        }

        /// <summary>
        /// Selects the ProcessSubstep and OnCollision branches that delegate to the reference
        /// controller; only EnableReferenceProfile sets it.
        /// </summary>
        public bool ReferenceMode { get; private set; }

        /// <summary>
        /// Cleared by RebuildPIDs and ResetPIDs; once set, the low-throttle TPA branch stays off
        /// until then.
        /// </summary>
        bool _tpaLowFaded = false;       // Latch: Low-TPA gilt nur bis zum ersten Erreichen des Breakpoints
        public bool HardwareProfile { get; private set; }
        /// <summary>
        /// Normalized breakpoints and slopes that RebuildPIDs derives from the TPA fields and
        /// UpdateTpaFactor reads every substep.
        /// </summary>
        float _tpaBreakpointN;
        float _tpaMultiplier;
        float _tpaLowBreakpointN;
        float _tpaLowMultiplier;

        /// <summary>
        /// Read only by EnableReferenceProfile, so a later change needs another call to take
        /// effect.
        /// </summary>
        public bool SourceFlightDynamics { get; set; }
        /// <summary>
        /// Upper cap on the anti-gravity value handed to the axes.
        /// </summary>
        const float AG_BOOST_MAX = 30f;


        /// <summary>
        /// When set, EnableReferenceProfile applies an extra rate set, and the non-hardware
        /// reference path applies the throttle limit without the throttle curve.
        /// </summary>
        public bool VelocidroneLightSwitch;

        /// <summary>
        /// Creates fresh axis objects, which drops their integrator and filter state, and
        /// recomputes the TPA constants.
        /// </summary>
        public void RebuildPIDs()
        {
            // The hardware smoothing filters restart from zero.
            foreach (Pt3Filter f in hardwareRc) f.Reset();
            if (ReferenceMode)
            {
                // A new reference controller replaces any old one; outside reference mode the
                // existing object is left as it is.
                _reference = new ReferenceFlightController(this);
            }
            // Full-stick rate (stick 1) per axis, handed to each axis as its maximum rate.
            float rateRoll = RateAt(1f, rcRateRoll, expoRoll, superRateRoll);
            float ratePitch = RateAt(1f, rcRatePitch, expoPitch, superRatePitch);
            float rateYaw = RateAt(1f, rcRateYaw, expoYaw, superRateYaw);
            // 90 becomes 0.9.
            float ffMaxLimit = feedforwardMaxRateLimit / 100f;
            _axRoll = new BetaflightAxis(false, rollP, rollI, rollD, rollF, dMinRoll, dMaxGain, dMaxAdvance, rateRoll,
                itermRelax, 0f, feedforwardBoost * 0.1f, feedforwardSmoothingHz,
                ffMaxLimit, antiGravityPGain, itermWindupPercent);
            _axPitch = new BetaflightAxis(false, pitchP, pitchI, pitchD, pitchF, dMinPitch, dMaxGain, dMaxAdvance, ratePitch,
                itermRelax, 0f, feedforwardBoost * 0.1f, feedforwardSmoothingHz,
                ffMaxLimit, antiGravityPGain, itermWindupPercent);
            // yaw_lowpass geht nur in die Yaw-Achse.
            _axYaw = new BetaflightAxis(true, yawP, yawI, yawD, yawF, dMinYaw, dMaxGain, dMaxAdvance, rateYaw,
                itermRelax, yawLowpassHz, feedforwardBoost * 0.1f, feedforwardSmoothingHz,
                ffMaxLimit, antiGravityPGain, itermWindupPercent);
            // With 1350 µs: (1350 − 1000)/1000 = 0.35; the 0.99 cap keeps 1 − breakpoint positive.
            _tpaBreakpointN = Mathf.Clamp((tpaBreakpoint - 1000f) / 1000f, 0f, .99f);
            // The slope makes attenuation reach tpaRate at full throttle: 0.65 / (1 − 0.35) = 1.0,
            // giving a factor of 1 − 1.0 × 0.65 = 0.35 at throttle 1.
            _tpaMultiplier = tpaRate / 100f / Mathf.Max(1f - _tpaBreakpointN, .0001f);
            _tpaLowBreakpointN = Mathf.Clamp((tpaLowBreakpoint - 1000f) / 1000f, .01f, 1f);
            // The low breakpoint may not lie above the main one.
            _tpaLowBreakpointN = Mathf.Min(_tpaLowBreakpointN, _tpaBreakpointN);
            // The slope makes low-throttle attenuation equal tpaLowRate at zero throttle and reach
            // 0 at the low breakpoint: 20 / (100 × 0.05) = 4, so throttle 0 gives 1 − 4 × 0.05 =
            // 0.8.
            _tpaLowMultiplier = tpaLowRate / (100f * Mathf.Max(_tpaLowBreakpointN, .0001f));
            // Re-arms the low-TPA branch for the new tuning.
            _tpaLowFaded = false;
        }

        // ===========================================
        // Stick-Eingaben pro Frame setzen
        // ===========================================
        public void SetInput(float roll, float pitch, float yaw, float throttle)
        {
            // These values are held until the next call and used by every substep in between.
            inputRoll = Mathf.Clamp(roll, -1f, 1f);
            inputPitch = Mathf.Clamp(pitch, -1f, 1f);
            inputYaw = Mathf.Clamp(yaw, -1f, 1f);
            inputThrottle = Mathf.Clamp01(throttle);
        }

        // ===========================================
        // Per-Substep-Schritt: liest das Gyro aus angVel, fuehrt die
        // PID/Filter-Pipeline aus und liefert die vier Motorfraktionen (0..1).
        // ===========================================
        public float[] ProcessSubstep(Vector3 angVel, float dt)
        {
            // Reference branch: the reference controller does the control work, and only throttle
            // shaping and telemetry happen here.
            if (ReferenceMode)
            {
                if (_reference == null) _reference = new ReferenceFlightController(this);
                // The hardware profile applies curve then limit, the switch flag applies the limit
                // only, and otherwise the raw stick is used.
                float thrForPid = HardwareProfile ? ApplyThrottleLimit(ApplyThrottleCurve(inputThrottle)) :
                        VelocidroneLightSwitch ? ApplyThrottleLimit(inputThrottle) : inputThrottle;
                // ReferenceThrottleCurve, if assigned, reshapes throttle only outside the hardware
                // profile.
                float thrForMix = !HardwareProfile && ReferenceThrottleCurve != null ? ReferenceThrottleCurve(thrForPid) : thrForPid;
                float[] rc = _reference.Step(angVel, inputRoll, inputPitch, inputYaw, thrForMix);
                // Copied so callers receive the same motorCommands buffer from both branches.
                rc.CopyTo(motorCommands, 0);
                var sp = _reference.Setpoints; var g = _reference.Gyros;
                SetpointRoll = sp.x; SetpointPitch = sp.y; SetpointYaw = sp.z;
                GyroRoll = g.x; GyroPitch = g.y; GyroYaw = g.z;
                // Axis outputs are estimated by inverting the mixer signs on the motor outputs;
                // the common throttle cancels because each sum has two plus and two minus terms.
                // These are motor-fraction averages, not the pidSum/1000 values of the built-in
                // path.
                PidOutRoll = (-rc[0] - rc[1] + rc[2] + rc[3]) * .25f;
                PidOutPitch = (rc[0] - rc[1] + rc[2] - rc[3]) * .25f;
                PidOutYaw = (rc[0] - rc[1] - rc[2] + rc[3]) * .25f;
                return motorCommands;
            }
            // Builds the axes on demand if RebuildPIDs has not run yet.
            if (_axRoll == null) RebuildPIDs();

            SetpointRoll = RateAt(inputRoll, rcRateRoll, expoRoll, superRateRoll);
            SetpointPitch = RateAt(inputPitch, rcRatePitch, expoPitch, superRatePitch);
            SetpointYaw = RateAt(inputYaw, rcRateYaw, expoYaw, superRateYaw);
            // The hardware profile smooths the setpoints with the 41 Hz PT3 filters after the rate
            // curve.
            if (HardwareProfile)
            {
                SetpointRoll = hardwareRc[0].Apply(SetpointRoll, 41, dt);
                SetpointPitch = hardwareRc[1].Apply(SetpointPitch, 41, dt);
                SetpointYaw = hardwareRc[2].Apply(SetpointYaw, 41, dt);
            }

            // gyro deg/s — angularVelocity ist rad/s;
            // roll = -angVel.z, pitch = angVel.x, yaw = angVel.y
            GyroRoll = -angVel.z * Mathf.Rad2Deg;
            GyroPitch = angVel.x * Mathf.Rad2Deg;
            GyroYaw = angVel.y * Mathf.Rad2Deg;

            // Gaskurve (thr_mid/thr_expo), dann throttle_limit.
            float thrRaw = ApplyThrottleCurve(inputThrottle);
            // Curve first, then limit: with thr_expo 0 and Scale at 80 %, stick 0.5 becomes 0.4.
            float thr = ApplyThrottleLimit(thrRaw);
            if (HardwareProfile)
            {
                thr = hardwareRc[3].Apply(thr, 41, dt);
            }

            // TPA und Anti-Gravity laufen immer.
            float tpaFactor = UpdateTpaFactor(thr);
            // TPA and anti-gravity keep history (latch, previous throttle, PT2 state), so skipping
            // a substep would change their next result.
            float ag = UpdateAntiGravity(thr, dt);

            // Dynamische LPF1-Cutoffs fuer Gyro und D-Term.
            float gLp1 = DynLpfCutoff(thr, gyroLpf1MinHz, gyroLpf1MaxHz, gyroLpf1Expo);
            // Both cutoffs use the same throttle and are passed to the axes rather than used here.
            float dLp1 = DynLpfCutoff(thr, dtermLpf1MinHz, dtermLpf1MaxHz, dtermLpf1Expo);
            // Boost changes only the mixer's throttle; TPA, anti-gravity, filter cutoffs and the
            // airmode latch keep the unboosted value.
            float thrBoosted = ApplyThrottleBoost(thr, dt);

            // --- PID pro Achse ---
            float rawRoll = _axRoll.Update(SetpointRoll, GyroRoll, dt, gLp1, dLp1, tpaFactor, ag, _lastMixRange);
            // _lastMixRange is the previous substep's mixer spread.
            float rawPitch = _axPitch.Update(SetpointPitch, GyroPitch, dt, gLp1, dLp1, tpaFactor, ag, _lastMixRange);
            float rawYaw = _axYaw.Update(SetpointYaw, GyroYaw, dt, gLp1, dLp1, tpaFactor, ag, _lastMixRange);

            // Betaflight pidsum_limit, danach /1000 auf den Mixer-Bereich.
            float rollPid = Mathf.Clamp(rawRoll, -pidSumLimit, pidSumLimit) / 1000f;
            // Example: raw roll 650 is clamped to 500 and becomes 0.5 in mixer units.
            float pitchPid = Mathf.Clamp(rawPitch, -pidSumLimit, pidSumLimit) / 1000f;
            float yawPid = Mathf.Clamp(rawYaw, -pidSumLimitYaw, pidSumLimitYaw) / 1000f;
            PidOutRoll = rollPid; PidOutPitch = pitchPid; PidOutYaw = yawPid;

            // --- Mixer ---
            _lastMixRange = Mixer.XQuad(thrBoosted, rollPid, pitchPid, HardwareProfile ? -yawPid : yawPid,
                                         motorCommands, idleThrottle, _airmodeEnabled,
                                         Mathf.Clamp(motorOutputLimitPercent, 1f, 100f) * 0.01f);

            // --- Airmode latch (Betaflight) ---
            if (!_airmodeEnabled && thr > airmodeStartThrottle) _airmodeEnabled = true;

            // Returns the internal buffer, which the next substep overwrites. The airmode latch is
            // set after the mixer call, so the substep that first crosses airmodeStartThrottle
            // still mixes without airmode.
            return motorCommands;
        }

        // TPA-Faktor; unter dem Low-Breakpoint gilt die Low-Rate, bis der Latch einrastet.
        float UpdateTpaFactor(float throttle)
        {
            throttle = Mathf.Clamp01(throttle);
            float tpa;
            // Low branch: runs only while the latch is clear, the low breakpoint is above 0.01 and
            // throttle is below it; attenuation falls linearly to 0 at the breakpoint. With
            // defaults, throttle 0.02 gives 1 − 4 × 0.03 = 0.88.
            if (throttle < _tpaLowBreakpointN
                && _tpaLowBreakpointN > .01f && !_tpaLowFaded)
            {
                tpa = _tpaLowMultiplier * (_tpaLowBreakpointN - throttle);
            }
            else
            {
                // Main branch: zero below the breakpoint, rising linearly above it. With defaults,
                // throttle 0.675 gives 1 − 1.0 × 0.325 = 0.675. Reaching this branch once sets the
                // latch, so after that throttle 0.02 yields 1.0.
                tpa = _tpaMultiplier * Mathf.Max(throttle - _tpaBreakpointN, 0f);
                if (!_tpaLowFaded) _tpaLowFaded = true;   // auch bei 0 latchen
            }
            // Passed to the axes as tpaFactor; 1 means no attenuation.
            return 1f - tpa;
        }

        // Anti-Gravity: Gasaenderung pro Sekunde, gewichtet mit (1-thr)^2,
        // beim Gasgeben zusaetzlich mit (1-thr)/2; PT2-geglaettet und begrenzt.
        float UpdateAntiGravity(float throttle, float dt)
        {
            // Example: throttle 0.3 → 0.4 in dt 0.001 is 100 per second; × 0.6² gives 36; the
            // throttle rose, so × 0.3 gives 10.8.
            float antiGravity = (1f - throttle);
            float diff = Mathf.Abs(throttle - _prevThrottle) / Mathf.Max(dt, 1e-6f);
            diff *= antiGravity * antiGravity;
            if (throttle > _prevThrottle) diff *= antiGravity * .5f;
            // Updated on every call, so the first call after a reset measures the jump from 0.
            _prevThrottle = throttle;
            // The PT2 passes its first sample straight through, then smooths at
            // antiGravityCutoffHz. Gain 80 becomes × 8, so a settled 10.8 gives 86.4, which is
            // capped to 30.
            float ag = _antiGravityLpf.Apply(diff, antiGravityCutoffHz, dt) * (antiGravityGain * .1f);
            return Mathf.Min(ag, AG_BOOST_MAX);
        }

        // THROTTLE_BOOST: Hochpassanteil (Gas minus PT1) verstaerkt aufs Gas addieren.
        float ApplyThrottleBoost(float throttle, float dt)
        {
            // With zero or negative boost the PT1 is not updated either.
            if (throttleBoost <= 0f) return throttle;
            // Throttle minus its low-pass is a high-pass, positive while throttle rises; the first
            // sample after a reset primes the filter, so it adds nothing.
            float lp = _throttleBoostLpf.Apply(throttle, throttleBoostCutoffHz, dt);
            // Example: boost 5 gives weight 0.5, so throttle 0.6 over a filtered 0.5 becomes 0.65.
            return Mathf.Clamp01(throttle + throttleBoost * .1f * (throttle - lp));
        }

        // Dynamischer LPF-Cutoff (Hz) wie betaflight dyn_lpf_cutoff.
        static float DynLpfCutoff(float thr, float minHz, float maxHz, float expo)
        {
            thr = Mathf.Clamp01(thr);
            float e = expo / 10f;
            // With gyro defaults 250..500 Hz, expo 5 (e = 0.5) and throttle 0.5: curve = 0.25 ×
            // 0.5 + 0.5 = 0.625, cutoff 406.25 Hz. Throttle 0 and 1 give exactly min and max.
            float curve = thr * (1f - thr) * e + thr;
            return (maxHz - minHz) * curve + minHz;
        }

        // Gaskurve: thr_expo formt die Kurve rund um thr_mid,
        // die Endpunkte [0, 1] bleiben fix; thr_expo=0 => linear.
        public float ApplyThrottleCurve(float stick)
        {
            stick = Mathf.Clamp01(stick);
            float mid = Mathf.Clamp01(thrMid);
            // thr_mid at 0 or 1 leaves no room on one side, so the curve is skipped.
            if (mid <= 0f || mid >= 1f) return stick;
            float expoN = Mathf.Clamp01(thrExpo);
            float centered = stick - mid;
            // Each side is normalized by its own half width; a centered value of 0 picks 1 only to
            // avoid dividing by zero, and the result is then mid.
            float halfRange = centered > 0f ? (1f - mid) : (centered < 0f ? mid : 1f);
            if (halfRange < 1e-4f) return stick;
            // Example: mid 0.5, expo 0.5, stick 0.75: centered 0.25, factor 0.5 + 0.5 ×
            // 0.0625/0.25 = 0.625, result 0.65625. At stick 1 the factor is 1, so the endpoints
            // stay fixed.
            return Mathf.Clamp01(mid + centered * (1f - expoN + expoN * (centered * centered) / (halfRange * halfRange)));
        }

        // --- throttle_limit_* ---
        float ApplyThrottleLimit(float throttle)
        {
            // Scale multiplies the whole range and Clip caps the top: at 80 %, stick 0.5 gives 0.4
            // with Scale and 0.5 with Clip, and stick 0.9 gives 0.72 and 0.8.
            if (throttleLimitType == ThrottleLimitType.Off || throttleLimitPercent >= 100f) return throttle;
            float limit = Mathf.Clamp(throttleLimitPercent, 25f, 100f) / 100f;
            if (throttleLimitType == ThrottleLimitType.Scale) return throttle * limit;
            return Mathf.Min(throttle, limit);
        }

        // Reset PIDs (drop integrator/filter state).
        public void ResetPIDs()
        {
            // Clears the flight state: hardware filters, the reference controller in reference
            // mode, axis integrators and filters, both throttle filters, the previous throttle and
            // mix range, and both latches.
            foreach (Pt3Filter f in hardwareRc) f.Reset();
            if (ReferenceMode) { _reference = new ReferenceFlightController(this); }
            // If the axes were never built, RebuildPIDs creates them and the method returns
            // without touching the fields below.
            if (_axRoll == null) { RebuildPIDs(); return; }
            _axRoll.Reset(); _axPitch.Reset(); _axYaw.Reset();
            // Resetting to 0 leaves each filter unprimed, so it adopts its next input as its
            // state.
            _antiGravityLpf.Reset(0f);
            _throttleBoostLpf.Reset(0f);
            _prevThrottle = 0f;
            _lastMixRange = 0f;
            // Airmode must be earned again by passing airmodeStartThrottle.
            _airmodeEnabled = false;
            _tpaLowFaded = false;
        }
        ReferenceFlightController _reference;
        /// <summary>
        /// Optional throttle reshaper for the non-hardware reference path; null means no reshaping.
        /// </summary>
        public System.Func<float, float> ReferenceThrottleCurve;

        // Nach einer Kollision: bei nennenswerter Drehung die Achsen zuruecksetzen
        // und auf das neue Gyro synchronisieren, damit der naechste Substep
        // keinen D-Term-Sprung sieht.
        public void OnCollision(Vector3 postCollisionAngVel)
        {
            // In reference mode the reference controller handles the reset; if none exists yet,
            // nothing happens.
            if (ReferenceMode)
            {
                _reference?.pidResetErrorGyroState();
                return;
            }
            if (_axRoll == null) return;
            // Same axis mapping and radian-to-degree conversion as ProcessSubstep.
            float g0 = -postCollisionAngVel.z * Mathf.Rad2Deg;
            float g1 = postCollisionAngVel.x * Mathf.Rad2Deg;
            float g2 = postCollisionAngVel.y * Mathf.Rad2Deg;
            // Only spins above 0.1 rad/s (about 5.7 deg/s) clear the integrators and filters;
            // slower ones keep them.
            if (postCollisionAngVel.magnitude > 0.1f)
            {
                _axRoll.Reset(); _axPitch.Reset(); _axYaw.Reset();
            }
            // Syncing runs in both cases, so each axis starts from the post-collision rate.
            _axRoll.SyncToGyro(g0); _axPitch.SyncToGyro(g1); _axYaw.SyncToGyro(g2);
        }

        /// <summary>
        /// Kopie der letzten Motorkommandos.
        /// </summary>
        public float[] GetMotorCommands()
        {
            // A fresh copy on each call, so callers may keep or modify it without affecting the
            // controller.
            float[] outp = new float[4];
            motorCommands.CopyTo(outp, 0);
            return outp;
        }
    }

    /// <summary>
    /// PT1-Tiefpass (Betaflight pt1Filter); die Verstaerkung wird bei
    /// Aenderung von Cutoff oder dt neu berechnet.
    /// </summary>
    public sealed class Pt1Filter
    {
        /// <summary>
        /// _state is the output; _primed decides whether the next Apply snaps to its input.
        /// </summary>
        float _state;
        float _k;           // Recompute on cutoff change so the pole tracks a dynamic cutoff
        float _cutoffHz;
        float _dt;
        bool _primed;

        public Pt1Filter(float cutoffHz = 0f)
        {
            _cutoffHz = cutoffHz;
        }

        /// <summary>
        /// Cutoff 0 or below gives gain 1. Example: 15 Hz at dt 0.001: RC = 1/(2π·15) ≈ 0.0106, k ≈
        /// 0.001/0.0116 ≈ 0.086.
        /// </summary>
        public static float ComputeGain(float cutoffHz, float dt)
        {
            if (cutoffHz <= 0f) return 1f;
            float rc = 1f / (2f * Mathf.PI * cutoffHz);
            return dt / (rc + dt);
        }

        public void Configure(float cutoffHz, float dt)
        {
            // The gain is recomputed only when cutoff or dt changes; the one-argument Apply uses
            // whatever gain the last Configure produced, and the constructor sets none.
            if (cutoffHz != _cutoffHz || dt != _dt)
            {
                _cutoffHz = cutoffHz;
                _dt = dt;
                _k = ComputeGain(cutoffHz, dt);
            }
        }

        public float Apply(float x)
        {
            // A cutoff of 0 or below passes input through and keeps the state equal to it.
            if (_cutoffHz <= 0f) { _state = x; return x; }
            // The first sample after construction or Reset(0) becomes the state directly instead
            // of ramping up from 0.
            if (!_primed) { _state = x; _primed = true; return x; }
            _state += _k * (x - _state);
            return _state;
        }

        public float Apply(float x, float cutoffHz, float dt)
        {
            Configure(cutoffHz, dt);
            return Apply(x);
        }

        public float Value => _state;

        /// <summary>
        /// Resetting to a nonzero value primes the filter at that value; resetting to 0 leaves it
        /// unprimed, so the next input is adopted directly.
        /// </summary>
        public void Reset(float value = 0f) { _state = value; _primed = (value != 0f); }

        /// <summary>
        /// Sync always primes, even at 0.
        /// </summary>
        public void Sync(float value) { _state = value; _primed = true; }
    }

    /// <summary>
    /// PT2-Tiefpass: zwei PT1-Stufen in Reihe mit gemeinsamer Verstaerkung.
    /// <code>
    /// f  = cutoff * 1.553774          // correction factor
    /// RC = 1 / (2·pi* f)
    /// k  = dT / (RC + dT)
    /// state1 = state1 + (x − state1)·k
    /// state2 = state2 + (state1 − state2)·k
    /// return state2
    /// </code>
    /// Cutoff 0 => Durchreichen.
    /// </summary>
    public sealed class Pt2Filter
    {
        /// <summary>
        /// ComputeGain multiplies the cutoff by this factor, so both stages run at 1.553774 times
        /// the requested frequency.
        /// </summary>
        public const float CutoffCorrection = 1.553774f;

        float _s1;               // stage-1 state (first PT1)
        float _s2;               // stage-2 state (second PT1, this is the output)
        float _k;                // PT1 gain factor (shared by both stages) — recomputed on cutoff change
        float _cutoffHz;
        float _dt;
        bool _primed;

        public Pt2Filter(float cutoffHz = 0f)
        {
            _cutoffHz = cutoffHz;
        }

        /// <summary>
        /// Example: 5 Hz at dt 0.001: f ≈ 7.77 Hz, RC ≈ 0.0205, k ≈ 0.0465.
        /// </summary>
        public static float ComputeGain(float cutoffHz, float dt)
        {
            if (cutoffHz <= 0f) return 1f;
            // CutoffCorrection wird vor dem RC-Modell auf den Cutoff angewandt.
            float f = cutoffHz * CutoffCorrection;
            float rc = 1f / (2f * Mathf.PI * f);
            return dt / (rc + dt);
        }

        public void Configure(float cutoffHz, float dt)
        {
            if (cutoffHz != _cutoffHz || dt != _dt)
            {
                _cutoffHz = cutoffHz;
                _dt = dt;
                _k = ComputeGain(cutoffHz, dt);
            }
        }

        public float Apply(float x)
        {
            // A cutoff of 0 or below passes input through and sets both stages to it.
            if (_cutoffHz <= 0f) { _s1 = _s2 = x; return x; }
            // The first sample after construction or Reset(0) fills both stages at once.
            if (!_primed) { _s1 = _s2 = x; _primed = true; return x; }
            _s1 += _k * (x - _s1);
            _s2 += _k * (_s1 - _s2);
            return _s2;
        }

        public float Apply(float x, float cutoffHz, float dt)
        {
            Configure(cutoffHz, dt);
            return Apply(x);
        }

        public float Value => _s2;

        /// <summary>
        /// Same priming rule as Pt1Filter: only a nonzero reset value primes.
        /// </summary>
        public void Reset(float value = 0f) { _s1 = _s2 = value; _primed = (value != 0f); }

        public void Sync(float value) { _s1 = _s2 = value; _primed = true; }
    }

    /// <summary>
    /// PT3-Tiefpass: drei PT1-Stufen in Reihe.
    /// </summary>
    public sealed class Pt3Filter
    {
        /// <summary>
        /// No priming: the state starts at 0 and Reset returns it there, so the output ramps up
        /// from 0 toward a constant input.
        /// </summary>
        float _s1, _s2, _s3;
        public void Reset() { _s1 = _s2 = _s3 = 0f; }

        /// <summary>
        /// Cutoff and dt arrive on every call, and the gain is recomputed each time.
        /// </summary>
        public float Apply(float input, float cutoff, float dt)
        {
            // The local rc holds ω·dt with ω = 2π·cutoff·1.9614592, and alpha = ω·dt/(1+ω·dt), the
            // same form as dt/(RC+dt). At 41 Hz and dt 0.001: ω·dt ≈ 0.505, alpha ≈ 0.336.
            float rc = 2f * Mathf.PI * cutoff * 1.9614592f * dt;
            float alpha = rc / (1f + rc);
            // All three stages share one alpha; only the third stage is returned.
            _s1 += alpha * (input - _s1);
            _s2 += alpha * (_s1 - _s2);
            _s3 += alpha * (_s2 - _s3);
            return _s3;
        }
    }
}
