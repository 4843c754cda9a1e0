using System;
using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Complete drone physics facade: 4 rotors + flight mechanics
    /// integrated via RK4. Handles state, forces, and numerical
    /// derivatives in one clean API.
    ///
    /// Call `Simulate(currentState, dt)` each tick to advance
    /// the full drone physics including motor dynamics.
    ///
    /// Coordinate conventions:
    /// - Motor 0: front-right (+x, -z), CW
    /// - Motor 1: front-left  (+x, +z), CCW
    /// - Motor 2: rear-right  (-x, -z), CCW
    /// - Motor 3: rear-left   (-x, +z), CW
    /// </summary>
    public class DronePhysics
    {
        // Optional reference-style (Euler) integrator fed the same force/torque.
        // Null => RK4 everywhere.
        public System.Func<DroneState, UnityEngine.Vector3, UnityEngine.Vector3, float, DroneState> ReferenceIntegrator;

        // World-space wind velocity (m/s); the airmass moves with it.
        public Vector3 Wind;

        /// <summary>
        /// Yaw reaction sign per motor, indexed like _rotorPos; RebuildRotors negates all four when
        /// both hardwarePhysics and referencePhysics are set.
        /// </summary>
        private static readonly int[] SpinSigns = { 1, -1, -1, 1 };

        // Propwash turbulence noise state (world XZ, per-axis first-order filtered).
        private float _pwNoiseX, _pwNoiseZ;
        // Turtle mode fade band on the body-up world Y component: reverse thrust is fully
        // applied at-or-below -0.3 and fully removed at-or-above +0.15.
        private const float TURTLE_FADE_START = -0.3f, TURTLE_FADE_END = 0.15f;
        /// <summary>
        /// Turtle target roll rate (rad/s) at zero stick magnitude; it rises linearly to
        /// TURTLE_MAX_RATE at magnitude 1.
        /// </summary>
        private const float TURTLE_MIN_RATE = 2.5f;
        private const float TURTLE_MAX_RATE = 7f;

        /// <summary>
        /// Unit body-frame axis the turtle flip should rotate about; zero while turtle mode is off.
        /// </summary>
        private Vector3 _turtleAxisBody;
        private float _turtleTargetRate;

        public DroneConfig Config { get; private set; }
        public ReferenceBattery ReferencePack { get; private set; }
        public HardwareBattery HardwarePack { get; private set; }

        // Additive propwash moment from the last Simulate() call (body frame, N·m) — the
        // disturbance component only, already included in the applied torque.
        public Vector3 LastPropwashTorque { get; private set; }

        // Alignment of the current wake direction estimate with body-down (diagnostics/tests)
        public float WakeAlignment { get; private set; } = 1f;
        public float LastTotalThrust { get; private set; }
        public float TotalBatteryCurrent { get; private set; }

        // Worst-case VRS factor among the four rotors this tick [0..1].
        public float MaxVrsFactor { get; private set; }

        // Worst-case ground-effect factor among the four rotors this tick (1 = none).
        // Diagnostic/observability only.
        public float MaxGroundEffect { get; private set; } = 1f;

        // air density (kg/m^3) at the most recent Simulate, after density scaling.
        public float AirDensity { get; private set; } = 1.225f;

        /// <summary>
        /// Two rotor sets are kept; Config.UsesSourceDynamics selects which one Simulate steps and
        /// which one GetMotorRPMs reads.
        /// </summary>
        private RotorModel[] _rotors = new RotorModel[4];
        private ReferenceRotor[] _referenceRotors = new ReferenceRotor[4];
        private float _referenceGroundFactor = 1f;
        private Vector3[] _rotorPos = new Vector3[4];

        // Current motor commands [0..1] and per-rotor ground clearance (m).
        private float[] _duty = new float[4];
        /// <summary>
        /// Negative clearance marks a rotor as airborne or unknown, so no ground effect is applied
        /// until the host sets a value.
        /// </summary>
        private float[] _clearance = { -1f, -1f, -1f, -1f };

        /// <summary>
        /// Used only by the RK4 path; with hardwarePhysics it is overwritten from HardwarePack each
        /// tick, so SetSupplyVoltage has no effect there.
        /// </summary>
        private float _packVolts = 22.2f;

        // Lagged propwash wake direction (world frame).
        private Vector3 _wakeDirWorld = Vector3.down;

        // Per-rotor reverse thrust (N) in turtle mode.
        private readonly float[] _reverseThrust = new float[4];

        public DronePhysics(DroneConfig cfg)
        {
            Config = cfg;
            RebuildRotors();
        }

        /// <summary>
        /// Replaces the config and rebuilds the packs and rotors, so battery charge and rotor spin
        /// state start from scratch.
        /// </summary>
        public void ApplyConfig(DroneConfig cfg)
        {
            Config = cfg;
            RebuildRotors();
        }

        private void RebuildRotors()
        {
            ReferencePack = new ReferenceBattery(Config);
            HardwarePack = new HardwareBattery(Config);
            // Default square layout: each hub lies AxisOffset along both x and z, on the
            // diagonals.
            float d = Config.AxisOffset;
            _rotorPos[0] = new Vector3(+d, 0f, -d);
            _rotorPos[1] = new Vector3(+d, 0f, +d);
            _rotorPos[2] = new Vector3(-d, 0f, -d);
            _rotorPos[3] = new Vector3(-d, 0f, +d);
            // Measured hub positions replace the square layout. The light-switch block below runs
            // after this one, so it wins when both apply.
            if (Config.referencePhysics && !Config.hardwarePhysics)
            {
                _rotorPos[0] = new Vector3(0.0718f, -0.00499f, -0.0717f);
                _rotorPos[1] = new Vector3(0.0718f, -0.0014999f, 0.0717f);
                _rotorPos[2] = new Vector3(-0.0718f, -0.001499f, -0.0717f);
                _rotorPos[3] = new Vector3(-0.0718f, -0.001499f, 0.0717f);
            }
            if (Config.velocidroneLightSwitch)
            {
                _rotorPos[0] = new Vector3(0.065f, 0.0213f, -0.066f);
                _rotorPos[1] = new Vector3(0.065f, 0.0217f, 0.066f);
                _rotorPos[2] = new Vector3(-0.065f, 0.0218f, -0.066f);
                _rotorPos[3] = new Vector3(-0.065f, 0.0221f, 0.066f);
            }
            // RotorModel spin signs flip together when both physics flags are set, which mirrors
            // the whole yaw reaction.
            for (int i = 0; i < 4; i++)
            {
                _referenceRotors[i] = new ReferenceRotor(Config);
                _rotors[i] = new RotorModel(Config,
                    Config.hardwarePhysics && Config.referencePhysics ? -SpinSigns[i] : SpinSigns[i]);
            }
        }

        /// <summary>
        /// dt is unused here; commands are clamped to [0..1], and cmds must hold at least four
        /// entries.
        /// </summary>
        public void SetMotorCommands(float[] cmds, float dt)
        {
            for (int i = 0; i < 4; i++)
                _duty[i] = Mathf.Clamp01(cmds[i]);
        }

        /// <summary>Battery voltage seen by the motors.</summary>
        public void SetSupplyVoltage(float volts)
        {
            _packVolts = Mathf.Max(0f, volts);
        }

        public float[] GetMotorRPMs()
        {
            float[] rpms = new float[4];
            for (int i = 0; i < 4; i++)
                rpms[i] = Config.UsesSourceDynamics ? _referenceRotors[i].Rpm : _rotors[i].Rpm;
            return rpms;
        }

        /// <summary>
        /// Clears only rotor spin and thrust; the battery, propwash and ground state are left as
        /// they were, unlike ResetMotors.
        /// </summary>
        public void StopRotors()
        {
            for (int i = 0; i < 4; i++)
                _rotors[i].Reset();
            for (int i = 0; i < 4; i++) _referenceRotors[i].Reset();
            LastTotalThrust = 0f;
        }

        public void ResetMotors()
        {
            for (int i = 0; i < 4; i++)
            {
                _rotors[i].Reset();
            }
            for (int i = 0; i < 4; i++) _referenceRotors[i].Reset();
            _referenceGroundFactor = 1f;
            ReferencePack.Reset();
            HardwarePack.Reset();
            _pwNoiseX = _pwNoiseZ = 0f;
            LastPropwashTorque = Vector3.zero;
            LastTotalThrust = 0f;
            TotalBatteryCurrent = 0f;
            // A zero wake vector makes the next Simulate reseed it from the current body-down
            // direction.
            _wakeDirWorld = Vector3.zero;
            WakeAlignment = 1f;
            MaxVrsFactor = 0f;
            MaxGroundEffect = 1f;
            for (int i = 0; i < 4; i++)
                _clearance[i] = -1f;
        }

        // ---- Damage / crash overlay (host-driven; distinct from burnout cutout) ----

        /// <summary>Max damage across rotors.</summary>
        public float MaxDamage
        {
            get
            {
                float d = 0f;
                for (int i = 0; i < 4; i++)
                    if (_rotors[i].Damage > d) d = _rotors[i].Damage;
                return d;
            }
        }

        public bool AnyBurnedOut
        {
            get
            {
                for (int i = 0; i < 4; i++)
                    if (_rotors[i].BurnedOut) return true;
                return false;
            }
        }

        public void RepairAll()
        {
            for (int i = 0; i < 4; i++) _rotors[i].Repair();
        }

        /// <summary>
        /// Distribute an impact onto the rotors that face the impact side.
        ///
        /// An impactNormal pointing from the obstacle toward the drone (e.g. (0,0,-1) for a
        /// +Z arena wall) means the rotors whose in-plane position has a component along
        /// -impactNormal — i.e. the ones facing the obstacle — receive energy in proportion
        /// to that "facing" weight: w_i = max(0, -dot(n_xz_i, impactNormal)) for the unit
        /// in-plane position n_xz_i of rotor i; weights are normalized to sum to 1, so each
        /// rotor gets energyJ * w_i.
        ///
        /// Worked example (+Z arena wall, impactNormal=(0,0,-1), level drone): only the two
        /// rotors at +Z (motors 1 and 3) face the wall, so each receives 0.5 * energyJ.
        /// If no rotor faces the normal (all weights zero), energy is split evenly across
        /// all four.
        /// </summary>
        public void ApplyImpact(Vector3 impactNormalWorld, Quaternion orientation, float energyJ, bool damageEnabled = false)
        {
            // No damage accumulation when the reference physics backend is active,
            // regardless of the requested flag.
            if (Config.referencePhysics) return;
            if (!damageEnabled || energyJ <= 0f) return;
            // The normal is negated so it points toward the obstacle, and it is taken into the
            // body frame so it can be compared with the hub positions.
            Vector3 nBody = Quaternion.Inverse(orientation) * (-impactNormalWorld);
            // Only the in-plane direction counts; the vertical part is dropped.
            nBody.y = 0f;
            if (nBody.sqrMagnitude < 1e-6f)
            {
                // Straight up/down impact: no in-plane facing — spread evenly.
                for (int i = 0; i < 4; i++)
                    _rotors[i].ApplyImpact(energyJ * 0.25f);
                return;
            }
            nBody.Normalize();
            float total = 0f;
            float[] w = new float[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = new Vector3(_rotorPos[i].x, 0f, _rotorPos[i].z).normalized;
                w[i] = Mathf.Max(0f, Vector3.Dot(p, nBody));
                total += w[i];
            }
            // Small totals fall back to an even split, so the whole energyJ is always handed out.
            if (total < 0.0001f)
            {
                for (int i = 0; i < 4; i++)
                    _rotors[i].ApplyImpact(energyJ * 0.25f);
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                if (w[i] > 0f)
                    _rotors[i].ApplyImpact(energyJ * w[i] / total);
            }
        }

        /// <summary>
        /// Set per-rotor ground clearance (m) used for ground effect: motor 0, motor 1, motor 2, motor 3. Negative values mean unknown/airborne rotor.
        /// </summary>
        public void SetGroundClearances(float c0, float c1, float c2, float c3)
        {
            _clearance[0] = c0;
            _clearance[1] = c1;
            _clearance[2] = c2;
            _clearance[3] = c3;
        }

        public RotorModel GetRotor(int i) { return _rotors[i]; }

        /// <summary>Mean per-rotor induced (prop-wash) velocity (diagnostics).</summary>
        public float MeanPropWash
        {
            get
            {
                if (!Config.UsesSourceDynamics)
                    return 0.25f * (_rotors[0].InducedVelocity + _rotors[1].InducedVelocity +
                                    _rotors[2].InducedVelocity + _rotors[3].InducedVelocity);
                return 0.25f * (_referenceRotors[0].Wash + _referenceRotors[1].Wash +
                                _referenceRotors[2].Wash + _referenceRotors[3].Wash);
            }
        }

        /// <summary>
        /// Advance full drone physics by dt seconds using RK4 integration.
        /// This handles both rotor dynamics and flight mechanics.
        /// </summary>
        public DroneState Simulate(DroneState state, float dt, bool damageEnabled = false)
        {
            // The reference path runs its own integration, and the wake, density and propwash
            // logic below is skipped.
            if (Config.UsesSourceDynamics)
                return SimulateReference(state, dt);
            if (Config.hardwarePhysics)
                _packVolts = HardwarePack.Voltage;
            float rho = Config.airDensitySeaLevel;
            if (Config.altitudeDensity)
                rho *= Mathf.Exp(-Mathf.Max(state.position.y, 0f) / 8500f); // scale height ~8.5 km
            AirDensity = rho;
            Quaternion invRot = Quaternion.Inverse(state.orientation);
            Vector3 vWorld = state.velocity - Wind; // airmass moves with the wind
            Vector3 v = invRot * vWorld;            // air-relative velocity in body frame
            Vector3 w = state.angularVelocity;      // body angular velocity

            float yR = Config.rotorPlaneHeight;
            Vector3 thrustDirWorld = state.orientation * Vector3.down; // body -Y → world

            // Propwash wake direction: first-order lag toward body-down, time constant
            // = rotor-disk hover-wash transit, renormalized each tick.
            if (_wakeDirWorld.sqrMagnitude < 1e-6f) _wakeDirWorld = thrustDirWorld;
            // Uses the induced velocities from the previous tick, because the rotors have not been
            // stepped yet.
            float vMean = 0.25f * (_rotors[0].InducedVelocity + _rotors[1].InducedVelocity
                                 + _rotors[2].InducedVelocity + _rotors[3].InducedVelocity);
            // Wake lag time constant equals the prop radius divided by the mean wash, clamped to
            // 5..100 ms. A 5.1-inch prop at 10 m/s gives 0.0648/10, about 6.5 ms.
            float wakeTau = Mathf.Clamp(Config.propDiameterInches * 0.0254f * 0.5f / Mathf.Max(vMean, 1.0f),
                                        0.005f, 0.1f);
            // Blend factor 1-exp(-dt/tau) makes the lag independent of the tick rate.
            _wakeDirWorld = Vector3.Slerp(_wakeDirWorld, thrustDirWorld, 1f - Mathf.Exp(-dt / wakeTau)).normalized;
            Vector3 wakeDirBody = invRot * _wakeDirWorld;
            // Alignment of the lagged wake with body-down, clamped to [0..1].
            WakeAlignment = Mathf.Clamp01(Vector3.Dot(wakeDirBody, Vector3.down));

            // Evaluate 4 rotors' forces/torques at current state → total body-frame wrench
            Vector3 totalForce = Vector3.zero;
            Vector3 totalTorque = Vector3.zero;
            float thrustSum = 0f;
            float currentSum = 0f;
            float maxVrs = 0f;
            float maxGe = 1f;
            float rotorMomentumY = 0f;

            // Compute all 4 rotors: forces and torques.
            // Force/torque computation is then used by RK4 for integration.
            for (int i = 0; i < 4; i++)
            {
                Vector3 rHub = _rotorPos[i] + new Vector3(0f, yR, 0f);
                // Hardware physics: balance torques at the loaded centre of gravity, not at
                // the vehicle geometric centre.
                if (Config.hardwarePhysics)
                    rHub -= Config.hardwareCenterOfMass;
                // Each hub sees the body air velocity plus the velocity added by rotation at its
                // lever arm.
                Vector3 vHub = v + Vector3.Cross(w, rHub);

                RotorModel rm = _rotors[i];
                rm.Step(_duty[i], _packVolts, vHub, rho, _clearance[i], wakeDirBody, dt, damageEnabled);

                Vector3 F = new Vector3(rm.InPlaneForce.x, rm.Thrust, rm.InPlaneForce.z);
                totalForce += F;
                totalTorque += Vector3.Cross(rHub, F);
                // Motor reaction torque about yaw, including the torque needed to spin up the
                // rotor inertia.
                totalTorque.y += rm.SpinSign * (rm.AeroTorque + Config.rotorInertia * rm.OmegaDot);
                // Summed rotor angular momentum about body Y, used for the gyroscopic term below.
                rotorMomentumY += -rm.SpinSign * Config.rotorInertia * rm.Omega;

                thrustSum += rm.Thrust;
                currentSum += rm.BatteryCurrent;
                if (rm.VrsFactor > maxVrs) maxVrs = rm.VrsFactor;
                if (rm.GroundEffect > maxGe) maxGe = rm.GroundEffect;
            }

            LastTotalThrust = thrustSum;
            TotalBatteryCurrent = currentSum;
            if (Config.hardwarePhysics) HardwarePack.Step(currentSum, dt);
            MaxVrsFactor = maxVrs;
            MaxGroundEffect = maxGe;

            // Gyroscopic term of the spinning rotors' angular momentum.
            Vector3 rotorMomentum = new Vector3(0, rotorMomentumY, 0);
            // Precession of the spinning props: τ = -ω × H.
            totalTorque -= Vector3.Cross(w, rotorMomentum);
            // Must run after the rotor sum and before the propwash term, so reverse thrust is
            // included in the captured wrench.
            AddReverseThrust(ref totalForce, ref totalTorque, state.orientation, w);

            // Propwash disturbance: filtered noise scaled by
            // propwashStrength × max(VRS, turbulence floor) × m·g·armLength.
            UpdatePropwashNoise(dt);
            // The disturbance uses the larger of the VRS factor and the speed-scaled floor; when
            // both are zero the noise is multiplied out.
            float effStrength = Config.propwashStrength * Mathf.Max(MaxVrsFactor, TurbulenceFloor(v));
            if (effStrength < 1e-5f) LastPropwashTorque = Vector3.zero;
            // Scale in N·m: weight times arm. The 0.003 strength on a ~0.5 kg quad gives roughly
            // 0.003·4.9·0.095 ≈ 1.4 mN·m per unit of noise.
            float pwScale = Config.mass * 9.81f * Config.gravityScale * Config.armLength;
            Vector3 propwashTorque = new Vector3(
                _pwNoiseX * effStrength * pwScale,
                0f,
                _pwNoiseZ * effStrength * pwScale);
            LastPropwashTorque = propwashTorque;
            totalTorque += propwashTorque;
            // Integrate via RK4 (Runge-Kutta 4th order) - much more stable than Euler
            // for rapidly changing rotational dynamics.
            Vector3 wind = Wind;
            float mass = Config.mass, cdaX = Config.frameCdALateral, cdaY = Config.frameCdAVertical;
            float cdaZ = Config.frameCdAForward, kA = Config.angularDragK;
            float Ixx = Config.Ixx, Iyy = Config.Iyy, Izz = Config.Izz, g = 9.81f * Config.gravityScale;
            // Euler-style hook: drag is evaluated once at the current state, and the NaN guard
            // below does not apply.
            if (Config.hardwarePhysics && ReferenceIntegrator != null)
            {
                float speedXZ = Mathf.Sqrt(v.x * v.x + v.z * v.z);
                Vector3 aero = new Vector3(
                    -0.5f * rho * cdaX * v.x * speedXZ,
                    -0.5f * rho * cdaY * v.y * Mathf.Abs(v.y),
                    -0.5f * rho * cdaZ * v.z * speedXZ);
                return ReferenceIntegrator(state, state.orientation * (totalForce + aero), totalTorque - kA * w, dt);
            }
            DroneState next = RK4Integrator.Step(state, dt, s =>
            {
                Vector3 vw = Quaternion.Inverse(s.orientation) * (s.velocity - wind);
                float speedXZ = Mathf.Sqrt(vw.x * vw.x + vw.z * vw.z);
                // Quadratic drag; the lateral and forward axes share the horizontal speed, so drag
                // opposes the full in-plane velocity.
                Vector3 aero = new Vector3(
                    -0.5f * rho * cdaX * vw.x * speedXZ,
                    -0.5f * rho * cdaY * vw.y * Mathf.Abs(vw.y),
                    -0.5f * rho * cdaZ * vw.z * speedXZ);
                Vector3 dVel = s.orientation * (totalForce + aero) / mass
                               + new Vector3(0f, -g, 0f);

                Vector3 om = s.angularVelocity;
                Vector3 torque = totalTorque - kA * om;
                // Euler: I*dω = torque - ω × (I*ω)
                Vector3 Iw = new Vector3(Ixx * om.x, Iyy * om.y, Izz * om.z);
                Vector3 gyro = Vector3.Cross(om, Iw);
                Vector3 dOm = new Vector3(
                    (torque.x - gyro.x) / Ixx,
                    (torque.y - gyro.y) / Iyy,
                    (torque.z - gyro.z) / Izz);

                return new RK4Integrator.Derivatives
                {
                    dPosition = s.velocity,
                    dVelocity = dVel,
                    dAngularVelocity = dOm
                };
            });

            // Last-line-of-defense NaN/Inf guard: discard and return the UNALTERED
            // input state, no snap.
            if (!IsFinite(next))
            {
                // A non-finite step also clears motor and battery state, so the bad values do not
                // carry into the next tick.
                ResetMotors();
                return state;
            }

            return next;
        }

        /// <summary>
        /// Sets the rotor ground-effect factor [0..1] for the next reference-physics tick.
        /// </summary>
        public void SetReferenceGroundFactor(float value)
        {
            _referenceGroundFactor = Mathf.Clamp01(value);
        }

        /// <summary>True while turtle mode is engaged (SetTurtle had non-zero
        /// authority); reverse motor thrust is live so the drone can right itself.</summary>
        public bool TurtleActive { get; private set; }

        /// <summary>
        /// Turtle mode: reverse thrust on the rotors that lever the drone about the
        /// (roll, pitch) axis, up to maxReverseThrustPerMotorN per rotor. The target
        /// rate grows with the (roll, pitch) magnitude. Pass
        /// maxReverseThrustPerMotorN = 0 to disable entirely.
        /// </summary>
        public void SetTurtle(float roll, float pitch, float maxReverseThrustPerMotorN)
        {
            float mag = Mathf.Min(1f, Mathf.Sqrt(roll * roll + pitch * pitch));
            // Any stick deflection above 1e-4 engages turtle mode only when a positive thrust
            // limit is given.
            TurtleActive = maxReverseThrustPerMotorN > 0f && mag > 1e-4f;
            _turtleAxisBody = TurtleActive
                ? new Vector3(pitch, 0f, -roll).normalized
                : Vector3.zero;
            _turtleTargetRate = TURTLE_MIN_RATE + (TURTLE_MAX_RATE - TURTLE_MIN_RATE) * mag;
            for (int i = 0; i < 4; i++)
            {
                if (!TurtleActive) { _reverseThrust[i] = 0f; continue; }
                // Lever is the sign pattern of the hub quadrant projected on the axis. It is
                // clamped to [0..1], so only rotors on the lifting side push.
                float lever = Mathf.Sign(_rotorPos[i].z) * _turtleAxisBody.x
                            - Mathf.Sign(_rotorPos[i].x) * _turtleAxisBody.z;
                _reverseThrust[i] = maxReverseThrustPerMotorN * Mathf.Clamp01(lever);
            }
        }

        /// <summary>Reverse thrust (N) assigned to rotor i by the last SetTurtle call.
        /// Diagnostic accessor for the host/tests.</summary>
        public float GetReverseThrust(int i) { return _reverseThrust[i]; }

        // === Turtle helpers ===

        /// <summary>Turtle-mode reverse-thrust forces and torques.</summary>
        private void AddReverseThrust(ref Vector3 forceBody, ref Vector3 torqueBody,
            Quaternion orientation, Vector3 omegaBody)
        {
            if (!TurtleActive) return;
            float up = (orientation * Vector3.up).y;
            // Linear fade with up = 0 gives (0.15-0)/0.45 ≈ 0.33. Upright drones get no reverse
            // thrust.
            float fade = Mathf.Clamp01((TURTLE_FADE_END - up) / (TURTLE_FADE_END - TURTLE_FADE_START));
            float speedAlign = Vector3.Dot(omegaBody, _turtleAxisBody);
            // Thrust tapers off over the last half of the target rate and is cut once the spin
            // about the axis reaches the target.
            fade *= Mathf.Clamp01((_turtleTargetRate - speedAlign) / (0.5f * _turtleTargetRate));
            if (fade <= 0f) return;
            for (int i = 0; i < 4; i++)
            {
                if (_reverseThrust[i] <= 0f) continue;
                Vector3 rHub = _rotorPos[i] + Vector3.up * Config.rotorPlaneHeight;
                if (Config.hardwarePhysics)
                    rHub -= Config.hardwareCenterOfMass;
                Vector3 fB = Vector3.down * (_reverseThrust[i] * fade);
                forceBody += fB;
                torqueBody += Vector3.Cross(rHub, fB);
            }
        }

        /// <summary>Reference-style simulation path.</summary>
        private DroneState SimulateReference(DroneState state, float dt)
        {
            if (dt <= 0f)
                return state; // zero-dt guard
            Vector3 v = Quaternion.Inverse(state.orientation) * state.velocity;
            Vector3 totalForce = Vector3.zero;
            Vector3 totalTorque = Vector3.zero;
            float rawSum = 0f;
            float thrustSum = 0f;
            float currentSum = 0f;
            for (int i = 0; i < 4; i++)
            {
                // Loop order 0..3 visits airframe indices 3, 1, 0, 2, so pack discharge is applied
                // in that order.
                int airframeIndex = i == 2 ? 0 : i == 1 ? 1 : i == 0 ? 3 : 2;
                Vector3 rHub = _rotorPos[airframeIndex] + Vector3.up * Config.rotorPlaneHeight;
                if (Config.hardwarePhysics)
                    rHub -= Config.hardwareCenterOfMass;
                ReferenceRotor rr = _referenceRotors[airframeIndex];
                // Idle rotors are stepped too, so they spin down and their thrust and current fall.
                rr.Step(
                        ReferenceRotor.EscCommand(_duty[airframeIndex]),
                        ReferencePack.Voltage,
                        ReferencePack.Resistance,
                        v + Vector3.Cross(state.angularVelocity, rHub),
                        state.orientation,
                        _referenceGroundFactor,
                        dt);
                float yaw = airframeIndex == 2 ? -135f : airframeIndex == 1 ? 45f : airframeIndex == 0 ? -45f : 135f;
                Vector3 thrustAxis = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
                if (Config.hardwarePhysics)
                    thrustAxis = -thrustAxis;
                // Motor torque adds a tangential in-plane force scaled by 40, instead of a pure
                // yaw moment.
                Vector3 F = Vector3.up * rr.Thrust + thrustAxis * (rr.MotorTorque * 40f);
                totalForce += F;
                totalTorque += Vector3.Cross(rHub, F);
                rawSum += rr.RawThrust;
                thrustSum += rr.Thrust;
                currentSum += rr.Current;
                // The pack is discharged per rotor inside the loop, so later rotors see the lower
                // voltage.
                ReferencePack.Discharge(rr.Current, dt);
            }
            LastTotalThrust = thrustSum;
            // Turtle mode reverse thrust per motor.
            AddReverseThrust(ref totalForce, ref totalTorque, state.orientation, state.angularVelocity);
            TotalBatteryCurrent = currentSum;
            // Diagnostics are pinned to neutral values on this path.
            AirDensity = 1.225f;
            WakeAlignment = _referenceRotors[0].WakeAlignment;
            LastPropwashTorque = Vector3.zero;
            MaxVrsFactor = 0f;
            MaxGroundEffect = 1f;
            Vector3 worldForce = state.orientation * totalForce + ReferenceAirframe.Force(
                state.velocity, Wind, state.orientation, rawSum, Config.sourceDragModifiers, Config.sourceLiftModifier);
            if (ReferenceIntegrator != null)
                return ReferenceIntegrator(state, worldForce, totalTorque, dt);
            DroneState next = RK4Integrator.Step(state, dt, s =>
            {
                Vector3 om = s.angularVelocity;
                Vector3 Iw = new Vector3(Config.Ixx * om.x, Config.Iyy * om.y, Config.Izz * om.z);
                Vector3 torque = totalTorque - Vector3.Cross(om, Iw);
                return new RK4Integrator.Derivatives
                {
                    dPosition = s.velocity,
                    dVelocity = worldForce / Config.mass + Vector3.down * (9.8f * Config.gravityScale),
                    dAngularVelocity = new Vector3(torque.x / Config.Ixx, torque.y / Config.Iyy, torque.z / Config.Izz),
                };
            });
            // Last-line-of-defense NaN/Inf guard (discard and return the
            // UNALTERED input state, no snap).
            if (!IsFinite(next))
            {
                ResetMotors();
                return state;
            }
            return next;
        }

        // === Pure NaN/Inf predicates (unit-testable, no side effects) ===

        // True iff every float in the state is finite (orientation: not NaN); this is the
        // "last line of defense" guard in Simulate.
        private static bool IsFinite(DroneState s)
        {
            return IsFinite(s.position) && IsFinite(s.velocity) && IsFinite(s.angularVelocity)
                   && !float.IsNaN(s.orientation.x) && !float.IsNaN(s.orientation.y)
                   && !float.IsNaN(s.orientation.z) && !float.IsNaN(s.orientation.w);
        }

        // True iff every component is finite (not NaN/Inf).
        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        // === Propwash noise helpers ===

        // Effective disturbance floor: speed-scaled
        // (turbulenceFloor × clamp01(|vBody| / 25)), so it fades at hover;
        // disabled (0) => 0.
        private float TurbulenceFloor(Vector3 vBody)
        {
            if (Config.turbulenceFloor <= 0f) return 0f;
            return Mathf.Clamp01(vBody.magnitude / 25f) * Config.turbulenceFloor;
        }

        // First-order (55 ms) LPF of per-tick Gaussian wash-imbalance noise, per axis.
        private void UpdatePropwashNoise(float dt)
        {
            const float tau = 0.055f;
            float d = Mathf.Exp(-dt / tau);
            float s = Mathf.Sqrt(Mathf.Max(0f, 1f - d * d));
            _pwNoiseX = d * _pwNoiseX + s * GaussianRandom();
            _pwNoiseZ = d * _pwNoiseZ + s * GaussianRandom();
        }

        // Box-Muller standard normal via UnityEngine.Random.value, clamped to ±3.
        private static float GaussianRandom()
        {
            float u1 = Mathf.Max(1e-7f, UnityEngine.Random.value);
            float u2 = UnityEngine.Random.value;
            return Mathf.Clamp(Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2), -3f, 3f);
        }
    }
}
