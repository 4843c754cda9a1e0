/*
 * Drives DronePhysics with fixed motor commands for each airframe preset and checks what happens
 * physically. It covers climbing, falling, a hover command found by bisection, rotor response to
 * hub velocity, ground effect and wind, impact damage, motor burnout, turtle reverse thrust, and
 * the ReferencePhysicsRig that can take over integration and contacts. Each step calls
 * SetMotorCommands and then Simulate with Sim.Dt. Every run builds a new physics object, and
 * usually a new config from Airframe, so runs share no state.
 */
using System;
using FPVRacer.Flight;
using FPVRacer.Physics;
using UnityEngine;
using Xunit;

namespace FPVRacer.Tests
{
    public class PhysicsTests
    {
        /// <summary>
        /// A new config is built on every call, so a run that changes its config cannot affect the
        /// next one. Unknown names such as "default" give a plain DroneConfig.
        /// </summary>
        static DroneConfig Airframe(string name) => name switch
        {
            "reference" => DroneConfig.CreateReference(),
            "lightswitch" => LightswitchSetup.Create(),
            "lightswitch-source" => LightswitchSourceSetup.Create(),
            "lightswitch-reference" => VelocidroneLightSwitchSetup.Create(),
            _ => new DroneConfig(),
        };

        /// <summary>
        /// Airframes using source dynamics report their charge through ReferencePack; the others
        /// use HardwarePack.
        /// </summary>
        static float PackVoltage(DronePhysics p) =>
            p.Config.UsesSourceDynamics ? p.ReferencePack.Voltage : p.HardwarePack.Voltage;

        /// <summary>
        /// One equal command on all four motors from rest. The attitude is held level, as a
        /// controller would: the hardware airframes' offset centre of gravity tips them otherwise.
        /// </summary>
        static DronePhysics Run(DroneConfig cfg, float command, float seconds, out DroneState s, Action<DronePhysics> check = null)
        {
            var physics = new DronePhysics(cfg);
            physics.SetSupplyVoltage(cfg.voltage);
            s = DroneState.Default;
            // The step count is seconds / Dt rounded, so 0.5 s gives 200 steps and 2 s gives 800.
            for (int i = 0; i < Mathf.RoundToInt(seconds / Sim.Dt); i++)
            {
                physics.SetMotorCommands(new[] { command, command, command, command }, Sim.Dt);
                s = physics.Simulate(s, Sim.Dt);
                s.orientation = Quaternion.identity;
                s.angularVelocity = Vector3.zero;
                check?.Invoke(physics);
            }
            return physics;
        }

        [Theory]
        [InlineData("default", false)]
        [InlineData("reference", true)]
        [InlineData("lightswitch", false)]
        [InlineData("lightswitch-source", true)]
        [InlineData("lightswitch-reference", true)]
        public void Airframe_ClimbsFallsAndHovers(string name, bool sourceDynamics)
        {
            DroneConfig cfg = Airframe(name);
            Assert.Equal(sourceDynamics, cfg.UsesSourceDynamics);
            // Weight in newtons, scaled by the config's gravity scale.
            float weight = cfg.mass * 9.81f * cfg.gravityScale;
            // The pack voltage of an unused physics object is the full-charge upper bound for the
            // checks below.
            float full = PackVoltage(new DronePhysics(cfg));

            DronePhysics climb = Run(cfg, 1f, 0.5f, out DroneState s, p =>
            {
                // At full command, every step must keep the rpm within 0 to 60000 and the pack
                // voltage above zero and no higher than full.
                foreach (float rpm in p.GetMotorRPMs()) Assert.InRange(rpm, 0f, 60000f);
                Assert.InRange(PackVoltage(p), 0.01f, full);
            });
            Assert.True(s.velocity.y > 0f);
            // Full command must give at least twice the weight in thrust, and the pack must sag
            // below full.
            Assert.True(climb.LastTotalThrust >= 2f * weight);
            Assert.True(PackVoltage(climb) < full);

            Run(Airframe(name), 0.05f, 1f, out s);
            Assert.True(s.velocity.y < 0f);

            float low = 0.15f, high = 0.7f;
            // Twelve halvings of the 0.15–0.7 bracket leave a width of 0.55 / 4096 ≈ 0.00013. A
            // mid command that ends 2 s climbing becomes the new high; any other becomes the new
            // low.
            for (int i = 0; i < 12; i++)
            {
                Run(Airframe(name), (low + high) / 2f, 2f, out s);
                if (s.velocity.y > 0f) high = (low + high) / 2f; else low = (low + high) / 2f;
            }
            Run(Airframe(name), low, 2f, out s);
            // Held at low, the vertical speed after 2 s must be within ±1 m/s. The second check
            // makes sure low did not end up at either edge of the bracket.
            Assert.InRange(s.velocity.y, -1f, 1f);
            Assert.InRange(low, 0.16f, 0.69f);
        }

