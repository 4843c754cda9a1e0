using UnityEngine;

namespace FPVRacer.Flight
{
    /// <summary>
    /// Eine Achse des eingebauten PID-Reglers (Betaflight-Skalierung wie im
    /// ReferenceFlightController): Gyro-LPF1/LPF2, P mit TPA und Anti-Gravity,
    /// I mit iterm_relax und iterm_windup, D auf das Gyro mit d_min/d_max,
    /// F aus der Setpoint-Aenderung mit feedforward_boost und max_rate_limit.
    /// Rueckgabe von Update: PID-Summe in Betaflight-Einheiten (pidsum).
    /// </summary>
    public sealed class BetaflightAxis
    {
        const float PTermScale = 0.032029f;
        const float ITermScale = 0.244381f;
        const float DTermScale = 0.000529f;
        const float FeedforwardScale = 0.013754f;
        const float GyroLpf2Hz = 500f;
        const float DtermLpf2Hz = 150f;
        const float ItermLimit = 350f;
        const float ItermRelaxCutoffHz = 15f;
        const float ItermRelaxThreshold = 40f;   // deg/s of setpoint high-pass that stops I
        const float DMinLowpassHz = 100f;
        const float DMinGyroGain = 0.000005f;    // per deg/s² of gyro change and d_max_gain
        const float DMinSetpointGain = 0.00000005f; // per deg/s² of setpoint change, d_max_gain and d_max_advance

        readonly bool _isYaw, _itermRelax;
        readonly float _kp, _ki, _kd, _kf, _dMinPercent;
        readonly float _dMaxGain, _dMaxAdvance, _rateAtFullStick, _yawLowpassHz;
        readonly float _ffBoost, _ffSmoothingHz, _ffMaxRateLimit, _antiGravityPGain, _windupPoint;

        readonly Pt1Filter _gyroLpf1 = new Pt1Filter(), _gyroLpf2 = new Pt1Filter();
        readonly Pt1Filter _dtermLpf1 = new Pt1Filter(), _dtermLpf2 = new Pt1Filter();
        readonly Pt1Filter _yawLpf = new Pt1Filter(), _relaxLpf = new Pt1Filter();
        readonly Pt1Filter _ffLpf = new Pt1Filter(), _dMinLpf = new Pt1Filter();
        float _iterm, _prevGyroD, _prevSetpoint, _prevFfDelta;
        bool _primed;

        public BetaflightAxis(bool isYaw, float p, float i, float d, float f, float dMin, float dMaxGain, float dMaxAdvance,
            float rateAtFullStick, bool itermRelax, float yawLowpassHz, float feedforwardBoost, float feedforwardSmoothingHz,
            float feedforwardMaxRateLimit, float antiGravityPGain, float itermWindupPercent)
        {
            _isYaw = isYaw;
            _kp = PTermScale * p;
            _ki = ITermScale * i;
            _kd = DTermScale * d;
            _kf = FeedforwardScale * f / 100f;
            // d_min as a share of D; 0 (or d_min >= D) leaves D at its full value.
            _dMinPercent = d > 0f && dMin > 0f && dMin < d ? dMin / d : 0f;
            _dMaxGain = dMaxGain;
            _dMaxAdvance = dMaxAdvance;
            _rateAtFullStick = Mathf.Abs(rateAtFullStick);
            _itermRelax = itermRelax;
            _yawLowpassHz = yawLowpassHz;
            _ffBoost = feedforwardBoost;
            _ffSmoothingHz = feedforwardSmoothingHz;
            _ffMaxRateLimit = feedforwardMaxRateLimit;
            _antiGravityPGain = antiGravityPGain;
            _windupPoint = Mathf.Clamp(itermWindupPercent / 100f, 0f, .99f);
        }

