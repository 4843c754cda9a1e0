/*
 * Starts from the reference DroneConfig and overrides it for the LightSwitch airframe. It sets the
 * light-switch flag with both hardware and source flight physics off, so ReferencePhysicsRig
 * builds the two-body light-switch layout. It also sets mass, battery, motor and prop values, and
 * zeroes propwash, vortex-ring depth and the turbulence floor.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Preset for the LightSwitch airframe.
    /// </summary>
    public static class VelocidroneLightSwitchSetup
    {
        public static DroneConfig Create()
        {
            DroneConfig cfg = DroneConfig.CreateReference();
            cfg.modelVersion = 6;
            cfg.velocidroneLightSwitch = true;
            cfg.hardwarePhysics = false;
            cfg.sourceFlightPhysics = false;

            cfg.mass = 0.5181f;
            cfg.batteryWeightKg = 0.176f;
            cfg.voltage = 15.84f;
            cfg.batteryCells = 4;
            cfg.batteryCapacityMah = 1300f;
            cfg.batteryCellResistance = 0.003f;
            cfg.kv = 2500f;
            cfg.armLength = Mathf.Sqrt(0.008580999f);
            cfg.propDiameterInches = 5f;
            cfg.propPitchInches = 4.5f;
            cfg.sourcePropChord = 0.013f;
            float prop = 0.12700026f;
            // The same value goes into both inertia fields, so RotorModel, which reads
            // rotorInertia, and ReferenceRotor, which prefers sourceRotorInertia when positive,
            // spin the same rotor.
            cfg.rotorInertia = cfg.sourceRotorInertia = 1.0799999f * cfg.sourcePropChord * cfg.sourcePropChord * prop * prop * prop + 1e-8f;
            cfg.sourceDeformMaxPower = 155f;
            cfg.sourceDragModifiers = new Vector3(1.051399f, 1.050146f, 1.053907f);
            cfg.sourceLiftModifier = 1f;
            cfg.propwashStrength = 0f;
            cfg.vrsDepth = 0f;
            cfg.turbulenceFloor = 0f;
            return cfg;
        }
    }
}
