using System;
using System.IO;
using FPVRacer.Flight;
using FPVRacer.Physics;
using UnityEngine;
using Xunit;

// The tests share the engine stand-in's static state (Application paths, the physics world).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FPVRacer.Tests
{
    /// <summary>Joins controller and physics as the game's fixed step does.</summary>
    static class Sim
    {
        public const float Dt = 0.0025f;

        public static FlightController Controller() => new GameObject("Drone").AddComponent<FlightController>();

        public static DroneState At(float height)
        {
            DroneState s = DroneState.Default;
            s.position = new Vector3(0f, height, 0f);
            return s;
        }

        /// <summary>Steps sticks, controller and physics; check sees the state after every step.</summary>
        public static DroneState Fly(FlightController fc, DronePhysics physics, DroneState s, float seconds,
            float roll, float pitch, float yaw, float throttle, Action<DroneState> check = null)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / Dt); i++)
            {
                fc.SetInput(roll, pitch, yaw, throttle);
                physics.SetMotorCommands(fc.ProcessSubstep(s.angularVelocity, Dt), Dt);
                s = physics.Simulate(s, Dt);
                check?.Invoke(s);
            }
            return s;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fpvracer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
