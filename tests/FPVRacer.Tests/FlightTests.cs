/*
 * Exercises the flight stack from stick input to motion: the flight controller with its built-in
 * and reference PID paths, the single BetaflightAxis, the quad mixer, the throttle curve and rate
 * formulas, loading and round-tripping rate configs, and parsing a Betaflight diff dump. Sim
 * supplies the controller, start states and the flight loop that steps controller and DronePhysics
 * together, with an optional check run on each step.
 */
using System.IO;
using FPVRacer.Flight;
using FPVRacer.Physics;
using UnityEngine;
using Xunit;

namespace FPVRacer.Tests
{
    public class FlightTests
    {
        [Fact]
        public void Fly_SticksDriveTheMotorsAndAdvanceTheDrone()
        {
            // The last argument of Sim.Fly is throttle; the three before it are the roll, pitch
            // and yaw sticks.
            FlightController fc = Sim.Controller();
            var physics = new DronePhysics(new DroneConfig());
            DroneState s = Sim.Fly(fc, physics, Sim.At(10f), 1f, 0f, 0f, 0f, 0.6f);
            // At throttle 0.6 the drone must climb more than one unit above its start and still be
            // rising.
            Assert.True(s.position.y > 11f && s.velocity.y > 0f);
            s = Sim.Fly(fc, physics, s, 0.3f, 0.5f, 0f, 0f, 0.6f);
            Assert.True(fc.GyroRoll > 50f);
            // A dot product below 0.95 between body up and world up means a tilt of more than
            // about 18 degrees.
            Assert.True(Vector3.Dot(s.orientation * Vector3.up, Vector3.up) < 0.95f);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(false, 1)]
        [InlineData(false, 2)]
        [InlineData(true, 0)]
        [InlineData(true, 1)]
        [InlineData(true, 2)]
        public void BuiltInPid_HoldsLevelAndTracksARateStep(bool lightswitch, int axis)
        {
            DroneConfig cfg = lightswitch ? LightswitchSetup.Create() : new DroneConfig();
            FlightController fc = Sim.Controller();
            // The next assert proves EnableReferenceProfile(true) leaves ReferenceMode off, so
            // both configs are flown by the built-in PID.
            if (lightswitch) fc.EnableReferenceProfile(true);
            Assert.False(fc.ReferenceMode);
            var physics = new DronePhysics(cfg);
            float throttle = lightswitch ? 0.3f : 0.35f;

            DroneState s = Sim.Fly(fc, physics, Sim.At(20f), 0.5f, 0f, 0f, 0f, throttle);
            // After the first half settles, every step of the second half must keep the body rate
            // under 5 deg/s.
            s = Sim.Fly(fc, physics, s, 0.5f, 0f, 0f, 0f, throttle, st =>
                Assert.True((st.angularVelocity * Mathf.Rad2Deg).magnitude < 5f));

            float[] stick = new float[3];
            // stick index 0, 1 and 2 are roll, pitch and yaw, matching the setpoint and gyro
            // chosen below.
            stick[axis] = 0.5f;
            s = Sim.Fly(fc, physics, s, 0.3f, stick[0], stick[1], stick[2], throttle);
            // The first 0.3 run lets the step settle; on every step of this one the measured rate
            // must be within 15 % of a setpoint above 50 deg/s.
            Sim.Fly(fc, physics, s, 0.3f, stick[0], stick[1], stick[2], throttle, st =>
            {
                float setpoint = axis == 0 ? fc.SetpointRoll : axis == 1 ? fc.SetpointPitch : fc.SetpointYaw;
                float gyro = axis == 0 ? fc.GyroRoll : axis == 1 ? fc.GyroPitch : fc.GyroYaw;
                Assert.True(setpoint > 50f);
                Assert.InRange(gyro, 0.85f * setpoint, 1.15f * setpoint);
            });
        }

        static BetaflightAxis Axis(float p, float i, float d) =>
            new BetaflightAxis(false, p, i, d, 0f, 0f, 37f, 20f, 670f, false, 0f, 0f, 55f, 0.9f, 100f, 85f);