        [Fact]
        public void ReferenceRotors_SeeTheHubVelocityAndSpinDownWhenIdle()
        {
            DroneConfig cfg = Airframe("reference");
            // Steps the rotors from one held state; the command is cut to zero after cutAfter steps.
            DronePhysics Hold(Vector3 velocity, Vector3 angularVelocity, int cutAfter)
            {
                var physics = new DronePhysics(cfg);
                // Each of the 400 steps simulates from the same fixed state and ignores the
                // returned state, so only the rotors' own state changes.
                for (int i = 0; i < 400; i++)
                {
                    float command = i < cutAfter ? 0.5f : 0f;
                    physics.SetMotorCommands(new[] { command, command, command, command }, Sim.Dt);
                    physics.Simulate(new DroneState
                    {
                        position = Vector3.up * 10f, velocity = velocity,
                        orientation = Quaternion.identity, angularVelocity = angularVelocity,
                    }, Sim.Dt);
                }
                return physics;
            }
            // The hubs sit 0.0718 and 0.0717 m off the two axes, so a yaw rate of 40 rad/s moves
            // each of them through the air as flying sideways at 40 * 0.1435 m/s does.
            DronePhysics sideways = Hold(new Vector3(40f * 0.1435f, 0f, 0f), Vector3.zero, 400);
            // The sideways speed is 40 × 0.1435 = 5.74 m/s. Both runs must give the same total
            // thrust to three decimals.
            Assert.Equal(sideways.LastTotalThrust, Hold(Vector3.zero, new Vector3(0f, 40f, 0f), 400).LastTotalThrust, 3);

            // Cut to zero, the rotors spin down to the motors' idle: thrust and current fall away.
            DronePhysics cut = Hold(Vector3.zero, Vector3.zero, 200);
            Assert.True(cut.LastTotalThrust < 0.02f * sideways.LastTotalThrust);
            // Battery current must stay between zero and a fifth of the current at the 0.5
            // command.
            Assert.InRange(cut.TotalBatteryCurrent, 0f, 0.2f * sideways.TotalBatteryCurrent);
        }

        [Fact]
        public void RotorModel_GroundEffectAndWind()
        {
            // 0.3 s is 120 steps, the same length as the loop below, so the thrust values can be
            // compared.
            DronePhysics free = Run(new DroneConfig(), 0.25f, 0.3f, out _);
            var near = new DronePhysics(new DroneConfig());
            // Each of the four rotors is set 0.02 m above ground.
            near.SetGroundClearances(0.02f, 0.02f, 0.02f, 0.02f);
            // Wind of 10 m/s along +X.
            var windy = new DronePhysics(new DroneConfig()) { Wind = new Vector3(10f, 0f, 0f) };
            DroneState g = DroneState.Default, w = DroneState.Default;
            for (int i = 0; i < 120; i++)
            {
                near.SetMotorCommands(new[] { 0.25f, 0.25f, 0.25f, 0.25f }, Sim.Dt);
                g = near.Simulate(g, Sim.Dt);
                windy.SetMotorCommands(new[] { 0.25f, 0.25f, 0.25f, 0.25f }, Sim.Dt);
                w = windy.Simulate(w, Sim.Dt);
            }
            // The ground-effect factor must rise above 1, and total thrust must exceed the
            // free-air run at the same command.
            Assert.True(near.MaxGroundEffect > 1f);
            Assert.True(near.LastTotalThrust > free.LastTotalThrust);
            // Drag of the moving airmass pushes the drone downwind.
            Assert.True(w.velocity.x > 0.1f);
        }

