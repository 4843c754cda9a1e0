using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Named applications of the reduced reference source flight model to the
    /// source Lightswitch 26V4 configuration.  It owns no lifecycle state.
    /// </summary>
    public static class LightswitchSourceSetup
    {
        /// <summary>Create the complete source aircraft, battery, motors, ESC, pilot and body model.</summary>
        public static DroneConfig Create()
        {
            DroneConfig cfg = LightswitchSetup.Create();
            Apply(cfg);
            return cfg;
        }

        /// <summary>Select the source-faithful reference flight implementation.</summary>
        public static void Apply(DroneConfig cfg)
        {
            cfg.modelVersion = 5;
            cfg.referencePhysics = true;
            cfg.hardwarePhysics = true;
            cfg.sourceFlightPhysics = true;
            cfg.gravityScale = 1.1f;
            cfg.altitudeDensity = false;
            cfg.sourceDragModifiers = new Vector3(1.051399f, 1.050146f, 1.053907f);
            cfg.sourceLiftModifier = 1f;
            cfg.sourceDeformMaxPower = 155f;
            // Copies the current ESC limit once; changing escCurrentLimit later does not update
            // this value.
            cfg.sourceMotorCurrentLimit = cfg.escCurrentLimit;
            // Inches to metres (39.37 in per m), so a 5-inch prop gives d ≈ 0.127 m.
            float d = cfg.propDiameterInches / 39.37f;
            // The 1e-8 floor keeps the inertia positive even when the chord or diameter is zero.
            cfg.sourceRotorInertia = 1.08f * cfg.sourcePropChord * cfg.sourcePropChord * d * d * d + 1e-8f;
        }
    }
}