        [Fact]
        public void BetaflightAxis_DActsOnTheGyroNotOnASetpointStep()
        {
            BetaflightAxis axis = Axis(0f, 0f, 30f);
            // Twenty steps at zero setpoint and zero gyro leave no history, so the next step
            // isolates the setpoint jump.
            for (int i = 0; i < 20; i++) axis.Update(0f, 0f, Sim.Dt, 250f, 100f, 1f, 0f, 0f);
            Assert.Equal(0f, axis.Update(300f, 0f, Sim.Dt, 250f, 100f, 1f, 0f, 0f));
            // A rising gyro is damped.
            Assert.True(axis.Update(300f, 50f, Sim.Dt, 250f, 100f, 1f, 0f, 0f) < 0f);
        }

        [Fact]
        public void BetaflightAxis_WindupHoldsTheItermBack()
        {
            float Iterm(float lastMixRange)
            {
                BetaflightAxis axis = Axis(0f, 50f, 0f);
                float output = 0f;
                for (int i = 0; i < 100; i++) output = axis.Update(100f, 0f, Sim.Dt, 250f, 100f, 1f, 0f, lastMixRange);
                return output;
            }
            float free = Iterm(0f);
            Assert.True(free > 100f);
            // Past the 85 % windup point the accumulation shrinks to nothing at a full mix range.
            Assert.Equal(free / 2f, Iterm(0.925f), 2);
            Assert.Equal(0f, Iterm(1f));
        }

        [Fact]
        public void Mixer_KeepsMotorsInRangeAndHalvesAuthorityWithoutAirmode()
        {
            var cmds = new float[4];
            // Throttle 0.5 with roll 0.1 puts two motors at 0.4 and two at 0.6; the returned 0.2
            // equals that spread.
            Assert.Equal(0.2f, Mixer.XQuad(0.5f, 0.1f, 0f, 0f, cmds, 0f, true), 4);
            float[] expected = { 0.4f, 0.4f, 0.6f, 0.6f };
            for (int i = 0; i < 4; i++) Assert.Equal(expected[i], cmds[i], 4);
            Mixer.XQuad(0f, 0.1f, 0f, 0f, cmds, 0f, true);
            float airmode = cmds[2];
            Mixer.XQuad(0f, 0.1f, 0f, 0f, cmds, 0f, false);
            // At zero throttle, motor 2 without airmode gets half the command it gets with
            // airmode.
            Assert.Equal(airmode / 2f, cmds[2], 4);
            // The motor output limit squeezes only the span above idle.
            Mixer.XQuad(1f, 0f, 0f, 0f, cmds, 0.035f, true, 0.8f);
            // 0.035 + 0.8 × (1 − 0.035) = 0.807: only the span above the 0.035 idle is scaled by
            // the 0.8 limit.
            Assert.Equal(0.807f, cmds[0], 3);
        }

        [Fact]
        public void ThrottleCurve_BendsAroundMidAndKeepsTheEnds()
        {
            FlightController fc = Sim.Controller();
            fc.thrMid = 0.5f;
            fc.thrExpo = 0.5f;
            // The expected value is 0.5 + 0.25 × (1 − 0.5 + 0.5 × 0.5²) = 0.5 + 0.25 × 0.625: the
            // offset above mid is shrunk by the expo.
            Assert.Equal(0.65625f, fc.ApplyThrottleCurve(0.75f), 4);
            Assert.Equal(0f, fc.ApplyThrottleCurve(0f));
            Assert.Equal(0.5f, fc.ApplyThrottleCurve(0.5f));
            Assert.Equal(1f, fc.ApplyThrottleCurve(1f));
        }

        [Fact]
        public void ReferenceController_MotorCommandsFollowThrottleAndRoll()
        {
            FlightController fc = Sim.Controller();
            fc.EnableReferenceProfile();
            Assert.True(fc.ReferenceMode);
            float Mean(float roll, float throttle)
            {
                float[] c = null;
                for (int i = 0; i < 40; i++)
                {
                    fc.SetInput(roll, 0f, 0f, throttle);
                    // The gyro is held at zero, so the returned commands show only throttle and
                    // setpoint.
                    c = fc.ProcessSubstep(Vector3.zero, Sim.Dt);
                }
                return (c[0] + c[1] + c[2] + c[3]) / 4f;
            }
            float low = Mean(0f, 0.2f);
            // Raising throttle from 0.2 to 0.8 must lift the mean motor command by more than 0.3.
            Assert.True(Mean(0f, 0.8f) > low + 0.3f);
            Mean(0.5f, 0.5f);
            Assert.True(fc.SetpointRoll > 100f);
            // With the gyro at zero the roll error equals the setpoint, so the PID output must be
            // positive.
            Assert.True(fc.PidOutRoll > 0f);
        }

