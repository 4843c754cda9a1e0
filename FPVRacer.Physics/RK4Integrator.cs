using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Classical RK4 integrator for the 12-dim keyframe state.
    ///
    /// The state derivative is supplied by a user closure — this lets the airframe
    /// model compute linear/angular accelerations in its own phase and hand them back
    /// for the integrator's three evaluation points plus one final point.
    /// </summary>
    public static class RK4Integrator
    {
        public struct Derivatives
        {
            public Vector3 dPosition;
            public Vector3 dVelocity;
            public Vector3 dAngularVelocity;
        }

        /// <summary>
        /// Standard RK4. The caller supplies two things: the state at a given phase, and
        /// a lambda that produces its derivatives. The integrator calls it 4 times.
        /// </summary>
        public static DroneState Step(
            DroneState state,
            float dt,
            System.Func<DroneState, Derivatives> derivFunc)
        {
            Derivatives k1 = derivFunc(state);
            Derivatives k2 = derivFunc(Advance(state, k1, dt * 0.5f, dt * 0.5f));
            Derivatives k3 = derivFunc(Advance(state, k2, dt * 0.5f, dt * 0.5f));
            Derivatives k4 = derivFunc(Advance(state, k3, dt, dt));

            // Weighted average: (k1 + 2·k2 + 2·k3 + k4) · dt/6
            float h = dt / 6.0f;
            DroneState next = new DroneState
            {
                position = state.position + h * (k1.dPosition + 2f * k2.dPosition + 2f * k3.dPosition + k4.dPosition),
                velocity = state.velocity + h * (k1.dVelocity + 2f * k2.dVelocity + 2f * k3.dVelocity + k4.dVelocity),
                angularVelocity = state.angularVelocity
                    + h * (k1.dAngularVelocity + 2f * k2.dAngularVelocity + 2f * k3.dAngularVelocity + k4.dAngularVelocity),
            };
            // Orientation is advanced with the mean of the start and end angular velocity over the
            // whole step, not with the RK4 weights.
            Vector3 meanOmega = 0.5f * (state.angularVelocity + next.angularVelocity);
            next.orientation = IntegrateQuat(state.orientation, meanOmega, dt);

            return next;
        }

        /// <summary>
        /// dtState and dtQuat are always passed equal by Step; the quaternion is rotated by the
        /// advanced angular velocity, not the original one.
        /// </summary>
        private static DroneState Advance(DroneState s, Derivatives d, float dtState, float dtQuat)
        {
            DroneState r = default(DroneState);
            r.position = s.position + d.dPosition * dtState;
            r.velocity = s.velocity + d.dVelocity * dtState;
            r.angularVelocity = s.angularVelocity + d.dAngularVelocity * dtState;
            r.orientation = IntegrateQuat(s.orientation, r.angularVelocity, dtQuat);
            return r;
        }

        /// Rodrigues integration of an angular velocity over dt.
        private static Quaternion IntegrateQuat(Quaternion q, Vector3 omega, float dt)
        {
            // Quaternion.AngleAxis takes degrees, so radians/s × dt is converted here.
            float theta = omega.magnitude * dt * Mathf.Rad2Deg;
            // Rotations below 1e-5 degrees return q unchanged, which also avoids normalizing a
            // near-zero omega.
            if (theta < 1e-5f) return q;
            Quaternion dq = Quaternion.AngleAxis(theta, omega.normalized);
            // Renormalizing after each multiply keeps float error from drifting q off unit length.
            return Quaternion.Normalize(q * dq);
        }
    }
}
