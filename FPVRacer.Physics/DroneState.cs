using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Complete physical state of the drone at a point in time.
    /// All motion properties that define position, translational velocity,
    /// orientation, and angular rate.
    /// </summary>
    public struct DroneState
    {
        /// <summary>
        /// Y is up; the rotor model and the altitude-density term read position.y as height.
        /// </summary>
        public Vector3 position;        // World-space xyz in metres
        public Vector3 velocity;        // Translational velocity, m/s
        public Quaternion orientation;  // Body-to-world rotation
        public Vector3 angularVelocity; // Body-frame angular rate, rad/s

        // Factory: return a neutral resting state.
        public static DroneState Default => new DroneState
        {
            position = Vector3.zero,
            velocity = Vector3.zero,
            orientation = Quaternion.identity,
            angularVelocity = Vector3.zero,
        };
    }
}
