/*
 * Sums three world-space forces on the body for a given orientation: drag from the air-relative
 * velocity, a capped force along the body's down axis scaled by rawThrust, and lift looked up from
 * ReferenceCurves by the angle between velocity and the body up axis.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    public static class ReferenceAirframe
    {
        public static Vector3 Force(Vector3 velocity, Vector3 wind, Quaternion orientation, float rawThrust)
        {
            return Force(velocity, wind, orientation, rawThrust, Vector3.one, 1f);
        }

        public static Vector3 Force(
            Vector3 velocity, Vector3 wind, Quaternion orientation,
            float rawThrust, Vector3 modifiers, float liftModifier)
        {
            Vector3 airVelocity = velocity + wind;
            float speed = airVelocity.magnitude;
            Vector3 local = Quaternion.Inverse(orientation) * airVelocity.normalized;
            // Weights the body-local direction of the airflow: flow along local y counts fully, x
            // at 0.53 and z at 0.285, each scaled by its modifier.
            float areaFactor = 0.53f * modifiers.x * Mathf.Abs(local.x)
                + modifiers.y * Mathf.Abs(local.y)
                + 0.285f * modifiers.z * Mathf.Abs(local.z);
            // Drag coefficient eases from 0.019 at rest down to 0.014 at 15 m/s and stays there
            // above that speed.
            float coefficient = 0.014f + 0.005f *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(speed / 15f)));
            Vector3 drag = -airVelocity.normalized * (speed * speed * coefficient * areaFactor);

            float groundSpeed = velocity.magnitude;
            float thrust = groundSpeed > 0.5f
                ? 0.05f * rawThrust * rawThrust / (groundSpeed * groundSpeed)
                : 0.05f * rawThrust;
            // The cap means the speed-dependent branch only lowers the force; e.g. rawThrust 10 at
            // ground speed 2 gives 0.05·100/4 = 1.25, capped to 0.5.
            thrust = Mathf.Min(thrust, 0.05f * rawThrust);
            Vector3 up = orientation * Vector3.up;
            float cosine = Mathf.Clamp(Vector3.Dot(velocity.normalized, up), -0.9999f, 0.9999f);
            // Asin of the clamped cosine gives the angle in degrees; it is floored to 0..89, and
            // FrameLift is sampled every tenth entry, up to index 890.
            int frameIndex = Mathf.Clamp(Mathf.FloorToInt(Mathf.Abs(Mathf.Asin(cosine) * Mathf.Rad2Deg)), 0, 89);
            Vector3 axis = Vector3.Cross(Vector3.Cross(velocity.normalized, up), velocity.normalized).normalized;
            Vector3 horizontalWind = new Vector3(wind.x, 0f, wind.z);
            Vector3 total = velocity + horizontalWind;
            // Lift uses ground velocity plus horizontal wind only, so vertical wind does not feed
            // it; a zero velocity normalizes to zero and gives no lift.
            Vector3 lift = -axis * cosine * ReferenceCurves.FrameLift[frameIndex * 10]
                * total.sqrMagnitude * areaFactor * 0.0032f * liftModifier;
            return drag - up * thrust + lift;
        }
    }
}