        [Fact]
        public void ReferenceController_AnAxisWithoutDMinKeepsItsFullD()
        {
            // Pitch has D but no D-min; roll's dynamic D factor must not carry over to it.
            float PitchOut(float dMinRoll)
            {
                // A fresh controller for each call keeps one run's filter and D state out of the
                // other.
                FlightController fc = Sim.Controller();
                fc.EnableReferenceProfile();
                fc.dMinRoll = dMinRoll;
                fc.dMinPitch = 0f;
                fc.RebuildPIDs();
                for (int i = 0; i < 40; i++)
                {
                    fc.SetInput(0f, 0f, 0f, 0.5f);
                    // Only the roll gyro rises, by 0.05 per step; pitch output must be the same
                    // whether or not roll has D-min.
                    fc.ProcessSubstep(new Vector3(0.05f * i, 0f, 0f), Sim.Dt);
                }
                return fc.PidOutPitch;
            }
            Assert.Equal(PitchOut(0f), PitchOut(25f), 5);
        }

        [Fact]
        public void RateConfig_SavedProfileIsAppliedAtStart()
        {
            string dir = Sim.TempDir();
            string dataPath = Application.dataPath;
            bool editor = Application.isEditor;
            try
            {
                // A build resolves the relative rateConfigPath beside its data folder.
                Application.dataPath = Path.Combine(dir, "Game_Data");
                Application.isEditor = false;
                FlightController defaults = Sim.Controller();
                // With no file present, rollP keeps its default of 31.
                Assert.Equal(31f, defaults.rollP);

                new RateConfig
                {
                    extendedVersion = 1, rollP = 50f, yawD = 5f, dMinYaw = 3f,
                    throttleLimitType = ThrottleLimitType.Clip, throttleLimitPercent = 70f, motorOutputLimitPercent = 90f,
                    thrMid = 0.4f, thrExpo = 0.2f,
                    rates = new RateProfile { ratesType = RatesType.Actual, rollRcRate = 7, rollSrate = 67 },
                }.Save(defaults.rateConfigPath);
                Assert.True(File.Exists(Path.Combine(dir, "Assets", "Config", "rate_config.json")));

                FlightController fc = Sim.Controller();
                Assert.Equal(50f, fc.rollP);
                Assert.Equal(5f, fc.yawD);
                Assert.Equal(ThrottleLimitType.Clip, fc.throttleLimitType);
                Assert.Equal(70f, fc.throttleLimitPercent);
                Assert.Equal(0.4f, fc.thrMid);
                // The saved Actual rates 7 and 67 are read as rcRate 0.07 and superRate 0.67,
                // which give 670 deg/s at full stick.
                Assert.Equal(670f, fc.RateAt(1f, fc.rcRateRoll, fc.expoRoll, fc.superRateRoll), 2);

                // A file with rates only (extendedVersion 0) leaves the gains alone.
                new RateConfig { rollP = 99f, rates = new RateProfile { rollRcRate = 100 } }.ApplyTo(fc);
                Assert.Equal(50f, fc.rollP);
                // The rates are still applied, with rollRcRate 100 scaled to rcRate 1.
                Assert.Equal(1f, fc.rcRateRoll);
            }
            finally
            {
                Application.dataPath = dataPath;
                Application.isEditor = editor;
            }
        }

        [Fact]
        public void EnableReferenceProfile_LightSwitchPresetWins()
        {
            FlightController fc = Sim.Controller();
            fc.VelocidroneLightSwitch = true;
            fc.EnableReferenceProfile();
            Assert.Equal(31f, fc.rollP);
            Assert.Equal(0f, fc.yawD);
            // These are the light-switch values, checked after EnableReferenceProfile, which did
            // not replace them.
            Assert.Equal(20f, fc.dMinYaw);
            Assert.Equal(ThrottleLimitType.Scale, fc.throttleLimitType);
        }