        [Fact]
        public void Impact_DamagesTheFacingRotorsAndRepairRestores()
        {
            var physics = new DronePhysics(new DroneConfig());
            // Without the damage flag nothing accumulates.
            physics.ApplyImpact(new Vector3(0f, 0f, -1f), Quaternion.identity, 1f);
            Assert.Equal(0f, physics.MaxDamage);
            // A +Z wall: rotors 1 and 3 face it and share the energy.
            physics.ApplyImpact(new Vector3(0f, 0f, -1f), Quaternion.identity, 1f, true);
            // With identity orientation, rotor 0 takes no damage from this direction, and rotors 1
            // and 3 take 0.25 each.
            Assert.Equal(0f, physics.GetRotor(0).Damage);
            Assert.Equal(0.25f, physics.GetRotor(1).Damage, 4);
            Assert.Equal(0.25f, physics.GetRotor(3).Damage, 4);

            DroneState s = DroneState.Default;
            for (int i = 0; i < 100; i++)
            {
                physics.SetMotorCommands(new[] { 0.4f, 0.4f, 0.4f, 0.4f }, Sim.Dt);
                s = physics.Simulate(s, Sim.Dt, true);
            }
            // After 100 steps at command 0.4, the damaged rotor must give less than 95% of the
            // undamaged rotor's thrust.
            Assert.True(physics.GetRotor(1).Thrust < 0.95f * physics.GetRotor(0).Thrust);
            physics.RepairAll();
            Assert.Equal(0f, physics.MaxDamage);
            s = DroneState.Default;
            // No new commands are set here; after repair, rotors 0 and 1 must match to two
            // decimals.
            for (int i = 0; i < 100; i++) s = physics.Simulate(s, Sim.Dt, true);
            Assert.Equal(physics.GetRotor(0).Thrust, physics.GetRotor(1).Thrust, 2);

            // The reference backend never takes damage.
            var reference = new DronePhysics(DroneConfig.CreateReference());
            reference.ApplyImpact(new Vector3(0f, 0f, -1f), Quaternion.identity, 1f, true);
            Assert.Equal(0f, reference.MaxDamage);
        }

        [Fact]
        public void Burnout_CutsTheMotorUntilRepaired()
        {
            // A 30 °C burnout limit lets full command reach burnout within 800 steps (2 s); the
            // loop stops at the first burnout.
            var cfg = new DroneConfig { motorBurnoutTempC = 30f };
            var physics = new DronePhysics(cfg);
            // Starting at 100 m keeps the drone away from the ground for the whole run.
            DroneState s = Sim.At(100f);
            for (int i = 0; i < 800 && !physics.AnyBurnedOut; i++)
            {
                physics.SetMotorCommands(new[] { 1f, 1f, 1f, 1f }, Sim.Dt);
                s = physics.Simulate(s, Sim.Dt, true);
            }
            Assert.True(physics.AnyBurnedOut);
            for (int i = 0; i < 200; i++) s = physics.Simulate(s, Sim.Dt, true);
            // 200 further steps (0.5 s) after burnout, rotor 0's thrust must be zero.
            Assert.Equal(0f, physics.GetRotor(0).Thrust, 3);
            physics.RepairAll();
            Assert.False(physics.AnyBurnedOut);
            for (int i = 0; i < 40; i++) s = physics.Simulate(s, Sim.Dt, true);
            // Repair alone brings thrust above 1 N within 40 steps (0.1 s), with no new commands
            // set.
            Assert.True(physics.GetRotor(0).Thrust > 1f);
        }

        [Fact]
        public void Turtle_ReverseThrustTurnsAnInvertedDroneBack()
        {
            float HighestUp(float maxReverseThrust)
            {
                var physics = new DronePhysics(new DroneConfig());
                // TurtleActive is expected only when the reverse-thrust limit is positive.
                physics.SetTurtle(1f, 0f, maxReverseThrust);
                Assert.Equal(maxReverseThrust > 0f, physics.TurtleActive);
                DroneState s = Sim.At(10f);
                // Rolling 180° about Z turns the drone upside down at 10 m.
                s.orientation = Quaternion.Euler(0f, 0f, 180f);
                float highest = -1f;
                for (int i = 0; i < 400; i++)
                {
                    physics.SetMotorCommands(new float[4], Sim.Dt);
                    s = physics.Simulate(s, Sim.Dt);
                    // The body up axis's vertical part: 1 when level, −1 when inverted.
                    highest = Mathf.Max(highest, (s.orientation * Vector3.up).y);
                }
                return highest;
            }
            // With a reverse-thrust limit of 2, up.y must pass 0.5, which means tilted less than
            // 60° from level. With 0 the drone must stay nearly inverted for all 400 steps.
            Assert.True(HighestUp(2f) > 0.5f);
            Assert.True(HighestUp(0f) < -0.9f);
        }