        public float Update(float setpoint, float gyro, float dt, float gyroLpf1Hz, float dtermLpf1Hz,
                            float tpaFactor, float antiGravityBoost, float lastMixRange)
        {
            float g = _gyroLpf2.Apply(_gyroLpf1.Apply(gyro, gyroLpf1Hz, dt), GyroLpf2Hz, dt);
            float gD = _dtermLpf2.Apply(_dtermLpf1.Apply(g, dtermLpf1Hz, dt), DtermLpf2Hz, dt);
            if (!_primed) { _prevGyroD = gD; _prevSetpoint = setpoint; _primed = true; }
            float error = setpoint - g;

            // P, raised by anti-gravity (anti_gravity_p_gain 100 => +5 % per unit of boost).
            float p = _kp * error * tpaFactor * (1f + 0.05f * antiGravityBoost * _antiGravityPGain / 100f);
            if (_isYaw && _yawLowpassHz > 0f) p = _yawLpf.Apply(p, _yawLowpassHz, dt);

            // I: relax scales accumulation down while the setpoint moves fast (roll/pitch only);
            // past the windup point of the last mix range it is held back down to zero at 1.
            float itermError = error;
            float setpointHpf = Mathf.Abs(setpoint - _relaxLpf.Apply(setpoint, ItermRelaxCutoffHz, dt));
            if (_itermRelax && !_isYaw) itermError *= Mathf.Max(0f, 1f - setpointHpf / ItermRelaxThreshold);
            if (lastMixRange > _windupPoint) itermError *= Mathf.Clamp01((1f - lastMixRange) / (1f - _windupPoint));
            _iterm = Mathf.Clamp(_iterm + _ki * itermError * dt * (1f + antiGravityBoost), -ItermLimit, ItermLimit);

            // D on the gyro, not the error, so a setpoint step gives no D kick.
            float gyroRate = (gD - _prevGyroD) / dt;
            _prevGyroD = gD;
            float setpointDelta = setpoint - _prevSetpoint;
            _prevSetpoint = setpoint;
            float dTerm = 0f;
            if (_kd > 0f)
            {
                float dMinFactor = 1f;
                if (_dMinPercent > 0f)
                {
                    // Rests at d_min and rises towards D while gyro or setpoint move fast.
                    float boost = Mathf.Max(Mathf.Abs(gyroRate) * _dMaxGain * DMinGyroGain,
                        Mathf.Abs(setpointDelta / dt) * _dMaxGain * _dMaxAdvance * DMinSetpointGain);
                    dMinFactor = Mathf.Min(_dMinLpf.Apply(_dMinPercent + (1f - _dMinPercent) * boost, DMinLowpassHz, dt), 1f);
                }
                dTerm = -_kd * gyroRate * tpaFactor * dMinFactor;
            }

            // F: smoothed setpoint change per second plus feedforward_boost on its change.
            float ffDelta = _ffLpf.Apply(setpointDelta, _ffSmoothingHz, dt);
            float fTerm = _kf * (ffDelta + _ffBoost * (ffDelta - _prevFfDelta)) / dt;
            _prevFfDelta = ffDelta;
            // Near full stick, setpoint plus feedforward (in deg/s through Kp) stays within
            // feedforward_max_rate_limit of the full-stick rate.
            if (_ffMaxRateLimit > 0f && _kp > 0f && fTerm * setpoint > 0f)
            {
                float limit = Mathf.Max(0f, (_ffMaxRateLimit * _rateAtFullStick - Mathf.Abs(setpoint)) * _kp);
                fTerm = Mathf.Sign(fTerm) * Mathf.Min(Mathf.Abs(fTerm), limit);
            }
            return p + _iterm + dTerm + fTerm;
        }

        public void Reset()
        {
            _iterm = _prevGyroD = _prevSetpoint = _prevFfDelta = 0f;
            _primed = false;
            foreach (Pt1Filter f in new[] { _gyroLpf1, _gyroLpf2, _dtermLpf1, _dtermLpf2, _yawLpf, _relaxLpf, _ffLpf, _dMinLpf })
                f.Reset();
        }

        /// <summary>Setzt Gyro- und D-Filter samt D-Historie auf die gegebene Rate (deg/s).</summary>
        public void SyncToGyro(float gyro)
        {
            _gyroLpf1.Sync(gyro); _gyroLpf2.Sync(gyro);
            _dtermLpf1.Sync(gyro); _dtermLpf2.Sync(gyro);
            _prevGyroD = gyro;
        }
    }
}
