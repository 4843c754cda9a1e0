/*
 * Two rotor models that each keep state between calls and are advanced by calling Step once per
 * fixed step, after which the caller reads the results from properties. ReferenceRotor gets thrust
 * from a lift table indexed by blade angle of attack, lags a wash velocity, and integrates a
 * speed-governed motor with an explicit Euler step. RotorModel gets thrust from pitch-scaled
 * coefficients, solves momentum-theory inflow with a few damped iterations, and applies
 * vortex-ring, ground-effect, edgewise-drag, damage and winding-heat effects before a
 * semi-implicit spin-up. Reset clears the flight state in both classes, while RotorModel's Repair
 * is the only thing that clears damage, heat and burnout.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Reference rotor with table-driven lift, a lagged wash and a simple
    /// brushless motor model.
    /// </summary>
    public sealed class ReferenceRotor
    {
        readonly DroneConfig config;
        /// <summary>
        /// Lagged inflow velocity, clamped to -5..15 on every update; it feeds back into the angle
        /// of attack and the induced power.
        /// </summary>
        float wash;
        float vrsMemory;
        /// <summary>
        /// Thrust loss as a percentage, filtered toward a target between 0 and 15.
        /// </summary>
        float deformation;
        /// <summary>
        /// Orientation that trails the real orientation; its down axis is compared with the current
        /// one to give WakeAlignment.
        /// </summary>
        Quaternion wakeRotation = Quaternion.identity;

        public float Omega { get; private set; }         // rad/s
        public float Rpm => Omega * 30f / Mathf.PI;
        public float RawThrust { get; private set; }
        public float Thrust { get; private set; }
        public float MotorTorque { get; private set; }
        public float AeroTorque { get; private set; }
        public float Current { get; private set; }
        public float Wash => wash;
        public float WakeAlignment { get; private set; } = 1f;

        public ReferenceRotor(DroneConfig config)
        {
            this.config = config;
        }

        public void Reset()
        {
            Omega = 0f; RawThrust = 0f; Thrust = 0f;
            MotorTorque = 0f; AeroTorque = 0f; Current = 0f;
            wash = 0f; vrsMemory = 0f; deformation = 0f;
            wakeRotation = Quaternion.identity;
            WakeAlignment = 1f;
        }

        /// <summary>
        /// Maps a signed command through the 1000-entry ESC table, keeping the sign. For example,
        /// 0.5 gives index floor(499.5) = 499, -1 gives -Esc[999], and magnitudes above 1 are
        /// clamped to 999.
        /// </summary>
        public static float EscCommand(float command)
        {
            int index = Mathf.Clamp(Mathf.FloorToInt(Mathf.Abs(command) * 999f), 0, 999);
            return Mathf.Sign(command) * ReferenceCurves.Esc[index];
        }

        public void Step(float command, float packVolts, float packResistance, Vector3 velocityBody,
            Quaternion orientation, float groundFactor, float dt)
        {
            // Dividing by 39.37 turns the inch settings into metres.
            float diameter = config.propDiameterInches / 39.37f;
            float pitch = config.propPitchInches / 39.37f;
            float chord = config.sourcePropChord;
            float diskArea = Mathf.PI * diameter * diameter / 4f;
            float bladeArea = 3f * chord * 0.25f * diameter;
            float pitchAngle = pitch / (2.3561945f * diameter);
            float dragFactor = 3.6750002f * chord * Mathf.Pow(diameter, 4f) / 128f;
            // The blade speed has a floor of 0.1 so that the inflow division in the angle of
            // attack stays finite while the rotor is stopped.
            float bladeSpeed = Mathf.Max(0.4f * diameter * Omega, 0.1f);

            // Angle of attack from pitch and inflow, looked up in the lift table.
            float angleOfAttack = pitchAngle - (velocityBody.y + wash * groundFactor) / bladeSpeed;
            // The table is indexed by |angle| * 572.95 and clamped to its length, and the sign is
            // put back afterwards. An angle of 0.1 uses entry 57.
            int liftIndex = Mathf.Clamp(Mathf.FloorToInt(Mathf.Abs(angleOfAttack) * 572.95f),
                0, ReferenceCurves.PropLift.Length - 1);
            float lift = 0.7f * ReferenceCurves.PropLift[liftIndex] * (angleOfAttack < 0f ? -1f : 1f);
            // Negative lift counts 1.4 times in the drag term. Lift 0.5 gives a drag coefficient
            // of 0.035, while -0.5 becomes -0.7 and gives 0.0398.
            float dragLift = lift > 0f ? lift : 1.4f * lift;
            float dragCoefficient = 0.03f + 0.02f * dragLift * dragLift;
            RawThrust = 0.6125f * bladeSpeed * bladeSpeed * lift * bladeArea;

            // Wash follows the momentum-theory induced velocity with a lag.
            float inducedVelocity = Mathf.Sqrt(Mathf.Abs(RawThrust) / (2.45f * diskArea));
            // The induced velocity takes the sign of the raw thrust, so reverse thrust drives the
            // wash negative.
            if (RawThrust < 0f) inducedVelocity = -inducedVelocity;
            float targetWash = 0f;
            if (inducedVelocity != 0f)
            {
                float ratio = Mathf.Clamp(velocityBody.y / inducedVelocity, -8f, 8f);
                // The target shrinks by 1.414 to the power of -|ratio|, whichever way the axial
                // flow goes. A ratio of 2 roughly halves it, and the clamp at ±8 limits the
                // shrinking to about a sixteenth.
                targetWash = inducedVelocity * Mathf.Pow(1.414f, ratio > 0f ? -ratio : ratio);
                targetWash = Mathf.Clamp(targetWash, -50f, 50f);
            }
            float lateral = Mathf.Abs(velocityBody.x) + Mathf.Abs(velocityBody.z);
            // Lateral speed is the sum of |x| and |z|. A lateral speed of 20 divides the target by
            // 1 + 400/80 = 6.
            targetWash /= 1f + lateral * lateral / 80f;
            // The wash blends toward the target with weight dt*60. At dt = 1/120 it closes half
            // the gap each step; at dt = 1/60 it takes the target directly.
            wash = Mathf.Clamp((1f - dt * 60f) * wash + dt * 60f * targetWash, -5f, 15f);
            if (velocityBody.y < 0f)
                vrsMemory = 0.99f * vrsMemory + 0.01f / (1f + new Vector2(velocityBody.x, velocityBody.z).magnitude);
            // Slerp clamps its blend to 1, so once dt reaches 1/35 the trailing rotation simply
            // equals the current orientation. WakeAlignment is then the cosine between the
            // trailing and current down axes, 1 when they agree.
            wakeRotation = Quaternion.Slerp(wakeRotation, orientation, dt * 35f);
            WakeAlignment = Vector3.Dot(wakeRotation * Vector3.down, orientation * Vector3.down);

            float profilePower = dragFactor * dragCoefficient * Mathf.Pow(Omega, 3f);
            float inducedPower = RawThrust * wash;
            // Induced power plus profile power, divided by Omega, gives a drag torque that can't
            // go negative and is zero while the rotor is nearly stopped.
            AeroTorque = Omega > 1e-6f ? Mathf.Max(0f, (inducedPower + profilePower) / Omega) : 0f;

            // Motor: speed-governed drive against back EMF, current-limited.
            float rpm = Rpm;
            float backEmf = rpm / config.kv * 0.7f;
            // The drive signal is the command minus the current speed normalised by kv*packVolts,
            // after an offset of 2000 rpm. With kv 2500 and 15.84 V, 21800 rpm gives 19800/39600 =
            // 0.5, so a command of 0.7 leaves 0.2 before the gain and the ±1 clamp. A pack at 0 V
            // or below forces braking.
            float drive = packVolts > 0f
                ? Mathf.Clamp(config.sourceMotorSpeedGain * (command - (rpm - 2000f) / (config.kv * packVolts)), -1f, 1f)
                : -1f;
            // When the drive is negative, only the back EMF pushes current, so the current
            // reverses and brakes the rotor.
            float voltage = drive < 0f ? -backEmf : packVolts - backEmf;
            // The limit leans toward the lower of the two limits: with 40 A and 60 A it gives 30 +
            // 15 = 45 A.
            float currentLimit = 0.75f * Mathf.Min(config.sourceMotorCurrentLimit, config.escCurrentLimit)
                + 0.25f * Mathf.Max(config.sourceMotorCurrentLimit, config.escCurrentLimit);
            Current = Mathf.Clamp(Mathf.Abs(drive) * voltage / (config.motorResistance + packResistance),
                -currentLimit, currentLimit);
            // The no-load current is subtracted before the current is turned into torque.
            MotorTorque = config.sourceMotorTorqueFactor * config.sourceMotorEfficiency / (Mathf.PI * config.kv)
                * (Current - config.motorNoLoadCurrent);
            // sourceRotorInertia is used when it is positive; otherwise rotorInertia is used.
            float inertia = config.sourceRotorInertia > 0f ? config.sourceRotorInertia : config.rotorInertia;
            // An explicit Euler step on the torque balance, with the speed floored at zero so the
            // rotor never spins backwards.
            Omega = Mathf.Max(0f, Omega + dt * (MotorTorque - AeroTorque) / inertia);

            // Blade deformation under high profile power reduces thrust.
            float deformTarget = Mathf.Clamp((profilePower - 125f) / (config.sourceDeformMaxPower - 125f) * 15f, 0f, 15f);
            // This filter runs once per call and does not scale with dt.
            deformation = 0.2f * deformTarget + 0.8f * deformation;
            // Thrust is clipped to be non-negative, while RawThrust keeps its sign for the wash
            // and torque terms above.
            Thrust = Mathf.Max(0f, RawThrust) * (1f - deformation / 100f);
        }
    }

    /// <summary>
    /// Rotor model that carries spin sign, rotor speed, induced-flow lag,
    /// phase current and duty, plus propeller damage and winding temperature.
    /// </summary>
    public class RotorModel
    {
        /// <summary>
        /// _kvRad is kv in rad/s per volt, and _kt is its inverse, used both as the torque constant
        /// and as the back-EMF constant.
        /// </summary>
        float _kvRad, _kt, _rm, _i0, _iMax, _inertia;
        float _diameter, _radius, _diskArea;
        /// <summary>
        /// Cached D^4 and D^5 for the thrust and torque coefficient formulas.
        /// </summary>
        float _d4, _d5;
        float _ct0, _ct1, _cqProfile, _inducedFactor;
        float _inflowThrustGain;
        float _chEdge, _vrsDepth, _igeRadius;
        float _breakEnergyJ, _dmgThrustLoss, _dmgDragGain, _dmgVibration;
        float _thermalMass, _coolBaseWPerC, _coolAirWPerC;
        float _ambientTempC, _burnoutTempC;
        /// <summary>
        /// Rotation angle used only to turn the damage vibration force; it is not cleared by Reset.
        /// </summary>
        float _bladePhase;
        /// <summary>
        /// Filtered induced velocity, the lagging state behind InducedVelocity; it also seeds the
        /// inflow iteration on the next step.
        /// </summary>
        float _vi;

        public int SpinSign { get; private set; }
        public float Omega { get; private set; }         // rad/s
        public float Rpm => Omega * 60f / (2f * Mathf.PI);
        public float Thrust { get; private set; }        // N
        public Vector3 InPlaneForce { get; private set; } // N, rotor-disk plane
        public float AeroTorque { get; private set; }    // N·m, drag on rotation
        public float PhaseCurrent { get; private set; }  // A
        public float BatteryCurrent { get; private set; }
        public float OmegaDot { get; private set; }      // rad/s²
        public float VrsFactor { get; private set; }     // 0 = clean, 1 = full vortex ring
        public float InducedVelocity { get; private set; }
        public float EffectiveDuty { get; private set; }
        public float Damage { get; private set; }
        public float WindingTempC { get; private set; }
        public bool BurnedOut { get; private set; }
        public float GroundEffect { get; private set; } = 1f;

        public RotorModel(DroneConfig cfg, int spinSign)
        {
            SpinSign = spinSign;
            Configure(cfg);
        }

        /// <summary>
        /// Can be called again later to change settings: it recomputes every constant but keeps the
        /// damage, temperature and burnout state. Out-of-range settings are clamped rather than
        /// rejected.
        /// </summary>
        public void Configure(DroneConfig cfg)
        {
            _kvRad = Mathf.Max(1f, cfg.kv) * (2f * Mathf.PI / 60f);
            _kt = 1f / _kvRad;
            _rm = Mathf.Max(1e-4f, cfg.motorResistance);
            _i0 = Mathf.Max(0f, cfg.motorNoLoadCurrent);
            _iMax = Mathf.Max(1f, cfg.escCurrentLimit);
            _inertia = Mathf.Max(1e-8f, cfg.rotorInertia);

            _diameter = Mathf.Max(0.01f, cfg.propDiameterInches * 0.0254f);
            _radius = _diameter * 0.5f;
            _diskArea = Mathf.PI * _radius * _radius;
            _d4 = _diameter * _diameter * _diameter * _diameter;
            _d5 = _d4 * _diameter;
            // Scale nondimensional coefficients by pitch relative to the
            // reference propeller.
            float pitchScale = Mathf.Clamp(cfg.propPitchInches
                / Mathf.Max(0.1f, cfg.propReferencePitchInches), 0.5f, 2f);
            // With a 4.5 in pitch against a 5 in reference, pitchScale is 0.9, so the thrust base
            // becomes 0.9 times propCt0 and profile torque becomes 0.905 times propCqProfile.
            _ct0 = cfg.propCt0 * pitchScale;
            _ct1 = cfg.propCt1;
            _cqProfile = cfg.propCqProfile * (0.5f + 0.5f * pitchScale * pitchScale);
            _inducedFactor = cfg.inducedPowerFactor;
            _inflowThrustGain = cfg.inflowLagThrustGain;

            _chEdge = cfg.propEdgewiseDrag;
            _vrsDepth = Mathf.Clamp01(cfg.vrsDepth);
            _igeRadius = _radius * Mathf.Max(1f, cfg.groundEffectRadiusScale);
            _breakEnergyJ = Mathf.Max(0.05f, cfg.propBreakEnergyJ);
            _dmgThrustLoss = Mathf.Clamp01(cfg.propDamageThrustLoss);
            _dmgDragGain = Mathf.Max(0f, cfg.propDamageDragGain);
            _dmgVibration = Mathf.Max(0f, cfg.propDamageVibration);
            _thermalMass = Mathf.Max(0.1f, cfg.motorThermalMassJPerC);
            _coolBaseWPerC = Mathf.Max(0f, cfg.motorCoolingBaseWPerC);
            _coolAirWPerC = Mathf.Max(0f, cfg.motorCoolingAirWPerC);
            _ambientTempC = cfg.motorAmbientTempC;
            // Burnout is always at least 1 °C above ambient, so a cold motor can never start out
            // burned.
            _burnoutTempC = Mathf.Max(_ambientTempC + 1f, cfg.motorBurnoutTempC);
            // Raises the winding temperature to ambient when it is below it, which also sets the
            // starting temperature on construction when ambient is above zero.
            if (WindingTempC < _ambientTempC) WindingTempC = _ambientTempC;
        }

        /// <summary>
        /// Clears only the flight state. Damage, temperature, burnout, blade phase and
        /// EffectiveDuty survive a Reset.
        /// </summary>
        public void Reset()
        {
            Omega = 0f; Thrust = 0f; AeroTorque = 0f; OmegaDot = 0f;
            PhaseCurrent = 0f; BatteryCurrent = 0f; InPlaneForce = Vector3.zero; VrsFactor = 0f;
            GroundEffect = 1f;
            _vi = 0f; InducedVelocity = 0f;
        }

        /// <summary>Replaces a damaged/burned motor-propeller assembly.</summary>
        public void Repair()
        {
            Damage = 0f;
            WindingTempC = _ambientTempC;
            BurnedOut = false;
        }

        /// <summary>
        /// Damage builds up as the impact energy divided by the break energy, capped at 1. With a
        /// 0.5 J break energy, each 0.2 J hit adds 0.4, so three hits fully damage the rotor.
        /// </summary>
        public void ApplyImpact(float energyJ)
        {
            if (energyJ <= 0f) return;
            Damage = Mathf.Clamp01(Damage + energyJ / _breakEnergyJ);
        }

        /// <summary>
        /// Advance one fixed step. airVelBody = propeller inflow in the body frame.
        /// clearance: height of the hub above the ground, negative when there is none.
        /// </summary>
        public void Step(float duty, float packVolts, Vector3 airVelBody, float rho, float clearance,
            Vector3 wakeDownBody, float dt, bool damageEnabled = false)
        {
            // A burned-out motor gets no drive, but only when damage modelling is on.
            if (damageEnabled && BurnedOut) duty = 0f;
            float n = Omega / (2f * Mathf.PI);     // rev/s
            float vNorm = Mathf.Max(n * _diameter, 1e-3f);

            float w = airVelBody.y;
            float u = airVelBody.x;
            float v = airVelBody.z;
            float vInPlane = Mathf.Sqrt(u * u + v * v);

            // The axial advance ratio is clamped to -0.9..1.6. Thrust coefficient falls linearly
            // with it: with ct0 0.1, ct1 0.05 and j = 1, ct is 0.05, limited to between 0 and 1.7
            // times ct0.
            float j = Mathf.Clamp(w / vNorm, -0.9f, 1.6f);
            float ct = Mathf.Clamp(_ct0 - _ct1 * j, 0f, _ct0 * 1.7f);

            float rhoN = rho * n * n;
            float thrustNormal = ct * rhoN * _d4;

            // Momentum theory: T = 2*rho*A*vi*sqrt(u^2+(w+vi)^2), with u the
            // in-plane and w the axial airflow entering the rotor disk.
            float thrustForwardForInflow = Mathf.Max(thrustNormal, 0f);
            float viHover = Mathf.Sqrt(thrustForwardForInflow
                / (2f * rho * _diskArea));
            float vi = _vi;
            // The iteration is capped at 2.5 times hover inflow. The resultant-flow floor keeps
            // the divisor away from zero when the air is nearly still.
            float viMax = 2.5f * Mathf.Max(viHover, 0.1f);
            float viFloorForModel = 0.35f * Mathf.Max(viHover, 0.5f);
            // A fixed number of damped iterations keeps the cost bounded
            // per frame (no convergence loop).
            for (int iter = 0; iter < 5; iter++)
            {
                float axialFlow = w + vi;
                float resultantFlow = Mathf.Sqrt(
                    vInPlane * vInPlane + axialFlow * axialFlow);
                float viNext = thrustForwardForInflow
                    / (2f * rho * _diskArea
                       * Mathf.Max(resultantFlow, viFloorForModel));
                // Each pass averages the old and new estimates, which damps oscillation, and keeps
                // the inflow between 0 and viMax.
                vi = Mathf.Clamp(0.5f * vi + 0.5f * viNext, 0f, viMax);
            }

            // Track the fixed-point inflow with a bounded exponential filter.
            float viLag = Mathf.Clamp(_radius / Mathf.Max(_vi, 1f), 0.003f, 0.08f);
            _vi += (vi - _vi) * (1f - Mathf.Exp(-dt / viLag));
            InducedVelocity = _vi;

            // Thrust responds to the lag between the fixed point and the
            // filtered induced velocity.
            float thrustMultiplier = 1f + _inflowThrustGain
                * (vi - _vi) / Mathf.Max(vi, 1f);
            thrustMultiplier = Mathf.Clamp(thrustMultiplier, 0.75f, 1.3f);
            thrustNormal *= thrustMultiplier;

            // Vortex ring state: inflow along the wake direction relative to
            // the hover induced velocity; lateral flow blows the core away.
            float vrsArgument = Vector3.Dot(airVelBody, wakeDownBody)
                / Mathf.Max(viHover, 0.25f);
            float vrsFactor = 0f;
            if (vrsArgument > 0.15f)
            {
                // A bell curve centred on an argument of 1 with a width of 0.5. An argument of 1.5
                // gives e^-1, about 0.37, and arguments up to 0.15 give no vortex ring at all.
                float coreOffset = (vrsArgument - 1f) / 0.5f;
                vrsFactor = Mathf.Exp(-coreOffset * coreOffset);
                float lateralOffset = vInPlane / Mathf.Max(1.5f * viHover, 0.5f);
                vrsFactor *= 1f / (1f + lateralOffset * lateralOffset);
            }
            VrsFactor = vrsFactor;

            // Ground effect grows as the hub nears the ground, with a floor
            // on the effective height, and fades with lateral flow.
            GroundEffect = 1f;
            if (clearance >= 0f)
            {
                // The effective height has a floor of 0.45 radius. With an influence radius of
                // 0.0635 and a clearance of 0.05, the ratio is 0.3175 and fieldScale is about
                // 1.11. In hover, with no lateral flow, that becomes the ground effect, and the
                // result is capped at 1.35.
                float sourceHeight = Mathf.Max(clearance, 0.45f * _radius);
                float ratio = _igeRadius / (4f * sourceHeight);
                float fieldScale = 1f / Mathf.Max(
                    1f - ratio * ratio, 0.55f);
                float lateralRatio = vInPlane
                    / Mathf.Max(2f * viHover, 0.5f);
                float response = 1f / (1f + lateralRatio * lateralRatio);
                GroundEffect = Mathf.Clamp(
                    1f + (fieldScale - 1f) * response, 1f, 1.35f);
            }
            Thrust = thrustNormal * GroundEffect * (1f - _vrsDepth * vrsFactor);
            if (damageEnabled && Damage > 0f) Thrust *= 1f - _dmgThrustLoss * Damage;

            // Induced drag torque from the axial inflow plus profile drag
            // that is quadratic in rotor speed.
            float overspeed = Mathf.Min(
                vInPlane / Mathf.Max(Mathf.Abs(Omega) * _radius, 1f), 1f);
            float profile = _cqProfile * rhoN * _d5 * (1f + 4.6f * overspeed * overspeed);
            if (damageEnabled && Damage > 0f) profile *= 1f + _dmgDragGain * Damage;
            // The induced-power torque uses the axial inflow plus the scaled filtered induced
            // velocity, never below zero. Omega has a floor of 40 rad/s here so the torque stays
            // bounded at low speed.
            AeroTorque = Thrust * Mathf.Max(0f, w + _inducedFactor * _vi) / Mathf.Max(Omega, 40f)
                + profile;

            // Edgewise drag opposes the in-plane airflow.
            if (vInPlane > 0.001f)
            {
                // The drag grows with tip speed times in-plane speed and points against the
                // in-plane flow. It also adds a small moment of 0.1 radius to the rotor's drag
                // torque.
                float drag = _chEdge * rho * _diskArea * (Mathf.Abs(Omega) * _radius) * vInPlane;
                float invNorm = 1f / vInPlane;
                InPlaneForce = new Vector3(-drag * u * invNorm, 0f, -drag * v * invNorm);
                AeroTorque += drag * _radius * 0.1f;
            }
            else
            {
                InPlaneForce = Vector3.zero;
            }
            _bladePhase += Omega * dt;
            // The phase wraps once it passes 2π, so it stays small over long runs.
            if (_bladePhase > 2f * Mathf.PI) _bladePhase %= 2f * Mathf.PI;
            if (damageEnabled && Damage > 0f)
            {
                // A force that rotates with the blade phase, scaled by damage and by thrust plus
                // 0.3, so a damaged rotor still shakes at low thrust.
                float vibration = _dmgVibration * Damage * (Mathf.Abs(Thrust) + 0.3f);
                var force = InPlaneForce;
                force.x += vibration * Mathf.Cos(_bladePhase);
                force.z += vibration * Mathf.Sin(_bladePhase); // deterministic, no RNG allocation
                InPlaneForce = force;
            }

            // duty is the ESC throttle in 0..1.
            float dutyMag = Mathf.Clamp01(duty);
            float supplyVolts = Mathf.Max(packVolts, 0f);

            float vApplied = dutyMag * supplyVolts;
            float vEmf = Omega * _kt;
            // When the back EMF is higher than the applied voltage, the current goes negative,
            // meaning the motor brakes. The result is limited to ±_iMax.
            float phaseCurrentRaw = (vApplied - vEmf) / _rm;
            PhaseCurrent = Mathf.Clamp(phaseCurrentRaw, -_iMax, _iMax);

            // When the current limiter saturates, report the duty actually
            // needed for the limited current.
            EffectiveDuty = dutyMag;
            if (supplyVolts > 0.001f)
                EffectiveDuty = Mathf.Clamp((vEmf + PhaseCurrent * _rm) / supplyVolts, 0f, dutyMag);

            // Semi-implicit spool-up:
            // net = Kt*I - Kt*I0*tanh(Omega/60) - CQD.
            // tanh damps the no-load torque at low speed.
            float omegaDotNum = (_kt * PhaseCurrent
                - _kt * _i0 * (float)System.Math.Tanh(Omega / 60d)
                - AeroTorque) / _inertia;
            // Approximate derivatives of the loss torque with respect to speed. The aero part
            // treats the torque as quadratic in speed. The current part drops to zero while the
            // current is saturated, because the current then no longer changes with speed.
            float cqdDeriv = 2f * AeroTorque / Mathf.Max(Omega, 40f);
            float currentSlope = Mathf.Abs(phaseCurrentRaw) < _iMax
                ? _kt * _kt / _rm : 0f;
            float omegaDotDen = (currentSlope + cqdDeriv) / _inertia;
            // Dividing by 1 + dt*den makes the step semi-implicit, so a large dt or a small
            // inertia does not make the speed oscillate or overshoot the balance point.
            float newOmega = Omega + dt * omegaDotNum / (1f + dt * omegaDotDen);
            if (newOmega < 0f) newOmega = 0f;
            // OmegaDot is measured after the zero floor, so it reports the change that was
            // actually applied.
            OmegaDot = (newOmega - Omega) / Mathf.Max(dt, 1e-6f);
            Omega = newOmega;

            // Per-rotor share of the battery current.
            BatteryCurrent = Mathf.Max(EffectiveDuty * PhaseCurrent, -3f);

            // Lumped winding heating with speed-dependent cooling.
            if (damageEnabled)
            {
                // Copper loss I²R heats the winding; cooling is proportional to the temperature
                // above ambient and grows with total airflow speed. The temperature never falls
                // below ambient.
                float heat = PhaseCurrent * PhaseCurrent * _rm;
                float speed = Mathf.Sqrt(vInPlane * vInPlane + w * w);
                float cooling = (_coolBaseWPerC + _coolAirWPerC * speed)
                    * (WindingTempC - _ambientTempC);
                WindingTempC += dt * (heat - cooling) / _thermalMass;
                if (WindingTempC < _ambientTempC) WindingTempC = _ambientTempC;
                // Burnout latches; only Repair clears it.
                if (!BurnedOut && WindingTempC >= _burnoutTempC) BurnedOut = true;
            }
        }
    }
}