        [Fact]
        public void RateProfile_RoundTripKeepsRatesCurveAndLimit()
        {
            FlightController a = Sim.Controller();
            a.ratesType = RatesType.Actual;
            a.rcRateRoll = 0.07f; a.superRatePitch = 0.67f; a.expoYaw = 0.25f;
            a.thrMid = 0.4f; a.thrExpo = 0.3f;
            a.throttleLimitType = ThrottleLimitType.Clip; a.throttleLimitPercent = 70f;
            FlightController b = Sim.Controller();
            // The profile carries rates scaled by 100, so values are compared to four places.
            b.ApplyRateProfile(a.ToRateProfile());
            Assert.Equal(RatesType.Actual, b.ratesType);
            Assert.Equal(0.07f, b.rcRateRoll, 4);
            Assert.Equal(0.67f, b.superRatePitch, 4);
            Assert.Equal(0.25f, b.expoYaw, 4);
            Assert.Equal(0.4f, b.thrMid, 4);
            Assert.Equal(0.3f, b.thrExpo, 4);
            Assert.Equal(ThrottleLimitType.Clip, b.throttleLimitType);
            Assert.Equal(70f, b.throttleLimitPercent);
        }

        [Fact]
        public void RateAt_BetaflightAndActual()
        {
            FlightController fc = Sim.Controller();
            Assert.Equal(0f, fc.RateAt(0f, 1f, 0f, 0.7f));
            // 200 × 1 / (1 − 0.7) = 666.67 at full stick, mirrored for negative stick.
            Assert.Equal(666.67f, fc.RateAt(1f, 1f, 0f, 0.7f), 1);
            Assert.Equal(-666.67f, fc.RateAt(-1f, 1f, 0f, 0.7f), 1);
            Assert.Equal(25f, fc.RateAt(0.5f, 1f, 1f, 0f), 3);
            // Above rcRate 2 the rate grows by 14.54 per unit, as in the reference controller.
            Assert.Equal(1954f, fc.RateAt(1f, 2.5f, 0f, 0f), 1);
            fc.ratesType = RatesType.Actual;
            Assert.Equal(670f, fc.RateAt(1f, 0.07f, 0f, 0.67f), 2);
            // The expected 185 is 0.5 × 70 + (670 − 70) × 0.5 × 0.5, the center rate plus the
            // stick-weighted rise to the maximum.
            Assert.Equal(185f, fc.RateAt(0.5f, 0.07f, 0f, 0.67f), 2);
            Assert.Equal(-185f, fc.RateAt(-0.5f, 0.07f, 0f, 0.67f), 2);
        }

        [Fact]
        public void Dump_CountsEachLineOnceAndAppliesTheGoodValues()
        {
            FlightController fc = Sim.Controller();
            BetaflightDump.Result res = BetaflightDump.Apply(
                "# diff\nset name =\nset p_roll = 45 # tuned\nset rates_type = KISS\nset foo_bar = 1\nset vtx_band = 5\nset roll_rc_rate = 180\n", fc);
            // p_roll and roll_rc_rate count as applied; rates_type KISS and vtx_band as not
            // simulated; foo_bar as unknown; the comment line and the empty name line count
            // nowhere.
            Assert.Equal(2, res.applied);
            Assert.Equal(1, res.unknown);
            Assert.Equal(new[] { "rates_type=KISS", "vtx_band" }, res.unsupported);
            Assert.Equal("2 Werte übernommen, 2 nicht simuliert, 1 unbekannt.", res.Summary);
            Assert.Equal(45f, fc.rollP);
            // roll_rc_rate 180 is divided by 100, and the trailing # tuned does not stop p_roll
            // from parsing.
            Assert.Equal(1.8f, fc.rcRateRoll, 4);
            Assert.Equal(RatesType.Betaflight, fc.ratesType);
        }

        [Fact]
        public void Dump_HardwareKeysGoToTheResultAndBadValuesCountUnknown()
        {
            FlightController fc = Sim.Controller();
            BetaflightDump.Result res = BetaflightDump.Apply(
                "set motor_kv = 1950\nset bat_cells = 6\nset motor_poles = 14.0\nset p_pitch = 4,5\n", fc);
            Assert.Equal(1950f, res.motorKv);
            Assert.Equal(6, res.batteryCells);
            // motor_poles written as 14.0 is not taken as a whole number, and p_pitch with a
            // decimal comma is rejected, so pitchP keeps its default of 32; these two are the
            // unknowns.
            Assert.Null(res.motorPoles);
            Assert.Equal(2, res.applied);
            Assert.Equal(2, res.unknown);
            Assert.Equal(32f, fc.pitchP);
        }
    }
}