        [Theory]
        [InlineData("lightswitch-reference", 0.0427f)]
        [InlineData("lightswitch", 0.043f)]
        public void Rig_LandsAndReportsTheContact(string name, float restHeight)
        {
            DroneConfig cfg = Airframe(name);
            // The rig must hand the physics simulation mode back when it is disposed; the
            // assertion after Dispose compares against this saved value.
            SimulationMode before = UnityEngine.Physics.simulationMode;
            FlightController fc = Sim.Controller();
            fc.VelocidroneLightSwitch = cfg.velocidroneLightSwitch;
            fc.EnableReferenceProfile(cfg.hardwarePhysics);
            var physics = new DronePhysics(cfg);
            DroneState s = Sim.At(0.5f);
            var rig = new ReferencePhysicsRig(cfg, s, 0);
            // Integration and contacts go through the rig's Step instead of DronePhysics's own
            // path.
            physics.ReferenceIntegrator = rig.Step;
            float impact = 0f, rested = 0f;
            int contacts = 0;
            for (int i = 0; i < 300; i++)
            {
                physics.SetMotorCommands(new float[4], Sim.Dt);
                s = physics.Simulate(s, Sim.Dt);
                // Steps without contact are skipped. The first contact records the impact speed,
                // and the twentieth records the height the drone rests at.
                if (!rig.Collided) continue;
                if (contacts == 0) impact = rig.ImpactSpeed;
                if (++contacts == 20) rested = s.position.y;
                Assert.Equal(Vector3.up, rig.ContactNormal);
                // Each contact's angular velocity is passed to the controller, as a collision
                // would be in flight.
                fc.OnCollision(s.angularVelocity);
            }
            rig.Dispose();
            Assert.Equal(before, UnityEngine.Physics.simulationMode);
            // It rests on its lowest collider, the battery under the frame, and keeps touching.
            Assert.InRange(rested, restHeight - 0.001f, restHeight + 0.001f);
            Assert.True(contacts > 150);
            // Gravity is 9.81 only for hardware physics without source flight physics, and 9.8
            // otherwise.
            float g = (cfg.hardwarePhysics && !cfg.sourceFlightPhysics ? 9.81f : 9.8f) * cfg.gravityScale;
            // For example, with gravityScale 1, g 9.8 and a rest height of 0.0427: sqrt(2 × 9.8 ×
            // 0.4573) ≈ 2.99 m/s. The measured impact must be within ±10% of this.
            float freeFall = Mathf.Sqrt(2f * g * (0.5f - restHeight));
            Assert.InRange(impact, 0.9f * freeFall, 1.1f * freeFall);
        }

        [Theory]
        [InlineData("lightswitch-reference")]
        [InlineData("lightswitch")]
        public void Rig_HoverForceHoldsHeightAndTorqueTurnsAboutItsAxis(string name)
        {
            DroneConfig cfg = Airframe(name);
            float g = (cfg.hardwarePhysics && !cfg.sourceFlightPhysics ? 9.81f : 9.8f) * cfg.gravityScale;
            DroneState s = Sim.At(0.5f);
            using (var rig = new ReferencePhysicsRig(cfg, s, 0))
            {
                for (int i = 0; i < 400; i++)
                {
                    // An upward force of m × g exactly cancels gravity, so over 400 steps the
                    // height must stay within 1 cm of 0.5 m.
                    s = rig.Step(s, Vector3.up * (cfg.mass * g), Vector3.zero, Sim.Dt);
                    Assert.InRange(s.position.y, 0.49f, 0.51f);
                }
                // One step with a 0.001 torque about X, still with the hover force.
                s = rig.Step(s, Vector3.up * (cfg.mass * g), new Vector3(0.001f, 0f, 0f), Sim.Dt);
            }
            // The same sign as DronePhysics's RK4 path, where dw = torque / I about each body axis.
            Assert.True(s.angularVelocity.x > 0f);
            // The other two axes must pick up less than a tenth of the X rate.
            Assert.True(Mathf.Abs(s.angularVelocity.y) + Mathf.Abs(s.angularVelocity.z) < 0.1f * s.angularVelocity.x);
        }
    }
}
