using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Lookup tables of the reference rotor and airframe, computed once from plain formulas.
    /// </summary>
    public static class ReferenceCurves
    {
        /// <summary>Blade lift coefficient by angle of attack in tenths of a degree, 0..90°.</summary>
        public static readonly float[] PropLift = new float[901];
        /// <summary>Frame lift coefficient by angle between velocity and body plane, tenths of a degree.</summary>
        public static readonly float[] FrameLift = new float[900];
        /// <summary>ESC output for the motor command 0..1 in 1000 steps.</summary>
        public static readonly float[] Esc = new float[1000];

        const float StallDegrees = 18f;
        const float StallLift = 1.4f;

        static ReferenceCurves()
        {
            for (int i = 0; i < PropLift.Length; i++)
            {
                float degrees = i * 0.1f;
                // A slope of about 0.08 per degree up to the stall peak; past it the lift
                // decays towards a flat plate's sin(2a).
                float plate = Mathf.Sin(2f * degrees * Mathf.Deg2Rad);
                float plateAtStall = Mathf.Sin(2f * StallDegrees * Mathf.Deg2Rad);
                PropLift[i] = degrees <= StallDegrees
                    ? StallLift * degrees / StallDegrees
                    : plate + (StallLift - plateAtStall) * Mathf.Exp(-(degrees - StallDegrees) / 5f);
            }
            // The frame is a low flat body: a flat plate's lift at every angle.
            for (int i = 0; i < FrameLift.Length; i++)
                FrameLift[i] = Mathf.Sin(2f * i * 0.1f * Mathf.Deg2Rad);
            // The ESC passes the command on linearly.
            for (int i = 0; i < Esc.Length; i++)
                Esc[i] = i / (float)(Esc.Length - 1);
        }
    }
}
