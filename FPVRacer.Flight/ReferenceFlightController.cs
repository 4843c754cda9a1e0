/*
 * Simulates a quadcopter flight controller one fixed 2.5 ms tick at a time: Step takes a body
 * angular velocity and normalised stick inputs and returns four motor commands in 0..1. Each tick
 * filters the gyro, turns the sticks into channel values centred on 1500, shapes them into
 * rcCommand through deadbands, TPA and a throttle lookup table, converts them into per-axis
 * setpoint rates with a rate curve, runs P, I, D and feedforward per axis, and mixes the sums onto
 * four motors. Most state lives in instance fields that carry over between ticks: filter outputs,
 * integrals, previous setpoints and gyro values, interpolation and anti-gravity buffers. For that
 * reason Step must be called once per tick, in order. The constructor copies tuning from the
 * settings object and runs init, which installs the rate curve and builds the throttle table that
 * Step needs.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FPVRacer.Flight {
    /// <summary>
    /// Reference flight controller: rate profile, throttle curve, PID loop and quad-X motor mixer,
    /// advanced by a fixed time step.
    /// </summary>
    public sealed class ReferenceFlightController {
        /// <summary>
        /// Fixed tick length in seconds (400 steps per simulated second); integral steps,
        /// derivatives, slew limits and filter gains all use it rather than wall-clock time.
        /// </summary>
        private const float StepDt = 0.0025f;

        /// <summary>
        /// Deterministic per-tick step. `Step(gyro, roll, pitch, yaw, throttle)` expects inputs
        /// already normalised to -1..1 for the loop channels and 0..1 for throttle. Returns motor
        /// commands in 0..1 as floats.
        /// </summary>
        public float[] Step(Vector3 angularVelocity, float roll, float pitch, float yaw, float throttle) {
            // Only updateAntiGravity reads this clock, to stamp itermAcceleratorNextUpdate.
            simulatedTime += StepDt;
            // The components are copied into volatile fields only so the gettAngularVelocity
            // getters can report them; the filter below reads the parameter itself.
            settAngularVelocityX(angularVelocity.x);
            settAngularVelocityY(angularVelocity.y);
            settAngularVelocityZ(angularVelocity.z);
            // One-pole smoothing that weights the new sample by 0.15. A steady 1 rad/s on z moves
            // gyroADCf[0] to -8.59 after the first tick and settles near -57.3. The factor 57.2957
            // treats the input as radians per second and converts it to degrees per second.
            float gyroLpf = 0.14999999f;
            // Axes are remapped and negated: roll slot 0 takes -z, pitch slot 1 takes -x and yaw
            // slot 2 takes -y. The Gyros property flips pitch and yaw back but leaves roll as
            // stored.
            gyroADCf[0] = (1f - gyroLpf) * gyroADCf[0] - angularVelocity.z * 57.2957f * gyroLpf;
            gyroADCf[1] = (1f - gyroLpf) * gyroADCf[1] - angularVelocity.x * 57.2957f * gyroLpf;
            gyroADCf[2] = (1f - gyroLpf) * gyroADCf[2] - angularVelocity.y * 57.2957f * gyroLpf;

            // In the hardware profile the raw 0..1 throttle first passes through its own Pt3Filter
            // (slot THROTTLE), called with 41f and StepDt. That filter keeps its state between
            // ticks.
            if (settings.HardwareProfile) {
                throttle = hardwareRc[(int)RcChannel.THROTTLE].Apply(throttle, 41f, StepDt);
            }
            // Sticks become channel values of 1500 ± 500, so roll 0.5 gives 1750. Pitch and yaw
            // are inverted, so pitch 0.5 gives 1250. The int cast truncates toward zero.
            rcData[(int)RcChannel.ROLL]     = (int)(1500f + 500f * roll);
            rcData[(int)RcChannel.PITCH]    = (int)(1500f - 500f * pitch);
            rcData[(int)RcChannel.YAW]      = (int)(1500f - 500f * yaw);
            // The hardware profile maps throttle 0..1 to 1050..2000, which matches mincheck 1050,
            // so throttle 0 gives zero mixer throttle. Otherwise throttle maps to 1000..2000, and
            // updateRcCommands clamps anything below 1050 up to it.
            rcData[(int)RcChannel.THROTTLE] = settings.HardwareProfile
                ? (int)(1050f + 950f * throttle)
                : (int)(PWM_RANGE_MIN + PWM_RANGE_MIN * throttle);
            // Marks the channels as fresh, so processRcCommand runs anti-gravity, resets the
            // interpolation steps and recomputes every setpoint. The flag is set on every call.
            isRXDataNew = true;

            // Must run before the override below. It writes rcCommand[THROTTLE] from the lookup
            // table and also sets the TPA factor from rcData.
            updateRcCommands();
            // The hardware profile replaces the table throttle with a linear map of the filtered
            // stick, clamped to 0..1 first, so the curve from generateThrottleCurve does not shape
            // throttle there.
            if (settings.HardwareProfile) {
                rcCommand[(int)RcChannel.THROTTLE] =
                    1050f + 950f * Mathf.Clamp01(throttle);
            }
            // Turns rcCommand into setpointRate in deg/s for all three axes. It reads
            // rcCommand[THROTTLE] for anti-gravity, so it must follow the override above.
            processRcCommand();
            // In the hardware profile each setpoint goes through its own Pt3Filter after the rate
            // curve, so the PID loop sees a filtered target.
            if (settings.HardwareProfile) {
                for (int axis = 0; axis <= (int)RcChannel.YAW; axis++) {
                    setpointRate[axis] = hardwareRc[axis].Apply(setpointRate[axis], 41f, StepDt);
                }
            }
            // Computes the per-axis sums and then calls mixTable, which writes motor[]. The
            // mapping below therefore reads values produced in this same tick.
            pidController(ref pidProfile, ref angleTrim, 0u);

            // Motor commands in 1000..2000 units become 0..1 by subtracting MIN_RCU and scaling by
            // 0.001, so 1640 becomes 0.64. The order is permuted: slot 0 takes motor 2, slot 1
            // motor 1, slot 2 motor 3 and slot 3 motor 0.
            output[0] = (motor[2] - MIN_RCU) * 0.001f;
            output[1] = (motor[1] - MIN_RCU) * 0.001f;
            output[2] = (motor[3] - MIN_RCU) * 0.001f;
            output[3] = (motor[0] - MIN_RCU) * 0.001f;
            // The same array instance is returned on every call and is overwritten next tick, so a
            // caller that keeps the values must copy them.
            return output;
        }

        /// Motor outputs normalised 0..1, filled by Step() every tick.
        private readonly float[] output = new float[MOTOR_COUNT];
        /// <summary>
        /// One filter per RcChannel index 0..3: ROLL, PITCH and YAW smooth setpoint rates and
        /// THROTTLE smooths the raw throttle. Each is used only when settings.HardwareProfile is
        /// true.
        /// </summary>
        private readonly Pt3Filter[] hardwareRc = new Pt3Filter[] {
            new Pt3Filter(),
            new Pt3Filter(),
            new Pt3Filter(),
            new Pt3Filter(),
        };
        /// <summary>
        /// Tuning source read by the constructor, initMotorRuntime and parseInput. Its
        /// HardwareProfile flag is also checked in Step and mixTable on every tick.
        /// </summary>
        private readonly FlightController settings;
        /// <summary>Simulated elapsed seconds, advanced by StepDt each Step().</summary>
        private float simulatedTime;
        private int[] motorTables;

        public float feedForwardTransition;
        private float throttlePidAttenuation;
        public bool enable3DMode;
        private float rcCommand3dDeadBandLow;
        private float rcCommand3dDeadBandHigh;
        private float relaxFactor;
        private float dtermSetpointWeight;
        private float levelGain;
        private float horizonGain;
        private float horizonTransition;
        private float horizonCutoffDegrees;
        private float horizonFactorRatio;
        private float itermWindupPointInv;
        private uint horizonTiltExpertMode;
        private int crashTimeLimitUs;
        private int crashTimeDelayUs;
        private int crashRecoveryAngleDeciDegrees;
        private float crashRecoveryRate;
        private float crashDtermThreshold;
        private float crashGyroThreshold;
        private float crashSetpointThreshold;
        private float crashLimitYaw;
        private float itermLimit;
        private static uint activeFeatures;

        /// <summary>
        /// The constructor sets this to true. When it is false, applyMixToMotors writes
        /// disarmMotorOutput to every motor and the flip routine writes MIN_RCU.
        /// </summary>
        public bool armed;

        /// <summary>
        /// Scales that turn integer tuning values into loop gains: P 40 gives Kp 1.281, I 40 gives
        /// Ki 9.775 and D 30 gives Kd 0.01587. parseInput divides FEEDFORWARD_SCALE by a further
        /// 100.
        /// </summary>
        private const float PTERM_SCALE = 0.032029f;
        private const float ITERM_SCALE = 0.244381f;
        private const float DTERM_SCALE = 0.000529f;
        private const float FEEDFORWARD_SCALE = 0.013754f;
        private const int THROTTLE_LOOKUP_LENGTH = 12;
        /// <summary>
        /// Channel and motor values use a 1000..2000 scale with 1500 as the centre.
        /// </summary>
        private const int MIN_RCU = 1000;
        private const int MAX_RCU = 2000;
        private const int DEFAULT_MIDRC = 1500;
        private const uint MIDRC = 1500u;
        private const int RPY_AXIS_COUNT = 3;
        private const int THROTTLE_RATE_LIMIT_SAFETY = 8;
        private const int THROTTLE_RATE_LIMIT_SPEED = 16;
        private const int GOVENORS_BARE = 1;
        /// <summary>
        /// Used as the float 1000, both as an offset and as the divisor that turns PID sums into
        /// mixer fractions.
        /// </summary>
        private const float PWM_RANGE_MIN = 1000f;
        private const float TPA_RATE = 0.7f;
        /// <summary>
        /// Default clamps for the summed PID output. setDefaultPidProfile copies them into
        /// pidProfile, where mixTable reads them.
        /// </summary>
        private const int PIDSUM_LIMIT = 500;
        private const int PIDSUM_LIMIT_YAW = 400;
        /// <summary>
        /// Minimum motor output outside the hardware profile. With MAX_RCU it gives the 900-wide
        /// output span used in applyMixToMotors.
        /// </summary>
        private const uint MINTHROTTLE = 1100u;

        private float vbatCompensationFactor;
        private bool governorEnabled;
        private float motorOutputLimit;
        /// <summary>
        /// Rate curve called by calculateSetpointRate. It is null until generateThrottleCurve
        /// assigns applyBetaflightRates during init.
        /// </summary>
        public RatesFunction applyRates;
        private FlightMode flightModeFlags;
        private int rollAxis;
        private bool crashRecoveryActive;
        /// <summary>
        /// Spread between the largest and smallest per-motor mix, with both extremes measured from
        /// zero. pidController reads it back on the next tick when yaw I-term saturation scaling is
        /// active.
        /// </summary>
        public float motorMixRange;
        private bool itermRelaxDisabled;
        private uint crashDetectedAtUs;
        private float crashGyroThresholdDps;
        private float crashDtermThresholdDps;
        /// <summary>
        /// Throttle fraction 0..1 after calculateThrottleAndCurrentMotorEndpoints. mixTable and the
        /// governor may adjust it before applyMixToMotors scales it.
        /// </summary>
        private float mixerThrottle;
        private float motorOutputMin;
        private float motorRangeMin;
        private float motorRangeMax;
        private float motorOutputRange;
        /// <summary>
        /// Either +1 or -1. It is -1 only in the low 3D band, where the PID mix is reversed.
        /// </summary>
        private int motorOutputMixSign;
        private uint mixerMode;
        private float rcCommandThrottleRange;
        private float rcCommandThrottleRange3dLow;
        private float rcCommandThrottleRange3dHigh;
        private float motorOutputHigh;
        private float motorOutputLow;
        private float pidSumLimitF;
        private float pidSumLimitYawF;
        private const int MOTOR_COUNT = 4;
        private float disarmMotorOutput;
        private float deadbandMotor3dHigh;
        private float deadbandMotor3dLow;
        /// <summary>
        /// In motor-command units. Crash-flip motors within 20 of the bottom of their range are cut
        /// to disarmMotorOutput; the rest are lowered by 20.
        /// </summary>
        private const int CRASHFLIP_MOTOR_DEADBAND = 20;
        public bool flipOverAfterCrashMode;
        private string jsonStr;
        private const int MIN_STICK_COMMAND = 0;
        private const int MAX_STICK_COMMAND = 0;
        private const int MIN_RC_CHANNEL = 885;
        private const int MAX_RC_CHANNEL_RANGE = 2115;
        private const int MIDDLE_RC_CHANNEL = 1500;
        private const int MIN_RC_DEADBAND = 0;
        private const int MIN_RC_YAW_DEADBAND = 0;
        private const int USE_DERIVATIVE = 1;
        private const int UNSET_MOTOR_COUNT = 255;
        private const float RC_SMOOTHING_CUTOFF = 41.45f;
        private const int FC_INFO_PERIOD = 6;
        private float rcSmoothingCutoffHz;
        private int rcInterpolationStepCount;
        private uint currentRxRefreshRate;
        private uint lastFpvCamAngleDegrees;
        private float fpvCamAngleSin;
        private const int THROTTLE_BUFFER_MAX = 20;
        private const int PERCENT = 100;
        private int throttleBufferIndex;
        public int rcCommandSpeed;
        private float itermAcceleratorNextUpdate;
        private const float ITERM_ACCELERATOR_SCALE = 21.586988f;
        private bool levelRollOnly;
        public float feedFwd;
        public float FFtransition;
        public float feedFwd_Rd;
        public float dMinFactorRoll;
        public float ItermErrorRateRoll;
        public bool govenor_init;
        public float govenorPreviousRPMLimit;
        public float govenorAccelerationLimit;
        public float govenorDecelerationLimit;
        public float prevAverageRPM;
        public float govenorPreviousSmoothedRPM;
        public float govenorPGain;
        public float govenorDGain;
        public float govenorIGain;
        public float govenorPreviousSmoothedRPMError;
        public float govenorI;
        public float govenorDelayK;
        public float RPM_GOVENOR_LIMIT;
        public float averageRPM;
        public float averageRPM_smoothed;
        public float PIDOutput;
        private float forcedRPMLimit;
        /// <summary>
        /// Being volatile, these fields can be written and read from different threads without
        /// cached values. Step writes the three velocities every tick through the
        /// settAngularVelocity methods.
        /// </summary>
        public volatile bool runInit;
        private volatile bool parseInputFlag;
        private volatile bool camAngleChanged;
        private volatile int flightModeIndex;
        private volatile bool resetErrorState;
        private bool runThreaded;
        private volatile float angularVelocityX;
        private volatile float angularVelocityY;
        private volatile float angularVelocityZ;

        /// <summary>
        /// Current setpoint rates in deg/s with pitch and yaw negated back, mirroring the sign
        /// changes Step applies to those sticks.
        /// </summary>
        public Vector3 Setpoints {
            get {
                return new Vector3(getSetpointRate(0), -getSetpointRate(1), -getSetpointRate(2));
            }
        }

        /// <summary>
        /// Filtered gyro rates in deg/s. Pitch and yaw are flipped like Setpoints, so the two
        /// vectors can be compared directly.
        /// </summary>
        public Vector3 Gyros {
            get {
                return new Vector3(gyroADCf[0], -gyroADCf[1], -gyroADCf[2]);
            }
        }

        private RcControlsConfig_t rcControlsConfig = new RcControlsConfig_t();
        public AngleTrim_t angleTrim = new AngleTrim_t();
        private ControlRateConfig_t controlRateConfig = new ControlRateConfig_t();
        private MotorConfig_t motorConfig = new MotorConfig_t();
        private ThrottleLimitConfig_t throttleLimitConfig = new ThrottleLimitConfig_t();
        /// <summary>
        /// Channel values indexed by RcChannel. Step writes only indices 0..3 of the eight.
        /// </summary>
        public int[] rcData = new int[MAX_RC_CHANNEL];
        /// <summary>
        /// Roll, pitch and yaw lie in -500..500 after the deadband. Throttle lies in the 1000..2000
        /// range from the lookup table or the hardware map. processRcCommand overwrites roll and
        /// pitch with interpolated values.
        /// </summary>
        public float[] rcCommand = new float[4];
        private float[] prevStickDiff = new float[2];
        private float[] setpointRate = new float[3];
        private float[] rcDeflection = new float[3];
        private float[] absRcDeflection = new float[3];
        private float[] previousSetpoint = new float[3];
        /// <summary>
        /// Last output of accelerationLimit per axis, the base from which the next tick's allowed
        /// change is measured.
        /// </summary>
        private float[] accelLimitedSetpoint = new float[3];
        /// <summary>
        /// Filtered gyro rates in deg/s, ordered roll, pitch, yaw. They must persist across ticks
        /// because the filter in Step feeds back its previous value.
        /// </summary>
        public float[] gyroADCf = new float[3];
        private int bitArmed = 35;
        private bool airmodeEnabled = true;

        /// <summary>
        /// 3D-mode bands around 1500. Throttle commands within ±50 of midrc are neutral; motors use
        /// 1000..1400 when reversed and 1600 up to maxthrottle when running forward.
        /// </summary>
        public Flight3DConfig flight3D = new Flight3DConfig {
            neutral3d = 1500,
            deadband3d_throttle = 50,
            deadband3d_low = 1400,
            deadband3d_high = 1600,
        };

        /// <summary>
        /// Per-axis loop gains, rebuilt from pidProfile by parseInput and pidInitConfig.
        /// pidController copies them into pidCoefficient each tick, so edits to these public arrays
        /// take effect on the next Step.
        /// </summary>
        public float[] Kp = new float[3]; //P value
        public float[] Ki = new float[3];
        public float[] Kd = new float[3];
        public float[] Kf = new float[3];
        /// <summary>
        /// Holds the raw DMin setting per axis as parseInput stores it. pidController derives
        /// dMinPercent from pidProfile instead.
        /// </summary>
        public float[] Kdm = new float[3]; //DMin value
        private float[] maxVelocity = new float[3];
        private bool pidStabilisationEnabled = true;
        private float maxRpmScale = 100f;
        private int[] lookupThrottleRC = new int[THROTTLE_LOOKUP_LENGTH];
        /// <summary>
        /// Motor commands in 1000..2000 units, written by applyMixToMotors or the flip routine.
        /// Step permutes them into output.
        /// </summary>
        public volatile int[] motor = new int[MOTOR_COUNT];
        private int pitchAxis = 1;
        private int yawAxis = 2;
        private int throttleAxis = 3;
        public float[] axisPID = new float[3];
        public float[] axisPID_P = new float[3];
        public float[] axisPID_I = new float[3];
        public float[] axisPID_D = new float[3];
        public float[] axisPID_F = new float[3];

        /// <summary>
        /// Quad-X mixing table with one row per motor, given in constructor order roll, pitch, yaw,
        /// throttle. Each motor's mix is the dot product of the scaled roll, pitch and yaw sums
        /// with its row; every row has throttle weight 1.
        /// </summary>
        private QuadxMix[] mixerRules = new QuadxMix[] {
            new QuadxMix(1f, 1f, -1f, 1f),
            new QuadxMix(-1f, 1f, 1f, 1f),
            new QuadxMix(-1f, -1f, -1f, 1f),
            new QuadxMix(1f, -1f, 1f, 1f),
        };

        public PidProfile_t pidProfile = new PidProfile_t();

        private RxConfig_t rxConfig = new RxConfig_t();
        private MixerConfig_t mixerConfig = new MixerConfig_t();
        private MotorRuntimeConfig_t motorRuntime = new MotorRuntimeConfig_t();
        public AttitudeEstimation attitude = new AttitudeEstimation();
        private LayerMask groundMask = 0;

        private float[] itermErrorRate = new float[3];
        /// <summary>
        /// Multiplier for the extra integral gain. updateAntiGravity sets it to
        /// pidProfile.itermAcceleratorGain * 0.01 during fast throttle moves (3.5 with parseInput's
        /// 350) and back to 1 otherwise.
        /// </summary>
        public float itermAccelerator = 1f;
        private bool itermRotation = true;
        private float[] rotationAngle = new float[3];
        private float[] rotationBuffer = new float[3];
        private float degreesToRadians = 0.017453292f;
        private float[] motorMix = new float[MOTOR_COUNT];
        private float[] errorGyroIf = new float[3];
        private RxRuntimeState_t rxRuntime = new RxRuntimeState_t();
        /// <summary>
        /// Interpolation state for processRcCommand. lastRcCommand is the interpolated value
        /// carried between ticks, and rcStepSize is the increment per tick.
        /// </summary>
        private float[] lastRcCommand = new float[4];
        private float[] rcStepSize = new float[4];
        public bool isRXDataNew = true;
        /// <summary>
        /// Divisor for the interpolation step count. With rcInterpolationInterval 3 it gives 3000 /
        /// 1000 = 3 steps.
        /// </summary>
        private uint pidLooptime = 1000;
        /// <summary>
        /// Upper bound in deg/s on setpoint rates, applied by calculateSetpointRate,
        /// applyKissRates, applyQuickRates and the camera-angle scaling.
        /// </summary>
        private float maxRateLimit = 1998;
        /// <summary>
        /// Extra gain per unit of rcRate above 2 in applyBetaflightRates. An rcRate of 2.5 becomes
        /// 2.5 + 14.54 * 0.5 = 9.77.
        /// </summary>
        private float rcRateIncremental = 14.54f;
        private float fpvCamAngleCos = 1f;
        /// <summary>
        /// Ring buffer of recent throttle commands for anti-gravity. Only its first 20 slots are
        /// used.
        /// </summary>
        private int[] throttleBuffer = new int[THROTTLE_BUFFER_MAX];
        public bool antiGravity = true;
        public int throttleVelocityThreshold = 350;
        public float itermMulti = 3.5f;
        /// <summary>
        /// At 1 the yaw I-term saturation scaling in pidController is skipped; it applies only when
        /// this value is above 1.
        /// </summary>
        private float yawItermSaturationGain = 1f;
        private PidCoefficients[] pidCoefficient = new PidCoefficients[3];
        private PidAxisData[] pidData = new PidAxisData[3];
        private float[] gyroRateFiltered = new float[3];
        private float[] previousGyroRateFiltered = new float[3];
        private float[] dMinPercent = new float[3];
        public float dMin = 20f;
        public float dMinFactor = 1f;
        private LowpassState[] dMinLowpass = new LowpassState[3];
        /// <summary>
        /// Gains that turn the gyro change rate and the setpoint step into the D-min boost computed
        /// in pidController.
        /// </summary>
        private float dMinGyroGain = 0.00005f;
        private float dMinSetpointGain = 0.00005f;
        public float d_min_gain = 27f;
        public float d_min_advance = 20f;
        /// <summary>
        /// Setpoint high-pass magnitude in deg/s at which iterm relax stops integral growth
        /// entirely.
        /// </summary>
        private float itermRelaxSetpointThreshold = 20f;
        private LowpassState[] windupLowpass = new LowpassState[3];
        private ItermRelaxType itermRelaxType = ItermRelaxType.ITERM_RELAX_SETPOINT;
        private ItermRelax itermRelax = ItermRelax.ITERM_RELAX_RP;
        /// <summary>
        /// Cutoff in Hz for both the iterm relax setpoint lowpass and the D-min lowpass. At StepDt
        /// it gives a gain of about 0.611.
        /// </summary>
        private float itermRelaxCutoff = 100f;
        private float dMinLowpassHz = 10f;
        public float govenorExpectedThrottleLimit = 1f;
        public float govenor_idle_rpm = 170f;
        public bool rpm_linearization = true;
        private float averagingFilterK = 6f;
        private const int MAX_RC_CHANNEL = 8;

        /// <summary>
        /// Order matters here. setMinThrottle must come before init because initMotorRuntime copies
        /// motorConfig.minthrottle, and armed is set only after init has finished.
        /// </summary>
        public ReferenceFlightController(FlightController settings) {
            this.settings = settings;
            motorTables = new int[MOTOR_COUNT];
            // In the hardware profile the minimum is 1000 + 1000 * idleThrottle, so idle 0.05
            // gives 1050. Otherwise it is the fixed 1100.
            setMinThrottle(settings.HardwareProfile ? (uint)(PWM_RANGE_MIN + PWM_RANGE_MIN * settings.idleThrottle) : (uint)MINTHROTTLE);
            init();
            armed = true;
        }

        public string getJsonStr() {
            return jsonStr;
        }

        /// <summary>
        /// Fills the runtime motor limits that mixerInitProfile reads.
        /// </summary>
        private void initMotorRuntime(ref MotorRuntimeConfig_t runtime) {
            runtime.minthrottle = motorConfig.minthrottle;
            // Hardware max throttle scales the part above idle by motorOutputLimitPercent. Idle
            // 0.05 at 80 percent gives 1000 + 1000 * (0.05 + 0.95 * 0.8) = 1810; the uint cast
            // truncates.
            runtime.maxthrottle = settings.HardwareProfile
                ? (uint)(PWM_RANGE_MIN + PWM_RANGE_MIN * (settings.idleThrottle + (1f - settings.idleThrottle) * settings.motorOutputLimitPercent / 100f))
                : (uint)MAX_RCU;
            runtime.mincommand = 1000u;
            runtime.digitalIdleOffsetValue = 450u;
        }

        /// <summary>
        /// Defaults for the throttle curve, TPA and rates. parseInput runs after this in init and
        /// replaces thrMid8, thrExpo8, tpaRate, rcRates, rcExpo and rates.
        /// </summary>
        private void resetControlRateConfig(ControlRateConfig_t config) {
            config.thrMid8 = 50u;
            config.thrExpo8 = 0u;
            config.tpaRate = 10u;
            config.tpaBreakpoint = 1650u;
            config.ratesType = 4u;
            config.rcRates[rollAxis] = 100u;
            config.rcRates[pitchAxis] = 100u;
            config.rcRates[yawAxis] = 100u;
            config.rcExpo[rollAxis] = 0u;
            config.rcExpo[pitchAxis] = 0u;
            config.rcExpo[yawAxis] = 0u;
            config.rates[rollAxis] = 70u;
            config.rates[pitchAxis] = 70u;
            config.rates[yawAxis] = 70u;
        }

        private float getThrottlePidAttenuation() {
            return throttlePidAttenuation;
        }

        private bool isMotorProtocolDshot() {
            return false;
        }

        /// <summary>
        /// Normalises rcCommand (±500) to a deflection in -1..1, so 250 becomes 0.5. It stores both
        /// the signed and absolute values for the level, horizon, feedforward and flip code, then
        /// runs the installed rate curve.
        /// </summary>
        public void calculateSetpointRate(int axis) {
            float rcCommandf = rcCommand[axis] / 500f;
            rcDeflection[axis] = rcCommandf;
            float rcCommandfAbs = Mathf.Abs(rcCommandf);
            absRcDeflection[axis] = rcCommandfAbs;
            float angleRate = applyRates(axis, rcCommandf, rcCommandfAbs);
            // Clamped to ±1998 deg/s because applyBetaflightRates does not limit its own result.
            setpointRate[axis] = Mathf.Clamp(angleRate, -maxRateLimit, maxRateLimit);
        }

        private void resetRcControlsConfig(RcControlsConfig_t config) {
            config.deadband = 0u;
            config.yawDeadband = 0u;
            config.altHoldDeadband = 40u;
            config.altHoldFastChange = 1u;
            config.yawControlReversed = false;
        }

        public float gettAngularVelocityX() {
            return angularVelocityX;
        }

        /// <summary>
        /// Runs once per tick at the end of pidController. It refreshes throttle and motor
        /// endpoints and diverts to crash-flip if enabled. It then scales the PID sums, builds
        /// per-motor mixes, fits mix and throttle into the output range and writes the motors.
        /// </summary>
        private void mixTable(uint vbatPidCompensation) {
            calculateThrottleAndCurrentMotorEndpoints();
            // Flip mode bypasses the PID sums, airmode and the governor, but it still uses the
            // endpoints computed just above.
            if (isFlipOverAfterCrashActive()) {
                applyFlipOverAfterCrashModeToMotors();
                return;
            }
            // Sums are clamped to pidSumLimit (500 by default) and divided by 1000, so a roll sum
            // of 600 becomes 0.5 of the output span.
            float scaledAxisPidRoll = Mathf.Clamp(pidData[rollAxis].Sum, -(float)pidProfile.pidSumLimit, pidProfile.pidSumLimit) / PWM_RANGE_MIN;
            float scaledAxisPidPitch = Mathf.Clamp(pidData[pitchAxis].Sum, -(float)pidProfile.pidSumLimit, pidProfile.pidSumLimit) / PWM_RANGE_MIN;
            uint pidSumLimitYaw = pidProfile.pidSumLimitYaw;
            float scaledAxisPidYaw = Mathf.Clamp(pidData[yawAxis].Sum, -(float)pidSumLimitYaw, pidSumLimitYaw) / PWM_RANGE_MIN;
            // Yaw is negated once for the hardware profile and once more unless
            // mixerConfig.yawMotorsNormal is true. In the hardware profile with yawMotorsNormal
            // false, the two flips cancel.
            if (settings.HardwareProfile) {
                scaledAxisPidYaw = -scaledAxisPidYaw;
            }
            if (!mixerConfig.yawMotorsNormal) {
                scaledAxisPidYaw = -scaledAxisPidYaw;
            }
            // pidController passes 0, so this factor is 1 on that path.
            float vbatCompensation = vbatPidCompensation != 0u ? calculateVbatPidCompensation() : 1f;
            bool airmodeActive = isAirmodeActive();
            if (governorEnabled) {
                applyRpmGovernor();
            }
            // Both extremes start at zero, so the range always includes zero: mixes of 0.3 and 0.1
            // give a range of 0.3, not 0.2.
            float motorMixMax = 0f;
            float motorMixMin = 0f;
            for (int i = 0; i < MOTOR_COUNT; i++) {
                float mix = scaledAxisPidRoll * mixerRules[i].roll + scaledAxisPidPitch * mixerRules[i].pitch + scaledAxisPidYaw * mixerRules[i].yaw;
                mix *= vbatCompensation;
                if (mix > motorMixMax) {
                    motorMixMax = mix;
                } else if (mix < motorMixMin) {
                    motorMixMin = mix;
                }
                motorMix[i] = mix;
            }
            motorMixRange = motorMixMax - motorMixMin;
            // When the mixes span more than the whole output range they are shrunk to fit, so +0.8
            // and -0.6 become about +0.57 and -0.43. With airmode active the throttle is then
            // centred at 0.5, leaving room on both sides.
            if (motorMixRange > 1f) {
                for (int i = 0; i < MOTOR_COUNT; i++) {
                    motorMix[i] /= motorMixRange;
                }
                if (airmodeActive) {
                    mixerThrottle = 0.5f;
                }
            } else if (airmodeActive || mixerThrottle > 0.5f) {
                // Otherwise throttle is shifted so every motor stays inside 0..1. With mixes +0.3
                // and -0.2, a throttle of 0.1 rises to 0.2 and a throttle of 0.9 drops to 0.7.
                // Without airmode this happens only above half throttle.
                mixerThrottle = Mathf.Clamp(mixerThrottle, -motorMixMin, 1f - motorMixMax);
            }
            // Passes the normalised mixes on; applyMixToMotors adds throttle and converts the
            // result to motor units.
            applyMixToMotors(ref motorMix);
        }

        public float getForcedRPMLimit() {
            return forcedRPMLimit;
        }

        /// <summary>
        /// Resets a one-pole lowpass to zero with the given gain, so the first samples are pulled
        /// toward zero.
        /// </summary>
        private void lowpassInit(ref LowpassState state, float gain) {
            state.value = 0f;
            state.gain = gain;
        }

        /// <summary>
        /// Both lowpass arrays get the itermRelaxCutoff gain. With itermRelax OFF they keep gain 0,
        /// and lowpassApply then returns 0 forever.
        /// </summary>
        private void initItermRelaxFilters(float dt) {
            if (itermRelax != ItermRelax.ITERM_RELAX_OFF) {
                for (int i = 0; i < 3; i++) {
                    lowpassInit(ref windupLowpass[i], lowpassGain(itermRelaxCutoff, dt));
                    lowpassInit(ref dMinLowpass[i], lowpassGain(itermRelaxCutoff, dt));
                }
            }
        }

        public void setRunInit(bool a, string jsonStr = "") {
        }

        private bool isFailsafeActive() {
            return false;
        }

        /// <summary>
        /// One-pole IIR: the state moves by gain times the gap. With gain 0.611, state 0 and input
        /// 100 it gives 61.1, then 84.9.
        /// </summary>
        private float lowpassApply(ref LowpassState state, float input) {
            state.value += state.gain * (input - state.value);
            return state.value;
        }

        /// <summary>
        /// Rotates axisPID_P by the small angle the craft turned this tick, so a vector held in
        /// body axes follows the rotation. Skipped when itermRotation is false.
        /// </summary>
        private void rotateAxisPidP() {
            float dT = StepDt;
            if (!itermRotation) {
                return;
            }
            // Degrees per second times seconds times pi/180 gives radians. At 400 deg/s, one 2.5
            // ms tick turns 1 degree, about 0.01745 rad.
            float gyroToAngle = dT * degreesToRadians;
            for (int axis = rollAxis; axis <= yawAxis; axis++) {
                rotationAngle[axis] = gyroADCf[axis] * gyroToAngle;
            }
            if (itermRotation) {
                for (int i = 0; i < 3; i++) {
                    rotationBuffer[i] = axisPID_P[i];
                }
                rotateVector(ref rotationBuffer, ref rotationAngle);
                for (int i = 0; i < 3; i++) {
                    axisPID_P[i] = rotationBuffer[i];
                }
            }
        }

        /// <summary>
        /// Converts each mix plus throttle into motor units, clamps it to the current range and
        /// writes motor[]. Outside 3D with min 1100 and range 900, mix 0.1 and throttle 0.5 give
        /// 1100 + 900 * 0.6 = 1640.
        /// </summary>
        private void applyMixToMotors(ref float[] mix) {
            for (int i = 0; i < MOTOR_COUNT; i++) {
                float motorOutput = motorOutputMin + motorOutputRange * (motorOutputMixSign * mix[i] + mixerThrottle * mixerRules[i].throttle);
                // isFailsafeActive and isMotorProtocolDshot both return false, so the else branch
                // is the one taken.
                if (isFailsafeActive()) {
                    if (isMotorProtocolDshot()) {
                        motorOutput = motorOutput < motorRangeMin ? disarmMotorOutput : motorOutput;
                    }
                    motorOutput = Mathf.Clamp(motorOutput, disarmMotorOutput, motorRangeMax);
                } else {
                    motorOutput = Mathf.Clamp(motorOutput, motorRangeMin, motorRangeMax);
                }
                // The int cast truncates, so 1640.9 becomes 1640.
                if (armed) {
                    motor[i] = (int)motorOutput;
                } else {
                    motor[i] = (int)disarmMotorOutput;
                }
            }
        }

        /// <summary>
        /// Computes P, I, D and feedforward per axis from setpointRate and gyroADCf, then calls
        /// mixTable. It relies on state from earlier ticks: previous setpoint and gyro values for D
        /// and feedforward, the integral, the two lowpass arrays, and motorMixRange.
        /// </summary>
        public void pidController(ref PidProfile_t pid, ref AngleTrim_t angleTrimIn, uint crash_recovery) {
            float dT = StepDt;
            float pidFrequency = 1f / dT;
            for (int axis = 0; axis < 3; axis++) {
                pidCoefficient[axis].Kp = Kp[axis];
                pidCoefficient[axis].Ki = Ki[axis];
                pidCoefficient[axis].Kd = Kd[axis];
                pidCoefficient[axis].Kf = Kf[axis];
                // D-min as a fraction of D, so DMin 20 with D 30 gives 0.667. A D of zero gives 0,
                // which turns D-min off for that axis.
                dMinPercent[axis] = pid.pid[axis].D > 0f ? (float)pid.pid[axis].DMin / pid.pid[axis].D : 0f;
            }
            float tpaFactor = getThrottlePidAttenuation();
            float tpaFactorP = tpaFactor;
            bool inCrashRecovery = false;
            bool disarmed = false;
            // The level mode comes only from the ANGLE and HORIZON flags; levelRollOnly limits
            // leveling to roll.
            LevelMode levelMode = (flightMode(FlightMode.ANGLE_MODE) || flightMode(FlightMode.HORIZON_MODE)) || disarmed
                ? (levelRollOnly && !disarmed ? LevelMode.LEVEL_MODE_R : LevelMode.LEVEL_MODE_RP)
                : LevelMode.LEVEL_MODE_OFF;
            // Extra integral gain per tick, added to Ki * dT. At accelerator 1 it is 0.0025 *
            // 21.587 ≈ 0.054, and at 3.5 it is about 0.189.
            float itermAcceleratorGain = dT * itermAccelerator * ITERM_ACCELERATOR_SCALE;
            float yawDt = dT;
            // When this scaling is active, yaw's integration step shrinks as the motors near
            // saturation: a mix range of 0.8 with gain 2 gives dT * 0.4.
            if (yawItermSaturationGain > 1f) {
                yawDt *= Mathf.Clamp((1f - getMotorMixRange()) * yawItermSaturationGain, 0f, 1f);
            }
            for (int i = 0; i < 3; i++) {
                gyroRateFiltered[i] = 0f;
            }
            for (int axis = rollAxis; axis <= yawAxis; axis++) {
                gyroRateFiltered[axis] = gyroADCf[axis];
            }
            // Runs before the axis loop and uses the gyroADCf already filtered this tick.
            rotateAxisPidP();
            itermErrorRate[0] = getRcDeflection(2) * getRcDeflection(1);
            itermErrorRate[1] = getRcDeflection(2) * (0f - getRcDeflection(0));
            itermErrorRate[2] = 0f;
            // Axes are processed independently in roll, pitch, yaw order, and every per-axis
            // history array uses the same indexing.
            for (int axis = rollAxis; axis <= yawAxis; axis++) {
                float currentSetpoint = getSetpointRate(axis);
                // With the default rateAccelLimit of 0, maxVelocity is zero for roll and pitch, so
                // only yaw is slew-limited.
                if (maxVelocity[axis] > 0f) {
                    currentSetpoint = accelerationLimit(axis, currentSetpoint);
                }
                // In a level mode pidLevel replaces the stick rate (ANGLE) or adds to it
                // (HORIZON). LEVEL_MODE_R levels roll only; LEVEL_MODE_RP levels roll and pitch.
                switch (levelMode) {
                    case LevelMode.LEVEL_MODE_R:
                        if (axis != pitchAxis && axis == rollAxis) {
                            currentSetpoint = pidLevel(axis, ref pid, ref angleTrimIn, currentSetpoint);
                        }
                        break;
                    case LevelMode.LEVEL_MODE_RP:
                        if (axis != yawAxis) {
                            currentSetpoint = pidLevel(axis, ref pid, ref angleTrimIn, currentSetpoint);
                        }
                        break;
                }
                float gyroRate = gyroADCf[axis];
                float errorRate = currentSetpoint - gyroRate;
                float previousIterm = pidData[axis].I;
                float itermErrorRateAxis = errorRate;
                // inCrashRecovery is fixed false here, so relax runs whenever itermRelaxDisabled
                // is false. Only itermErrorRateAxis changes; P and D keep the raw error.
                if (!inCrashRecovery && !itermRelaxDisabled) {
                    applyItermRelax(axis, previousIterm, gyroRate, ref itermErrorRateAxis, currentSetpoint);
                    errorRate = currentSetpoint - gyroRate;
                }
                pidCoefficient[axis].Kp = Kp[axis];
                // P = Kp * error * TPA. Kp 1.281 with an error of 100 deg/s and TPA 0.9 gives
                // 115.3.
                pidData[axis].P = pidCoefficient[axis].Kp * errorRate * tpaFactorP;
                float itermGain = pidCoefficient[axis].Ki;
                float itermDt = axis == yawAxis ? yawDt : dT;
                // The integral step uses the relaxed error and is clamped to ±itermLimit (350 by
                // default). Ki 9.775 at accelerator 1 adds (0.0244 + 0.054) * error per tick.
                pidData[axis].I = Mathf.Clamp(previousIterm + (itermGain * itermDt + itermAcceleratorGain) * itermErrorRateAxis, -itermLimit, itermLimit);
                if (axis == 0) {
                    ItermErrorRateRoll = itermErrorRateAxis;
                }
                // setpointDelta is taken after acceleration limiting and leveling, and it feeds
                // both D-min and feedforward.
                float setpointDelta = currentSetpoint - previousSetpoint[axis];
                previousSetpoint[axis] = currentSetpoint;
                if (pidCoefficient[axis].Kd > 0f && !inCrashRecovery) {
                    // Derivative on measurement, not on error: the negated gyro change times 400.
                    // A rise of 1 deg/s in one tick gives -400, and setpoint steps produce no D
                    // kick.
                    float delta = (0f - (gyroRateFiltered[axis] - previousGyroRateFiltered[axis])) * pidFrequency;
                    // Constant factors from the D-min gains: 27 * 0.00005 / 10 = 0.000135 per
                    // deg/s² of gyro change, and 27 * 0.00005 * 20 * 400 / 1000 = 0.0108 per deg/s
                    // of setpoint step.
                    float dMinGyroFactor = d_min_gain * dMinGyroGain / dMinLowpassHz;
                    float dMinSetpointFactor = d_min_gain * dMinSetpointGain * d_min_advance * pidFrequency / (100f * dMinLowpassHz);
                    // An axis without D-min keeps its full D, not the factor of the axis before.
                    dMinFactor = 1f;
                    if (dMinPercent[axis] > 0f) {
                        float gyroFactor = Mathf.Abs(delta) * dMinGyroFactor;
                        float setpointFactor = Mathf.Abs(setpointDelta) * dMinSetpointFactor;
                        dMinFactor = Mathf.Max(gyroFactor, setpointFactor);
                        // Blends from dMinPercent up toward 1 by the larger factor. A dMinPercent
                        // of 0.667 with factor 0.3 gives 0.767, which is then lowpassed and capped
                        // at 1.
                        dMinFactor = dMinPercent[axis] + (1f - dMinPercent[axis]) * dMinFactor;
                        dMinFactor = lowpassApply(ref dMinLowpass[axis], dMinFactor);
                        dMinFactor = Mathf.Min(dMinFactor, 1f);
                        if (axis == 0) {
                            dMinFactorRoll = dMinFactor;
                        }
                    }
                    // D = Kd * delta * TPA * dMinFactor.
                    pidData[axis].D = pidCoefficient[axis].Kd * delta * tpaFactor * dMinFactor;
                } else {
                    pidData[axis].D = 0f;
                }
                // Stored even when D is zero, so a later nonzero D does not start from stale
                // history.
                previousGyroRateFiltered[axis] = gyroRateFiltered[axis];
                // Feedforward is disabled in ANGLE and HORIZON modes.
                float feedforwardGain = (flightMode(FlightMode.ANGLE_MODE) || flightMode(FlightMode.HORIZON_MODE)) || inCrashRecovery
                    ? 0f
                    : pidCoefficient[axis].Kf;
                if (feedforwardGain > 0f) {
                    // A feedforwardTransition of 0 (the value parseInput sets) gives full
                    // feedforward at any deflection. With 2.0, a 0.25 deflection gets half.
                    float transition = pid.feedforwardTransition > 0f ? Mathf.Min(1f, getAbsRcDeflection(axis) * pid.feedforwardTransition) : 1f;
                    // Feedforward is proportional to the setpoint change per second. Kf 0.013754
                    // (F 100) with a 10 deg/s step in one tick gives 0.013754 * 10 * 400 = 55.
                    float feedforward = feedforwardGain * transition * setpointDelta * pidFrequency;
                    if (axis == 0) {
                        feedFwd = feedforward;
                        FFtransition = transition;
                    }
                    pidData[axis].F = feedforward;
                } else {
                    pidData[axis].F = 0f;
                }
                axisPID_F[axis] = pidData[axis].F;
                // The sum is not clamped here; mixTable applies pidSumLimit.
                pidData[axis].Sum = pidData[axis].P + pidData[axis].I + pidData[axis].D + pidData[axis].F;
            }
            // With stabilisation off every term is zeroed, including the integral carried into the
            // next tick.
            if (!pidStabilisationEnabled) {
                for (int axis = rollAxis; axis <= yawAxis; axis++) {
                    pidData[axis].P = 0f;
                    pidData[axis].I = 0f;
                    pidData[axis].D = 0f;
                    pidData[axis].F = 0f;
                    pidData[axis].Sum = 0f;
                }
            }
            // Argument 0 makes the battery compensation factor 1.
            mixTable(0u);
        }

        /// <summary>
        /// Sets motor output limits from motorRuntime, once during init. The 3D values are computed
        /// only if enable3DMode is already true at that point.
        /// </summary>
        private void mixerInitProfile() {
            if (featureEnabled((uint)Feature.FEATURE_3D)) {
                disarmMotorOutput = flight3D.neutral3d;
                motorOutputLow = PWM_RANGE_MIN;
                motorOutputHigh = motorRuntime.maxthrottle;
                deadbandMotor3dHigh = flight3D.deadband3d_high;
                deadbandMotor3dLow = flight3D.deadband3d_low;
                // The 3D neutral throttle band is midrc ± deadband3d_throttle, 1450..1550 with the
                // defaults. The low and high spans are 1450 - 1000 = 450 and 2000 - 1550 = 450.
                rcCommand3dDeadBandLow = (long)rxConfig.midrc - flight3D.deadband3d_throttle;
                rcCommand3dDeadBandHigh = (long)rxConfig.midrc + flight3D.deadband3d_throttle;
                rcCommandThrottleRange3dLow = rcCommand3dDeadBandLow - PWM_RANGE_MIN;
                rcCommandThrottleRange3dHigh = 2000f - rcCommand3dDeadBandHigh;
            } else {
                disarmMotorOutput = motorRuntime.mincommand;
                motorOutputLow = motorRuntime.minthrottle;
                motorOutputHigh = motorRuntime.maxthrottle;
            }
            // Throttle span outside 3D: 2000 - 1050 = 950.
            rcCommandThrottleRange = 2000u - rxConfig.mincheck;
        }

        /// <summary>
        /// Chooses output endpoints and a 0..1 mixer throttle from rcCommand[throttleAxis] each
        /// tick. In 3D mode, below the neutral band the motors use the reversed range with a
        /// negated mix. Above the band they use the forward range, and inside it they sit at zero
        /// throttle in the forward range.
        /// </summary>
        private void calculateThrottleAndCurrentMotorEndpoints() {
            float currentThrottleInputRange = 0f;
            if (featureEnabled((uint)Feature.FEATURE_3D)) {
                // Low band: throttle grows as the command falls, so 1225 gives (1450 - 1225) / 450
                // = 0.5.
                if (rcCommand[throttleAxis] <= rcCommand3dDeadBandLow) {
                    motorOutputMixSign = -1;
                    motorOutputMin = motorOutputLow;
                    motorOutputRange = deadbandMotor3dLow - motorOutputLow;
                    motorRangeMin = motorOutputLow;
                    motorRangeMax = deadbandMotor3dLow;
                    mixerThrottle = rcCommand3dDeadBandLow - rcCommand[throttleAxis];
                    currentThrottleInputRange = rcCommandThrottleRange3dLow;
                } else if (rcCommand[throttleAxis] >= rcCommand3dDeadBandHigh) {
                    // High band: 1775 gives (1775 - 1550) / 450 = 0.5.
                    motorOutputMixSign = 1;
                    motorOutputMin = deadbandMotor3dHigh;
                    motorOutputRange = motorOutputHigh - deadbandMotor3dHigh;
                    motorRangeMin = deadbandMotor3dHigh;
                    motorRangeMax = motorOutputHigh;
                    mixerThrottle = rcCommand[throttleAxis] - rcCommand3dDeadBandHigh;
                    currentThrottleInputRange = rcCommandThrottleRange3dHigh;
                } else {
                    mixerThrottle = 0f;
                    motorOutputMixSign = 1;
                    motorOutputMin = deadbandMotor3dHigh;
                    motorOutputRange = motorOutputHigh - deadbandMotor3dHigh;
                    motorRangeMin = deadbandMotor3dHigh;
                    motorRangeMax = motorOutputHigh;
                    currentThrottleInputRange = rcCommandThrottleRange3dHigh;
                }
            } else {
                // Outside 3D, hardware throttle 0.5 gives rcCommand 1525 and (1525 - 1050) / 950 =
                // 0.5.
                mixerThrottle = rcCommand[throttleAxis] - rxConfig.mincheck;
                currentThrottleInputRange = rcCommandThrottleRange;
                motorRangeMin = motorOutputLow;
                motorRangeMax = motorOutputHigh;
                motorOutputMin = motorOutputLow;
                motorOutputRange = motorOutputHigh - motorOutputLow;
                motorOutputMixSign = 1;
            }
            // The clamp also catches commands below mincheck, which would otherwise give a
            // negative throttle.
            mixerThrottle = Mathf.Clamp(mixerThrottle / currentThrottleInputRange, 0f, 1f);
        }

        /// <summary>
        /// Linear interpolation in the 12-entry table for an input in per mille. With the default
        /// curve, 473 uses entries 4 and 5: 1400 + 73 * 100 / 100 = 1473, with integer division.
        /// Inputs must stay below 1100 so that index + 1 stays inside the table.
        /// </summary>
        private int rcLookupThrottle(int tmp) {
            int index = tmp / PERCENT;
            return lookupThrottleRC[index] + (tmp - index * PERCENT) *
                (lookupThrottleRC[index + 1] - lookupThrottleRC[index]) / PERCENT;
        }

        public int getFlightMode() {
            return flightModeIndex;
        }

        public int[] getRCData() {
            return rcData;
        }

        /// <summary>
        /// Fills all ten pidProfile slots and limits. It creates the PidCoefficient_t objects that
        /// parseInput later edits in place, so it must run first. DMin starts at 0 because the
        /// constructor does not take it.
        /// </summary>
        private void setDefaultPidProfile(PidProfile_t pid) {
            pid.pid[(int)PidIndex.PID_ROLL] = new PidCoefficient_t(40u, 40u, 30u, 0u);
            pid.pid[(int)PidIndex.PID_PITCH] = new PidCoefficient_t(58u, 50u, 35u, 0u);
            pid.pid[(int)PidIndex.PID_YAW] = new PidCoefficient_t(70u, 45u, 20u, 0u);
            pid.pid[(int)PidIndex.PID_ALT] = new PidCoefficient_t(50u, 0u, 0u, 0u);
            pid.pid[(int)PidIndex.PID_POS] = new PidCoefficient_t(15u, 0u, 0u, 0u);
            pid.pid[(int)PidIndex.PID_POSR] = new PidCoefficient_t(34u, 14u, 53u, 0u);
            pid.pid[(int)PidIndex.PID_NAVR] = new PidCoefficient_t(25u, 33u, 83u, 0u);
            pid.pid[(int)PidIndex.PID_LEVEL] = new PidCoefficient_t(50u, 50u, 75u, 0u);
            pid.pid[(int)PidIndex.PID_MAG] = new PidCoefficient_t(40u, 0u, 0u, 0u);
            pid.pid[(int)PidIndex.PID_VEL] = new PidCoefficient_t(55u, 55u, 75u, 0u);
            pid.pidSumLimit = PIDSUM_LIMIT;
            pid.pidSumLimitYaw = PIDSUM_LIMIT_YAW;
            pid.yawLowpassHz = 0u;
            pid.dtermLowpassHz = 100u;
            pid.dtermNotchHz = 260u;
            pid.dtermNotchCutoff = 160u;
            pid.dtermFilterType = 1u;
            pid.itermWindupPointPercent = 50u;
            pid.vbatPidCompensation = 0u;
            pid.pidAtMinThrottle = 1u;
            pid.levelAngleLimit = 55u;
            pid.setpointRelaxRatio = 100u;
            pid.dtermSetpointWeight = 0u;
            pid.yawRateAccelLimit = 100u;
            pid.rateAccelLimit = 0u;
            pid.itermThrottleThreshold = 300u;
            pid.itermAcceleratorGain = 50u;
            pid.crashTime = 500u;
            pid.crashDelay = 0u;
            pid.crashRecoveryAngle = 10u;
            pid.crashRecoveryRate = 100u;
            pid.crashDThreshold = 50u;
            pid.crashGThreshold = 400u;
            pid.crashSetpointThreshold = 350u;
            pid.crashRecovery = CrashRecovery.PID_CRASH_RECOVERY_OFF;
            pid.horizonTiltEffect = 75u;
            pid.horizonTiltExpertMode = 0u;
            pid.crashLimitYaw = 200u;
            pid.itermLimit = 350u;
        }

        /// <summary>
        /// Builds the 12-point curve for rcLookupThrottle, then installs the rate curve. Point i
        /// sits at 10 * i percent. With thrMid8 50 and thrExpo8 0 the points are 0, 100, ..., 1100
        /// before the offset, so the curve is linear: 1000 at zero and 2000 at i = 10.
        /// </summary>
        private void generateThrottleCurve() {
            for (int i = 0; i < THROTTLE_LOOKUP_LENGTH; i++) {
                // tmp is the distance from the midpoint in percent. y is the half-range on that
                // side, so the expo term is normalised; it stays 1 at the midpoint.
                int tmp = 10 * i - (int)controlRateConfig.thrMid8;
                uint y = 1u;
                if (tmp > 0) {
                    y = 101u - controlRateConfig.thrMid8;
                }
                if (tmp < 0) {
                    y = controlRateConfig.thrMid8;
                }
                // Value in tenths of a percent: 10 * mid plus tmp * (100 - expo + expo * tmp² /
                // y²) / 10, computed in long with integer division.
                lookupThrottleRC[i] = (int)(10L * controlRateConfig.thrMid8 +
                                            tmp * ((long)(100u - controlRateConfig.thrExpo8) +
                                                   (long)controlRateConfig.thrExpo8 * (tmp * tmp) / (long)(y * y)) / 10L);
                // Adds 1000; the multiply and divide by MIN_RCU cancel in integer arithmetic.
                lookupThrottleRC[i] = MIN_RCU + MIN_RCU * lookupThrottleRC[i] / MIN_RCU;
            }
            // Because the rate curve is installed here, calculateSetpointRate works only after
            // init has reached this point.
            applyRates = new RatesFunction(applyBetaflightRates);
        }

        /// <summary>
        /// A mass of exactly zero turns anti-gravity off; any other value turns it on.
        /// </summary>
        public void setBatteryMassEffect(float mass) {
            if (mass == 0) {
                antiGravity = false;
            } else {
                antiGravity = true;
            }
        }

        private void Start() { }

        /// <summary>
        /// Stores the string that getJsonStr returns and passes it to setRunInit.
        /// </summary>
        public void setValues(string jsonStr) {
            this.jsonStr = jsonStr;
            setRunInit(true, jsonStr);
        }

        /// <summary>
        /// Clears the history that D, feedforward and the two lowpass filters keep between ticks.
        /// Integral terms in pidData are not reset here.
        /// </summary>
        public void pidResetErrorGyroState() {
            for (int i = 0; i < 3; i++) {
                errorGyroIf[i] = 0;
                previousGyroRateFiltered[i] = 0;
                previousSetpoint[i] = 0;
                dMinLowpass[i].value = 0.0f;
                windupLowpass[i].value = 0.0f;
            }

            for (int i = 0; i < 2; i++) {
                prevStickDiff[i] = 0;
            }
        }

        public float gettAngularVelocityY() {
            return angularVelocityY;
        }

        /// <summary>
        /// Sets the governor gains and limits. govenorDelayK becomes 2 / averagingFilterK, which is
        /// 1/3 with the default of 6.
        /// </summary>
        private void initGovenor() {
            govenor_init = false;
            govenorAccelerationLimit = 250f;
            govenorDecelerationLimit = 250f;
            govenorExpectedThrottleLimit = 1f;
            govenor_idle_rpm = 17f;
            govenorPGain = 3.0000001e-05f;
            govenorIGain = 3.75e-06f;
            govenorDGain = 0.00011999999f;
            govenorDelayK = 2f / averagingFilterK;
            rpm_linearization = true;
        }

        public void setFlightMode() {}

        /// <summary>
        /// Returns a rate setpoint that pushes the craft toward a stick-set angle. errorAngle is in
        /// degrees: the stick angle clamped to ±levelAngleLimit minus the trimmed attitude divided
        /// by 10.
        /// </summary>
        private float pidLevel(int axis, ref PidProfile_t pid, ref AngleTrim_t angCfg, float currentSetpoint) {
            // With limit 55, deflection 0.5, attitude 100 and zero trim: 27.5 - 10 = 17.5 degrees.
            float errorAngle = Mathf.Clamp(pid.levelAngleLimit * getRcDeflection(axis), -(float)pid.levelAngleLimit, pid.levelAngleLimit)
                               - (attitude.angles[axis] - angCfg.angles[axis]) / 10f;
            // ANGLE replaces the rate outright: 17.5 * levelGain 5 = 87.5 deg/s.
            if (flightMode(FlightMode.ANGLE_MODE)) {
                //ANGLE mode - control is angle based
                currentSetpoint = errorAngle * levelGain;
            } else {
                //HORIZON mode - direct sticks control is applied to rate PID
                float horizonLevelStrength = getHorizonLevelStrength();
                // HORIZON keeps the stick rate and adds the level correction, weighted by
                // getHorizonLevelStrength, which falls toward 0 as the stick moves.
                currentSetpoint += errorAngle * horizonGain * horizonLevelStrength;
            }

            return currentSetpoint;
        }

        public float[] getGyroADCF() {
            return gyroADCf;
        }

        public void settAngularVelocityZ(float netAngularVelocityZ) {
            angularVelocityZ = netAngularVelocityZ;
        }

        /// <summary>
        /// Derives loop constants from pidProfile. init calls it after parseInput, so the values
        /// set there are used; Kf is not touched here.
        /// </summary>
        private void pidInitConfig(ref PidProfile_t pid) {
            for (int axis = rollAxis; axis <= yawAxis; axis++) {
                Kp[axis] = PTERM_SCALE * pid.pid[axis].P;
                Ki[axis] = ITERM_SCALE * pid.pid[axis].I;
                Kd[axis] = DTERM_SCALE * pid.pid[axis].D;
            }
            dtermSetpointWeight = pid.dtermSetpointWeight / 127f;
            // setpointRelaxRatio 75 from parseInput gives 1 / 0.75 = 1.333.
            relaxFactor = 1f / (pid.setpointRelaxRatio / 100f);
            levelGain = pid.pid[(int)PidIndex.PID_LEVEL].P / 10f;
            horizonGain = pid.pid[(int)PidIndex.PID_LEVEL].I / 10f;
            horizonTransition = pid.pid[(int)PidIndex.PID_LEVEL].D;
            horizonTiltExpertMode = pid.horizonTiltExpertMode;
            // The default horizonTiltEffect of 75 gives a cutoff of (175 - 75) * 1.8 = 180 degrees
            // and a factor ratio of 0.25.
            horizonCutoffDegrees = (175u - pid.horizonTiltEffect) * 1.8f;
            horizonFactorRatio = (100u - pid.horizonTiltEffect) * 0.01f;
            // Per-tick setpoint change allowed by accelerationLimit. yawRateAccelLimit 100 gives
            // 100 * 100 * 0.0025 = 25 deg/s per tick; rateAccelLimit 0 turns off roll and pitch
            // limiting.
            maxVelocity[rollAxis] = maxVelocity[pitchAxis] = pid.rateAccelLimit * 100f * StepDt;
            maxVelocity[yawAxis] = pid.yawRateAccelLimit * 100u * StepDt;
            float itermWindupPoint = pid.itermWindupPointPercent / 100f;
            // A windup point of 50 percent gives 2.
            itermWindupPointInv = 1f / (1f - itermWindupPoint);
            crashTimeLimitUs = (int)pid.crashTime * MIN_RCU;
            crashTimeDelayUs = (int)pid.crashDelay * MIN_RCU;
            crashRecoveryAngleDeciDegrees = (int)pid.crashRecoveryAngle * 19;
            crashRecoveryRate = pid.crashRecoveryRate;
            crashGyroThreshold = pid.crashGThreshold;
            crashDtermThreshold = pid.crashDThreshold;
            crashSetpointThreshold = pid.crashSetpointThreshold;
            crashLimitYaw = pid.crashLimitYaw;
            itermLimit = pid.itermLimit;
        }

        /// <summary>
        /// Expo blends x³ with x, rcRates / 1000 sets the base, and the rates term boosts output
        /// near full stick. At x = 1 with expo 0, rcRates 100 and rates 70: 2000 * (1 / 0.3) * 0.1
        /// ≈ 667 deg/s.
        /// </summary>
        private float applyKissRates(int axis, float rcCommandf, float rcCommandfAbs) {
            float kissExpo = controlRateConfig.rcExpo[axis] / 100f;
            float kissRpyUseRates = 1f / Mathf.Clamp(1f - rcCommandfAbs * (controlRateConfig.rates[axis] / 100f), 0.01f, 1f);
            float kissRcCommandf = (Mathf.Pow(rcCommandf, 3f) * kissExpo + rcCommandf * (1f - kissExpo)) * (controlRateConfig.rcRates[axis] / PWM_RANGE_MIN);
            return Mathf.Clamp(2000f * kissRpyUseRates * kissRcCommandf, -maxRateLimit, maxRateLimit);
        }

        private float getRcDeflection(int axis) {
            return rcDeflection[axis];
        }

        public void setCamAngle(int camAngle) {
            setCameraCompensationAngle(camAngle);
        }

        /// <summary>
        /// rcRates is the centre sensitivity in deg/s and rates the full-stick rate; expo bends
        /// only the part above the centre. With rcRates 70, rates 670 and expo 0, full stick gives
        /// 70 + 600 = 670 and half stick gives 35 + 600 * 0.25 = 185.
        /// </summary>
        private float applyActualRates(int axis, float rcCommandf, float rcCommandfAbs) {
            float expof = controlRateConfig.rcExpo[axis] / 100f;
            expof = rcCommandfAbs * (Mathf.Pow(rcCommandf, 5f) * expof + rcCommandf * (1f - expof));
            float centerSensitivity = controlRateConfig.rcRates[axis];
            float stickMovement = Mathf.Max(0f, controlRateConfig.rates[axis] - centerSensitivity);
            return rcCommandf * centerSensitivity + stickMovement * expof;
        }

        /// <summary>
        /// Expo reshapes x as (1 + e(x² - 1)) x, with e in percent, and the rate then grows with
        /// |x|. rcRates 100, rates 70 and x = 1 give 100 * 1.7 = 170.
        /// </summary>
        private float applyRaceFlightRates(int axis, float rcCommandf, float rcCommandfAbs) {
            rcCommandf = (1f + 0.01f * controlRateConfig.rcExpo[axis] * (rcCommandf * rcCommandf - 1f)) * rcCommandf;
            return controlRateConfig.rcRates[axis] * rcCommandf * (1f + rcCommandfAbs * controlRateConfig.rates[axis] * 0.01f);
        }

        /// <summary>
        /// Rebuilds all configuration from defaults and settings. The default profile comes before
        /// parseInput, which edits its objects. parseInput comes before the throttle curve and
        /// pidInitConfig, which read its values, and initMotorRuntime comes before
        /// mixerInitProfile.
        /// </summary>
        public void init() {
            setDefaultPidProfile(pidProfile);
            resetRxConfig(rxConfig);
            resetRcControlsConfig(rcControlsConfig);
            resetControlRateConfig(controlRateConfig);
            initMotorRuntime(ref motorRuntime);
            // Overwrites most of the defaults just set with values from settings.
            parseInput();
            generateThrottleCurve();
            pidInitConfig(ref pidProfile);
            mixerInitProfile();
            setCameraCompensationAngle(0);
            airmodeEnabled = true;
            // Sets forcedRPMLimit and maxRpmScale to 1; the governor's RPM target reads
            // forcedRPMLimit.
            maxRpmScale = forcedRPMLimit = 1f;
            initItermRelaxFilters(StepDt);
        }

        /// <summary>
        /// Twice rcRates is the centre rate, and rates above it raise the full-stick rate through a
        /// super factor. With rates at or below 2 * rcRates the factor config is 0 and the curve is
        /// linear, so rcRates 100 gives 200 * x.
        /// </summary>
        private float applyQuickRates(int axis, float rcCommandf, float rcCommandfAbs) {
            float rcRate = controlRateConfig.rcRates[axis] * 2u;
            float maxDps = Mathf.Max(controlRateConfig.rates[axis], rcRate);
            float expof = controlRateConfig.rcExpo[axis] / 100f;
            float superFactorConfig = (maxDps / rcRate - 1f) / (maxDps / rcRate);
            float curve = Mathf.Pow(rcCommandfAbs, 3f) * expof + rcCommandfAbs * (1f - expof);
            float superFactor = 1f / Mathf.Clamp(1f - curve * superFactorConfig, 0.01f, 1f);
            return Mathf.Clamp(rcCommandf * rcRate * superFactor, -maxRateLimit, maxRateLimit);
        }

        /// <summary>
        /// First-order rotation by small angles, applied about each axis in turn. Each step mixes
        /// the other two components using the angle as the sine and 1 as the cosine, so it holds
        /// only for small angles per tick.
        /// </summary>
        private void rotateVector(ref float[] v, ref float[] rotation) {
            for (int i = 0; i < 3; i++) {
                int i1 = (i + 1) % 3;
                int i2 = (i + 2) % 3;
                float tmp = v[i1] + v[i2] * rotation[i];
                v[i2] -= v[i1] * rotation[i];
                v[i1] = tmp;
            }
        }

        public void setHFBF(object debridgeHF) {
        }

        public void setRunThreaded(bool a) {
        }

        public float gettAngularVelocityZ() {
            return angularVelocityZ;
        }

        private bool isAntiGravityEnabled() {
            return antiGravity;
        }

        private IEnumerator waitForDroneToSettle() {
            yield break;
        }

        /// <summary>
        /// Bit test against flightModeFlags.
        /// </summary>
        private bool flightMode(FlightMode flightModeFlag) {
            if (((int)flightModeFlags & (int)flightModeFlag) <= 0) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read and clear: returns true once after the flag is set, then false until it is set
        /// again.
        /// </summary>
        public bool getCamAngleChanged() {
            if (camAngleChanged) {
                camAngleChanged = false;
                return true;
            }

            return false;
        }

        public void antiWindUp(Rigidbody body) {
        }

        /// <summary>
        /// Crash-flip motor output. For each motor, the stick axis with the larger deflection sets
        /// a reversed mix, and motors that would run near the bottom are cut. With min 1100, range
        /// 900 and roll 0.5, a motor with roll weight -1 gets 1550 - 20 = 1530, while one with
        /// weight 1 falls below 1120 and gets disarmMotorOutput.
        /// </summary>
        private void applyFlipOverAfterCrashModeToMotors() {
            if (armed) {
                for (int i = 0; i < MOTOR_COUNT; i++) {
                    motor[i] = 0;
                    if (getAbsRcDeflection(rollAxis) > getAbsRcDeflection(pitchAxis)) {
                        motorMix[i] = getRcDeflection(rollAxis) * mixerRules[i].roll * -1f;
                    } else {
                        motorMix[i] = getRcDeflection(pitchAxis) * mixerRules[i].pitch * -1f;
                    }
                    float motorOutput = motorOutputMin + motorOutputRange * motorMix[i];
                    motorOutput = motorOutput < motorOutputMin + CRASHFLIP_MOTOR_DEADBAND ? disarmMotorOutput : motorOutput - CRASHFLIP_MOTOR_DEADBAND;
                    motor[i] = (int)motorOutput;
                }
                return;
            }
            // When not armed, every motor is set to 1000.
            for (int i = 0; i < MOTOR_COUNT; i++) {
                motor[i] = MIN_RCU;
            }
        }

        /// <summary>
        /// Receiver defaults. mincheck 1050 is the throttle floor that updateRcCommands and the
        /// mixer measure from, and rcInterpolation 3 with interval 3 drives the three-step
        /// interpolation in processRcCommand.
        /// </summary>
        private void resetRxConfig(RxConfig_t config) {
            config.serialrxProvider = 0u;
            config.sbusInversion = 0u;
            config.spektrumSatBind = 0u;
            config.spektrumSatBindAutoReset = 0u;
            config.rssiChannel = 0u;
            config.rssiInvert = 0u;
            config.rxSpiProtocol = 0u;
            config.halfDuplex = 1u;
            config.midrc = MIDRC;
            config.mincheck = 1050u;
            config.maxcheck = 1900u;
            config.rxMinUsec = MIN_RC_CHANNEL;
            config.rxMaxUsec = MAX_RC_CHANNEL_RANGE;
            config.rcSmoothingType = 0u;
            config.rcSmoothingCutoff = RC_SMOOTHING_CUTOFF;
            config.rcSmoothingDebugAxis = 0u;
            config.rcInterpolation = 3u;
            config.rcInterpolationChannels = 0u;
            config.rcInterpolationInterval = 3u;
            config.fpvCamAngleDegrees = 0u;
            config.airModeActivateThreshold = 32u;
            config.maxAuxChannel = 6u;
        }

        public bool getArmed() {
            return armed;
        }

        private uint getRxRefreshRate() {
            return rxRuntime.rxRefreshRate;
        }

        /// <summary>
        /// Rotates the roll and yaw setpoints by the camera tilt, caching sin and cos until the
        /// angle changes. At 30 degrees, roll 100 and yaw 0 become roll 86.6 and yaw 50.
        /// </summary>
        public void scaleRcCommandToFpvCamAngle() {
            if (lastFpvCamAngleDegrees != rxConfig.fpvCamAngleDegrees) {
                lastFpvCamAngleDegrees = rxConfig.fpvCamAngleDegrees;
                fpvCamAngleCos = Mathf.Cos(rxConfig.fpvCamAngleDegrees * 0.01745f);
                fpvCamAngleSin = Mathf.Sin(rxConfig.fpvCamAngleDegrees * 0.01745f);
            }

            float roll = setpointRate[0];
            float yaw = setpointRate[2];
            setpointRate[0] = Mathf.Clamp(roll * fpvCamAngleCos - yaw * fpvCamAngleSin, -maxRateLimit, maxRateLimit);
            setpointRate[2] = Mathf.Clamp(yaw * fpvCamAngleCos + roll * fpvCamAngleSin, -maxRateLimit, maxRateLimit);
        }

        public void settAngularVelocityX(float netAngularVelocityX) {
            angularVelocityX = netAngularVelocityX;
        }

        /// <summary>
        /// Variant of updateRcCommands in which yaw is always negated, 3D mode uses a 0..1000
        /// throttle span, and no throttle limit is applied.
        /// </summary>
        public void updateRcCommands_() {
            int tmp;
            if (rcData[3] < (long)controlRateConfig.tpaBreakpoint) {
                throttlePidAttenuation = 1f;
            } else {
                int tpaPercent = rcData[3] >= MAX_RCU
                    ? PERCENT - (int)controlRateConfig.tpaRate
                    : PERCENT - (int)((long)controlRateConfig.tpaRate * (rcData[3] - (long)controlRateConfig.tpaBreakpoint) / (long)(2000u - controlRateConfig.tpaBreakpoint));
                throttlePidAttenuation = tpaPercent / 100f;
            }

            for (int axis = 0; axis < 3; axis++) {
                tmp = (int)Mathf.Min(Mathf.Abs((float)(rcData[axis] - (long)rxConfig.midrc)), 500f);
                if (axis <= 1) {
                    tmp = tmp > (long)rcControlsConfig.deadband ? tmp - (int)rcControlsConfig.deadband : 0;
                    rcCommand[axis] = tmp;
                } else {
                    tmp = tmp > (long)rcControlsConfig.yawDeadband ? tmp - (int)rcControlsConfig.yawDeadband : 0;
                    rcCommand[axis] = -tmp;
                }

                if (rcData[axis] < (long)rxConfig.midrc) {
                    rcCommand[axis] = 0f - rcCommand[axis];
                }
            }

            if (featureEnabled((uint)Feature.FEATURE_3D)) {
                tmp = Mathf.Clamp(rcData[3], MIN_RCU, MAX_RCU);
                tmp -= MIN_RCU;
            } else {
                tmp = (int)Mathf.Clamp((float)rcData[3], (float)rxConfig.mincheck, 2000f);
                tmp = (int)((tmp - (long)rxConfig.mincheck) * 1000L / (long)(2000u - rxConfig.mincheck));
            }

            rcCommand[3] = rcLookupThrottle(tmp);
        }

        public bool getPidStabilisation() {
            return pidStabilisationEnabled;
        }

        private void setItermAccelerator(float value) {
            itermAccelerator = value;
        }

        private bool isFlipOverAfterCrashActive() {
            return flipOverAfterCrashMode;
        }

        public void settAngularVelocityY(float netAngularVelocityY) {
            angularVelocityY = netAngularVelocityY;
        }

        /// <summary>
        /// Keeps the recent throttle commands in a ring buffer and compares the newest with the one
        /// written 20 calls earlier. The buffer starts at zero, so a throttle command above 1350
        /// makes the first 20 calls look like a fast change.
        /// </summary>
        private void updateAntiGravity(int currentRxRefreshRate) {
            int bufferDivider = 5;
            // 100 / 5 = 20, which lies inside the 1..20 clamp.
            int bufferLength = Mathf.Clamp(PERCENT / bufferDivider, 1, THROTTLE_BUFFER_MAX);
            int throttleThreshold = (int)pidProfile.itermThrottleThreshold;
            // The int cast truncates the float throttle command.
            throttleBuffer[throttleBufferIndex++] = (int)rcCommand[throttleAxis];
            if (throttleBufferIndex >= bufferLength) {
                throttleBufferIndex = 0;
            }

            // After the increment, the slot at throttleBufferIndex holds the oldest entry, the one
            // overwritten on the next call.
            rcCommandSpeed = (int)rcCommand[throttleAxis] - throttleBuffer[throttleBufferIndex];

            // Above the threshold (350 after parseInput) the accelerator becomes
            // itermAcceleratorGain * 0.01, which is 3.5 with parseInput's 350.
            if (Mathf.Abs(rcCommandSpeed) > throttleThreshold) {
                itermAccelerator = itermMulti;
                setItermAccelerator(pidProfile.itermAcceleratorGain * 0.01f);
            } else {
                setItermAccelerator(1f);
            }

            // Stamped 4 ms ahead of the simulated clock.
            itermAcceleratorNextUpdate = simulatedTime + 0.004f;
        }

        /// <summary>
        /// Horizon leveling strength in 0..1, from stick deflection and tilt. In the default mode
        /// (factor ratio 0.25, transition 75), level flight with 0.3 stick starts at 0.7 and gives
        /// (0.7 - 1) * 100 / 75 + 1 = 0.6.
        /// </summary>
        private float getHorizonLevelStrength() {
            float horizonLevelStrength = 1f - Mathf.Max(getAbsRcDeflection(rollAxis), getAbsRcDeflection(pitchAxis));
            float currentInclination = Mathf.Max(Mathf.Abs(attitude.angles[0]), Mathf.Abs(attitude.angles[1])) / 10f;

            // Expert mode 1 multiplies by a tilt ratio that reaches 0 at horizonCutoffDegrees; a
            // zero transition or cutoff turns leveling off.
            if (horizonTiltExpertMode == 1u) {
                if (horizonTransition > 0f && horizonCutoffDegrees > 0f) {
                    float inclinationLevelRatio = Mathf.Clamp((horizonCutoffDegrees - currentInclination) / horizonCutoffDegrees, 0f, 1f);
                    horizonLevelStrength = (horizonLevelStrength - 1f) * 100f / horizonTransition + 1f;
                    horizonLevelStrength *= inclinationLevelRatio;
                } else {
                    horizonLevelStrength = 0f;
                }
            } else {
                float sensitFact;
                // Below ratio 1.01 the transition shrinks with tilt. At 90 degrees the factor is
                // 0.625 and sensitFact 46.9, so leveling fades faster as the stick moves.
                if (horizonFactorRatio < 1.01f) {
                    float factor = (180f - currentInclination) / 180f * (1f - horizonFactorRatio) + horizonFactorRatio;
                    sensitFact = horizonTransition * factor;
                } else {
                    sensitFact = horizonTransition;
                }
                horizonLevelStrength = sensitFact <= 0f ? 0f : (horizonLevelStrength - 1f) * (100f / sensitFact) + 1f;
            }

            //constrain final return to 0.0 <> 1.0
            return Mathf.Clamp(horizonLevelStrength, 0f, 1f);
        }

        private float getMotorRpm(int motorIndex) {
            return 0f;
        }

        public void setMinThrottle(uint minThrottle) {
            motorConfig.minthrottle = minThrottle;
        }

        public void getRCDataRaw(object source, bool raw, bool normalized) {
        }

        /// <summary>
        /// Runs anti-gravity, interpolates the roll and pitch commands, computes setpoint rates and
        /// applies camera-angle scaling. It must follow updateRcCommands, whose rcCommand values it
        /// consumes and partly overwrites.
        /// </summary>
        public void processRcCommand() {
            if (isRXDataNew) {
                // Fixed receiver refresh value; interpolation mode 2 adds 1000 to it.
                currentRxRefreshRate = 20000u;
                if (isAntiGravityEnabled()) {
                    updateAntiGravity((int)currentRxRefreshRate);
                }
            }

            // rcInterpolationChannels 0 gives 2 channels, so only roll and pitch are interpolated
            // while yaw and throttle pass through.
            uint channelCount = rxConfig.rcInterpolationChannels + 2u;
            uint updatedChannel = 0u;
            if (rxConfig.rcInterpolation != 0u) {
                uint rxRefreshRate;
                switch (rxConfig.rcInterpolation) {
                    case 2:
                        rxRefreshRate = currentRxRefreshRate + 1000u;
                        break;
                    case 3:
                        // Mode 3, the default: 3 * 1000 = 3000, which pidLooptime 1000 below turns
                        // into 3 steps.
                        rxRefreshRate = 1000u * rxConfig.rcInterpolationInterval;
                        break;
                    default:
                        rxRefreshRate = getRxRefreshRate();
                        break;
                }

                if (isRXDataNew && rxRefreshRate != 0u) {
                    // Step sets isRXDataNew on every call, so the step count resets to 3 and the
                    // step size is recomputed each tick. lastRcCommand therefore covers a third of
                    // the remaining gap per tick: a jump from 0 to 300 yields 100, 166.7, 211.1
                    // and so on.
                    rcInterpolationStepCount = (int)(rxRefreshRate / pidLooptime);
                    for (int i = 0; i < channelCount; i++) {
                        rcStepSize[i] = (rcCommand[i] - lastRcCommand[i]) / rcInterpolationStepCount;
                    }
                } else {
                    rcInterpolationStepCount--;
                }

                // The interpolated value replaces rcCommand for those channels, so
                // calculateSetpointRate sees the smoothed value.
                if (rcInterpolationStepCount > 0) {
                    updatedChannel = 0u;
                    for (; updatedChannel < channelCount; updatedChannel++) {
                        lastRcCommand[updatedChannel] += rcStepSize[updatedChannel];
                        rcCommand[updatedChannel] = lastRcCommand[updatedChannel];
                    }
                }
            } else {
                rcInterpolationStepCount = 0;
            }

            // With fresh data all three axes are recomputed; otherwise axes 0 through
            // min(updatedChannel, yaw) are.
            if (isRXDataNew || updatedChannel != 0u) {
                uint maxUpdatedAxis = isRXDataNew
                    ? (uint)yawAxis
                    : (uint)Mathf.Min((float)updatedChannel, (float)yawAxis);
                for (int axis = rollAxis; axis <= maxUpdatedAxis; axis++) {
                    calculateSetpointRate(axis);
                }

                // Camera scaling mixes roll into yaw and back, so it must see both setpoints
                // already computed.
                if (rxConfig.fpvCamAngleDegrees != 0u) {
                    scaleRcCommandToFpvCamAngle();
                }
            }
        }

        /// <summary>
        /// Converts rcData into rcCommand and the TPA factor. For sticks it takes the distance from
        /// midrc capped at 500, subtracts the deadband and restores the sign, so 1750 gives 250 and
        /// 1250 gives -250. Throttle is clamped to 1050..2000, scaled to per mille, optionally
        /// limited, then mapped through the throttle curve.
        /// </summary>
        public void updateRcCommands() {
            int tmp;
            // TPA is 1 below the breakpoint, then falls linearly to 100 - tpaRate percent at 2000.
            // With breakpoint 1650 and rate 20, 1825 gives 100 - 20 * 175 / 350 = 90, so 0.9.
            if (rcData[throttleAxis] < (long)controlRateConfig.tpaBreakpoint) {
                throttlePidAttenuation = 1f;
            } else {
                int tpaPercent = rcData[throttleAxis] >= MAX_RCU
                    ? PERCENT - (int)controlRateConfig.tpaRate
                    : PERCENT - (int)((long)controlRateConfig.tpaRate * (rcData[throttleAxis] - (long)controlRateConfig.tpaBreakpoint) / (long)(2000u - controlRateConfig.tpaBreakpoint));
                throttlePidAttenuation = tpaPercent / 100f;
            }

            for (int axis = 0; axis < 3; axis++) {
                tmp = (int)Mathf.Min(Mathf.Abs((float)(rcData[axis] - (long)rxConfig.midrc)), 500f);
                if (axis == 0 || axis == 1) {
                    tmp = tmp > (long)rcControlsConfig.deadband ? tmp - (int)rcControlsConfig.deadband : 0;
                    rcCommand[axis] = tmp;
                } else {
                    tmp = tmp > (int)rcControlsConfig.yawDeadband ? tmp - (int)rcControlsConfig.yawDeadband : 0;
                    // -(reversed ? 1 : -1) is +1 normally and -1 when yawControlReversed is set,
                    // before the sign restore below.
                    rcCommand[axis] = tmp * -(rcControlsConfig.yawControlReversed ? 1 : -1);
                }

                if (rcData[axis] < (long)rxConfig.midrc) {
                    rcCommand[axis] = 0f - rcCommand[axis];
                }
            }

            // A value of 1500 gives (1500 - 1050) * 1000 / 950 = 473 after integer division.
            tmp = (int)Mathf.Clamp((float)rcData[throttleAxis], (float)rxConfig.mincheck, 2000f);
            tmp = (int)((tmp - (long)rxConfig.mincheck) * 1000L / (long)(2000u - rxConfig.mincheck));
            // Off by default; when enabled at 80 percent it turns 1000 into 800.
            if (throttleLimitConfig.throttleLimitEnabled) {
                tmp = tmp * (int)throttleLimitConfig.throttleLimitPercent / PERCENT;
            }

            rcCommand[throttleAxis] = rcLookupThrottle(tmp);
        }

        /// <summary>
        /// Default rate curve. With rcRates 100, rates 70, expo 0 and x = 0.5: 200 * 1 * 0.5 = 100,
        /// times 1 / (1 - 0.35), gives about 153.8 deg/s. At full stick it gives 200 / 0.3 ≈ 667.
        /// </summary>
        private float applyBetaflightRates(int axis, float rcCommandf, float rcCommandfAbs) {
            if (controlRateConfig.rcExpo[axis] != 0u) {
                float expof = controlRateConfig.rcExpo[axis] / 100f;
                // Expo blends x·|x|³ with x; the zero check skips the Pow call.
                rcCommandf = rcCommandf * Mathf.Pow(rcCommandfAbs, 3f) * expof + rcCommandf * (1f - expof);
            }

            float rcRate = controlRateConfig.rcRates[axis] / 100f;
            if (rcRate > 2f) {
                rcRate += rcRateIncremental * (rcRate - 2f);
            }

            float angleRate = 200f * rcRate * rcCommandf;
            if (controlRateConfig.rates[axis] != 0u) {
                // The denominator is clamped at 0.01, so the super factor never exceeds 100.
                float rcSuperfactor = 1f / Mathf.Clamp(1f - rcCommandfAbs * (controlRateConfig.rates[axis] / 100f), 0.01f, 1f);
                angleRate *= rcSuperfactor;
            }

            return angleRate;
        }

        public bool getResetErrorState() {
            return resetErrorState;
        }

        public bool getFlipOverAfterCrashMode() {
            return flipOverAfterCrashMode;
        }

        /// <summary>
        /// Copies per-axis tuning from settings into pidProfile and controlRateConfig and
        /// recomputes Kp, Ki, Kd and Kf, then sets fixed TPA, relax and anti-gravity values.
        /// PidCoefficient_t is a class, so the edits go straight into the profile's object, and the
        /// write-back reassigns the same reference.
        /// </summary>
        public void parseInput() {
            for (int axis = 0; axis < 3; axis++) {
                PidCoefficient_t coefficient = pidProfile.pid[axis];
                // The uint casts truncate the settings floats, so 45.9 becomes 45.
                float p = axis == 0 ? settings.rollP : axis == 1 ? settings.pitchP : settings.yawP;
                coefficient.P = (uint)p;
                float i = axis == 0 ? settings.rollI : axis == 1 ? settings.pitchI : settings.yawI;
                coefficient.I = (uint)i;
                float d = axis == 0 ? settings.rollD : axis == 1 ? settings.pitchD : settings.yawD;
                coefficient.D = (uint)d;
                float dMinValue = axis == 0 ? settings.dMinRoll : axis == 1 ? settings.dMinPitch : settings.dMinYaw;
                coefficient.DMin = (uint)dMinValue;
                float f = axis == 0 ? settings.rollF : axis == 1 ? settings.pitchF : settings.yawF;
                coefficient.F = (uint)f;
                pidProfile.pid[axis] = coefficient;
                Kp[axis] = PTERM_SCALE * coefficient.P;
                Ki[axis] = ITERM_SCALE * coefficient.I;
                Kd[axis] = DTERM_SCALE * coefficient.D;
                // F 100 gives Kf 0.013754.
                Kf[axis] = FEEDFORWARD_SCALE * coefficient.F / 100f;
                Kdm[axis] = coefficient.DMin;

                float rcRate = axis == 0 ? settings.rcRateRoll : axis == 1 ? settings.rcRatePitch : settings.rcRateYaw;
                // Rate settings are stored in hundredths: rcRate 1.0 becomes 100 and super rate
                // 0.7 becomes 70.
                controlRateConfig.rcRates[axis] = (uint)Mathf.RoundToInt(100f * rcRate);
                float expo = axis == 0 ? settings.expoRoll : axis == 1 ? settings.expoPitch : settings.expoYaw;
                controlRateConfig.rcExpo[axis] = (uint)Mathf.RoundToInt(100f * expo);
                float superRate = axis == 0 ? settings.superRateRoll : axis == 1 ? settings.superRatePitch : settings.superRateYaw;
                controlRateConfig.rates[axis] = (uint)Mathf.RoundToInt(100f * superRate);
            }

            // Throttle mid and expo come from settings only when the flag tested here is set;
            // otherwise the curve stays linear with 50 and 0.
            controlRateConfig.thrMid8 = (uint)(settings.VelocidroneLightSwitch ? Mathf.RoundToInt(settings.thrMid * 100f) : 50);
            controlRateConfig.thrExpo8 = (uint)(settings.VelocidroneLightSwitch ? Mathf.RoundToInt(settings.thrExpo * 100f) : 0);
            controlRateConfig.tpaRate = 20u;
            controlRateConfig.tpaBreakpoint = 1650u;
            pidProfile.dtermSetpointWeight = 125u;
            pidProfile.setpointRelaxRatio = 75u;
            pidProfile.itermAcceleratorGain = 350u;
            pidProfile.itermThrottleThreshold = 350u;
            pidProfile.levelAngleLimit = 55u;
            pidProfile.feedforwardTransition = 0f;
            // These match what pidInitConfig derives from 125 / 127 and 100 / 75, which init
            // recomputes right after.
            dtermSetpointWeight = 0.984252f;
            relaxFactor = 1.3333334f;
        }

        public bool getParseInput() {
            return parseInputFlag;
        }

        /// <summary>
        /// Gain for a one-pole lowpass with its cutoff in Hz. 100 Hz at 2.5 ms gives rc 0.00159 s
        /// and a gain of 0.611.
        /// </summary>
        private float lowpassGain(float cutoffHz, float dt) {
            float rc = 1f / (6.2831855f * cutoffHz);
            return dt / (rc + dt);
        }

        private float getMotorMixRange() {
            return motorMixRange;
        }

        /// <summary>
        /// Scales the integral error down while the setpoint is changing fast. The setpoint lowpass
        /// is updated for every axis before any early return, so its state stays current even for
        /// yaw.
        /// </summary>
        private void applyItermRelax(int axis, float iterm, float gyroRate, ref float itermErrorRateAxis, float currentSetpoint) {
            float setpointLpf = lowpassApply(ref windupLowpass[axis], currentSetpoint);
            float setpointHpf = Mathf.Abs(currentSetpoint - setpointLpf);
            // With the default ITERM_RELAX_RP, yaw returns here unchanged.
            if (itermRelax == ItermRelax.ITERM_RELAX_OFF || (axis >= yawAxis && itermRelax != ItermRelax.ITERM_RELAX_RPY && itermRelax != ItermRelax.ITERM_RELAX_RPY_INC)) {
                return;
            }

            // A setpoint high-pass of 10 deg/s halves the integral error; 20 or more stops
            // integration.
            float itermRelaxFactor = Mathf.Max(0f, 1f - setpointHpf / itermRelaxSetpointThreshold);
            bool isDecreasingI = iterm > 0f && itermErrorRateAxis < 0f || iterm < 0f && itermErrorRateAxis > 0f;
            // The _INC modes relax only when the integral would grow. Enum order makes RP_INC and
            // RPY_INC the values at or above ITERM_RELAX_RP_INC.
            if (!(itermRelax >= ItermRelax.ITERM_RELAX_RP_INC && isDecreasingI)) {
                if (itermRelaxType == ItermRelaxType.ITERM_RELAX_SETPOINT) {
                    itermErrorRateAxis = itermErrorRateAxis * itermRelaxFactor;
                    return;
                }
                // The gyro type integrates the lowpassed setpoint minus the gyro, with the
                // high-pass magnitude as a deadband.
                if (itermRelaxType == ItermRelaxType.ITERM_RELAX_GYRO) {
                    itermErrorRateAxis = applyDeadband(setpointLpf - gyroRate, setpointHpf);
                    return;
                }
                itermErrorRateAxis = 0f;
            }
        }

        private float calculateVbatPidCompensation() {
            return 1f;
        }

        /// <summary>
        /// Shrinks the value toward zero by the deadband: 5 with 3 gives 2, -5 gives -2, and 2
        /// gives 0.
        /// </summary>
        private float applyDeadband(float value, float deadband) {
            if (Mathf.Abs(value) < deadband) {
                return 0f;
            }
            if (!(value >= 0f)) {
                return value + deadband;
            }
            return value - deadband;
        }

        /// <summary>
        /// Closed-loop throttle that steers the average motor RPM toward a target set by stick
        /// throttle. The target is slew-limited, the RPM smoothed, and a PID on the error replaces
        /// or trims mixerThrottle. The first call only primes the stored history.
        /// </summary>
        private void applyRpmGovernor() {
            RPM_GOVENOR_LIMIT = 0f;
            averageRPM = 0f;
            averageRPM_smoothed = 0f;
            PIDOutput = 0f;
            // Throttle command 1000..2000 mapped to 0..1, so 1500 gives 0.5.
            float throttleFraction = (rcCommand[throttleAxis] - PWM_RANGE_MIN) / PWM_RANGE_MIN;

            // Target scaled by 100: idle * 100 at zero throttle, rising to forcedRPMLimit * 100 at
            // full throttle.
            RPM_GOVENOR_LIMIT = (forcedRPMLimit - govenor_idle_rpm) * 100f * throttleFraction + govenor_idle_rpm * 100f;
            float rpmLimitDelta = RPM_GOVENOR_LIMIT - govenorPreviousRPMLimit;
            // The target moves by at most 250 per call in either direction.
            if (rpmLimitDelta > 0f) {
                rpmLimitDelta = Mathf.Min(rpmLimitDelta, govenorAccelerationLimit);
                RPM_GOVENOR_LIMIT = govenorPreviousRPMLimit + rpmLimitDelta;
            } else if (rpmLimitDelta < 0f) {
                rpmLimitDelta = Mathf.Max(rpmLimitDelta, -govenorDecelerationLimit);
                RPM_GOVENOR_LIMIT = govenorPreviousRPMLimit + rpmLimitDelta;
            }

            bool motorSaturated = false;
            for (int i = 0; i < MOTOR_COUNT; i++) {
                averageRPM += getMotorRpm(i);
                if (motor[i] >= (long)motorRuntime.maxthrottle) {
                    motorSaturated = true;
                }
            }
            averageRPM /= MOTOR_COUNT;
            // Exponential smoothing with weight govenorDelayK.
            averageRPM_smoothed = govenorPreviousSmoothedRPM + govenorDelayK * (averageRPM - govenorPreviousSmoothedRPM);
            float rpmError = averageRPM_smoothed - RPM_GOVENOR_LIMIT;
            float pTerm = rpmError * govenorPGain;
            float dTerm = (rpmError - govenorPreviousSmoothedRPMError) * govenorDGain;
            // In linearised mode the integral leaks by a factor of 0.9756 per call at very low
            // throttle (below 450 / 10000 = 0.045) or when any motor is at maxthrottle in the
            // previous tick's values. Otherwise it accumulates.
            if (rpm_linearization) {
                if (throttleFraction < motorRuntime.digitalIdleOffsetValue / 10000f) {
                    govenorI *= 0.9756098f;
                } else if (!motorSaturated) {
                    govenorI += rpmError * govenorIGain;
                } else {
                    govenorI *= 0.9756098f;
                }
                PIDOutput = pTerm + govenorI + dTerm;
            } else {
                // The other mode scales throttle by an expected limit. That limit drifts down 0.06
                // percent per call while the output is above 0.05, and back up toward 1 at high
                // throttle while the output is below -0.05.
                mixerThrottle *= govenorExpectedThrottleLimit;
                govenorI += rpmError * govenorIGain;
                govenorI = Mathf.Max(govenorI, 0f);
                PIDOutput = pTerm + govenorI + dTerm;
                if (PIDOutput > 0.05) {
                    govenorExpectedThrottleLimit = 0.9994f * govenorExpectedThrottleLimit;
                }
                if (PIDOutput < -0.05 && rcCommand[throttleAxis] > 1950f && !motorSaturated) {
                    govenorExpectedThrottleLimit = 1.0006f * govenorExpectedThrottleLimit;
                    govenorExpectedThrottleLimit = Mathf.Min(govenorExpectedThrottleLimit, 1f);
                }
                PIDOutput = Mathf.Max(PIDOutput, 0f);
            }
            // Linearised mode sets throttle to the negated controller output alone; the other mode
            // subtracts the output from the scaled stick throttle.
            if (govenor_init) {
                if (rpm_linearization) {
                    mixerThrottle = Mathf.Clamp(0f - PIDOutput, 0f, 1f);
                } else {
                    mixerThrottle = Mathf.Clamp(mixerThrottle - PIDOutput, 0f, 1f);
                }
            }
            govenor_init = true;
            prevAverageRPM = averageRPM;
            govenorPreviousSmoothedRPM = averageRPM_smoothed;
            govenorPreviousSmoothedRPMError = rpmError;
            govenorPreviousRPMLimit = RPM_GOVENOR_LIMIT;
        }

        private float getAbsRcDeflection(int axis) {
            return absRcDeflection[axis];
        }

        /// <summary>
        /// Only FEATURE_3D can report enabled, and only while enable3DMode is true.
        /// </summary>
        private bool featureEnabled(uint mask) {
            return mask == (uint)Feature.FEATURE_3D && enable3DMode;
        }

        public void activateBoost(bool enabled) {
        }

        /// <summary>
        /// Only stores the angle; scaleRcCommandToFpvCamAngle picks it up on its next call. A
        /// nonzero angle also makes processRcCommand call that scaling each tick.
        /// </summary>
        public void setCameraCompensationAngle(int camAngle) {
            rxConfig.fpvCamAngleDegrees = (uint)camAngle;
        }

        private float getSetpointRate(int axis) {
            return setpointRate[axis];
        }

        private bool isAirmodeActive() {
            return airmodeEnabled;
        }

        public void setParseInput(bool value) {
        }

        /// <summary>
        /// Slew limiter: the setpoint moves from the last limited value by at most maxVelocity per
        /// tick. For yaw at 25, a jump from 0 to 100 gives 25, 50, 75, 100.
        /// </summary>
        private float accelerationLimit(int axis, float currentSetpoint) {
            float currentVelocity = currentSetpoint - accelLimitedSetpoint[axis];
            if (Mathf.Abs(currentVelocity) > maxVelocity[axis]) {
                currentSetpoint = currentVelocity > 0f
                    ? accelLimitedSetpoint[axis] + maxVelocity[axis]
                    : accelLimitedSetpoint[axis] - maxVelocity[axis];
            }
            accelLimitedSetpoint[axis] = currentSetpoint;
            return currentSetpoint;
        }

        /// <summary>
        /// One row of the mixer table. The constructor takes roll, pitch, yaw and throttle in that
        /// order.
        /// </summary>
        private class QuadxMix {
            public float throttle;
            public float roll;
            public float pitch;
            public float yaw;

            public QuadxMix(float roll, float pitch, float yaw, float throttle) {
                this.throttle = throttle;
                this.roll = roll;
                this.pitch = pitch;
                this.yaw = yaw;
            }
        }

        /// <summary>
        /// Per-axis trim for roll and pitch, subtracted from attitude in pidLevel before the
        /// division by 10.
        /// </summary>
        public class AngleTrim_t {
            public int[] angles = new int[2];
        }

        /// <summary>
        /// Integer tuning for one loop. The constructor leaves DMin at 0; parseInput sets it for
        /// roll, pitch and yaw.
        /// </summary>
        public class PidCoefficient_t {
            public uint P;
            public uint I;
            public uint D;
            public uint DMin;
            public uint F;

            public PidCoefficient_t(uint p, uint i, uint d, uint f) {
                P = p;
                I = i;
                D = d;
                F = f;
            }
        }

        /// <summary>
        /// Tuning profile shared by pidInitConfig, pidController and mixTable. pid holds
        /// PID_ITEM_COUNT (10) slots, which stay null until setDefaultPidProfile fills them.
        /// </summary>
        public class PidProfile_t {
            public uint yawLowpassHz;
            public uint dtermLowpassHz;
            public uint dtermNotchHz;
            public uint dtermNotchCutoff;
            public uint dtermFilterType;
            public uint itermWindupPointPercent;
            public uint pidSumLimit;
            public uint pidSumLimitYaw;
            public uint vbatPidCompensation;
            public uint pidAtMinThrottle;
            public uint levelAngleLimit;
            public uint horizonTiltEffect;
            public uint horizonTiltExpertMode;
            public uint itermThrottleThreshold;
            public uint itermAcceleratorGain;
            public uint setpointRelaxRatio;
            public uint dtermSetpointWeight;
            public uint yawRateAccelLimit;
            public uint rateAccelLimit;
            public uint crashDThreshold;
            public uint crashGThreshold;
            public uint crashSetpointThreshold;
            public uint crashTime;
            public uint crashDelay;
            public uint crashRecoveryAngle;
            public uint crashRecoveryRate;
            public CrashRecovery crashRecovery;
            public uint crashLimitYaw;
            public uint itermLimit;
            public float feedforwardTransition;
            public PidCoefficient_t[] pid = new PidCoefficient_t[(int)PidIndex.PID_ITEM_COUNT];
        }

        private class RxConfig_t {
            public uint sbusInversion;
            public uint spektrumSatBindAutoReset;
            public uint serialrxProvider;
            public uint spektrumSatBind;
            public uint rssiScale;
            public uint rssiOffset;
            public uint rssiChannel;
            public uint rssiInvert;
            public uint rxSpiProtocol;
            public uint halfDuplex;
            public uint rcSmoothingType;
            public float rcSmoothingCutoff;
            public uint rcSmoothingDebugAxis;
            public uint midrc;
            public uint mincheck;
            public uint maxcheck;
            public uint rcInterpolation;
            public uint rcInterpolationChannels;
            public uint rcInterpolationInterval;
            public uint fpvCamAngleDegrees;
            public uint airModeActivateThreshold;
            public uint rxMinUsec;
            public uint rxMaxUsec;
            public uint maxAuxChannel;
            public uint[] rcmap = new uint[MAX_RC_CHANNEL];
        }

        private class RcControlsConfig_t {
            public uint deadband;
            public uint yawDeadband;
            public uint altHoldDeadband;
            public uint altHoldFastChange;
            public bool yawControlReversed;
        }

        private class ControlRateConfig_t {
            public uint thrMid8;
            public uint thrExpo8;
            public uint ratesType;
            public uint tpaRate;
            public uint tpaBreakpoint;
            public uint[] rcRates = new uint[3];
            public uint[] rcExpo = new uint[3];
            public uint[] rates = new uint[3];
        }

        private class MixerConfig_t {
            public uint mixerMode;
            public bool yawMotorsNormal;
        }

        private class MotorConfig_t {
            public uint minthrottle;
            public uint maxthrottle;
            public uint mincommand;
            public uint digitalIdleOffsetValue;
        }

        private class ThrottleLimitConfig_t {
            public bool throttleLimitEnabled;
            public uint throttleLimitPercent;
        }

        private class RxRuntimeState_t {
            public uint rxState;
            public uint rxRefreshRate;
            public uint[] channelData;
        }

        private class MotorRuntimeConfig_t {
            public MotorRuntimeConfig_t previous;
            public uint digitalIdleOffsetValue;
            public uint minthrottle;
            public uint maxthrottle;
            public uint mincommand;
        }

        /// <summary>
        /// Attitude angles, divided by 10 wherever pidLevel and getHorizonLevelStrength read them.
        /// </summary>
        public class AttitudeEstimation {
            public int[] angles = new int[3];
        }

        /// <summary>
        /// 3D neutral point and bands. The field is public so a caller can change it, but
        /// mixerInitProfile reads it only once, during init.
        /// </summary>
        [Serializable]
        public struct Flight3DConfig {
            public int neutral3d;
            public int deadband3d_throttle;
            public int deadband3d_low;
            public int deadband3d_high;
        }

        /// <summary>
        /// Channel indices. Step writes only the first four, and rcData has room for eight.
        /// </summary>
        private enum RcChannel {
            ROLL = 0,
            PITCH = 1,
            YAW = 2,
            THROTTLE = 3,
            AUX1 = 4,
            AUX2 = 5,
            AUX3 = 6,
            AUX4 = 7,
            AUX5 = 8,
            AUX6 = 9,
            AUX7 = 10,
            AUX8 = 11,
        }

        private enum FilterType {
            FILTER_PT1 = 0,
            FILTER_BIQUAD = 1,
            FILTER_FIR = 2,
            FILTER_SLEW = 3,
        }

        /// <summary>
        /// Bit flags combined in flightModeFlags and tested by flightMode.
        /// </summary>
        private enum FlightMode {
            ANGLE_MODE = 1,
            HORIZON_MODE = 2,
            MAG_MODE = 4,
            BARO_MODE = 8,
            GPS_HOME_MODE = 16,
            GPS_HOLD_MODE = 32,
            HEADFREE_MODE = 64,
            UNUSED_MODE = 128,
            PASSTHRU_MODE = 256,
            SONAR_MODE = 512,
            FAILSAFE_MODE = 1024,
            GTUNE_MODE = 2048,
        }

        /// <summary>
        /// Numeric order matters, because applyItermRelax compares against ITERM_RELAX_RP_INC with
        /// &gt;=.
        /// </summary>
        private enum ItermRelax {
            ITERM_RELAX_OFF = 0,
            ITERM_RELAX_RP = 1,
            ITERM_RELAX_RPY = 2,
            ITERM_RELAX_RP_INC = 3,
            ITERM_RELAX_RPY_INC = 4,
            ITERM_RELAX_COUNT = 5,
        }

        private enum RatesType {
            RATES_TYPE_BETAFLIGHT = 0,
            RATES_TYPE_RACEFLIGHT = 1,
            RATES_TYPE_KISS = 2,
            RATES_TYPE_ACTUAL = 3,
            RATES_TYPE_QUICK = 4,
        }

        private enum Feature {
            FEATURE_RX_PPM = 1,
            FEATURE_INFLIGHT_ACC_CAL = 4,
            FEATURE_RX_SERIAL = 8,
            FEATURE_MOTOR_STOP = 16,
            FEATURE_SERVO_TILT = 32,
            FEATURE_SOFTSERIAL = 64,
            FEATURE_GPS = 128,
            FEATURE_SONAR = 512,
            FEATURE_TELEMETRY = 1024,
            FEATURE_3D = 4096,
            FEATURE_RX_PARALLEL_PWM = 8192,
            FEATURE_RX_MSP = 16384,
            FEATURE_RSSI_ADC = 32768,
            FEATURE_LED_STRIP = 65536,
            FEATURE_DASHBOARD = 131072,
            FEATURE_OSD = 262144,
            FEATURE_CHANNEL_FORWARDING = 1048576,
            FEATURE_TRANSPONDER = 2097152,
            FEATURE_AIRMODE = 4194304,
            FEATURE_RX_SPI = 33554432,
            FEATURE_SOFTSPI = 67108864,
            FEATURE_ESC_SENSOR = 134217728,
            FEATURE_ANTI_GRAVITY = 268435456,
            FEATURE_DYNAMIC_FILTER = 536870912,
        }

        public enum CrashRecovery {
            PID_CRASH_RECOVERY_OFF = 0,
            PID_CRASH_RECOVERY_ON = 1,
            PID_CRASH_RECOVERY_BEEP = 2,
        }

        private enum FlightDynamicsIndex {
            FD_ROLL = 0,
            FD_PITCH = 1,
            FD_YAW = 2,
        }

        private enum PidIndex {
            PID_ROLL = 0,
            PID_PITCH = 1,
            PID_YAW = 2,
            PID_ALT = 3,
            PID_POS = 4,
            PID_POSR = 5,
            PID_NAVR = 6,
            PID_LEVEL = 7,
            PID_MAG = 8,
            PID_VEL = 9,
            PID_ITEM_COUNT = 10,
        }

        private enum PidStabilisation {
            PID_STABILISATION_OFF = 0,
            PID_STABILISATION_ON = 1,
        }

        private enum Sensor {
            SENSOR_GYRO = 1,
            SENSOR_ACC = 2,
            SENSOR_BARO = 4,
            SENSOR_MAG = 8,
            SENSOR_SONAR = 16,
            SENSOR_GPS = 32,
            SENSOR_GPSMAG = 64,
        }

        private enum ItermRelaxType {
            ITERM_RELAX_GYRO = 0,
            ITERM_RELAX_SETPOINT = 1,
            ITERM_RELAX_TYPE_COUNT = 2,
        }

        private enum RcSmoothingType {
            RC_SMOOTHING_OFF = 0,
            RC_SMOOTHING_DEFAULT = 1,
            RC_SMOOTHING_AUTO = 2,
            RC_SMOOTHING_MANUAL = 3,
        }

        /// <summary>
        /// State and gain for the one-pole lowpass used by lowpassApply.
        /// </summary>
        private struct LowpassState {
            public float value;
            public float gain;
        }

        public struct FilterState {
            public float value;
            public float gain;
        }

        /// <summary>
        /// Signature shared by the apply*Rates curves: axis, signed deflection in -1..1 and its
        /// absolute value, returning deg/s.
        /// </summary>
        public delegate float RatesFunction(int axis, float rcCommandf, float rcCommandfAbs);

        private struct PidAxisData {
            public float P;
            public float I;
            public float D;
            public float F;
            public float Sum;
        }

        private struct PidCoefficients {
            public float Kp;
            public float Ki;
            public float Kd;
            public float Kf;
        }

        /// <summary>
        /// Which axes pidLevel adjusts: none, roll only, or roll and pitch.
        /// </summary>
        private enum LevelMode {
            LEVEL_MODE_OFF = 0,
            LEVEL_MODE_R = 1,
            LEVEL_MODE_RP = 2,
        }
    }
}
