using System;
using UnityEngine;

namespace FPVRacer.Physics
{
    /// <summary>
    /// Airframe, rotor, motor and battery parameters of one drone. The defaults describe a plain
    /// 5-inch 6S racing quad that flies on the RotorModel path with the hardware battery.
    /// </summary>
    [Serializable]
    public class DroneConfig
    {
        // --- Model selection ---
        public int modelVersion = 1;
        public bool referencePhysics = false;     // reference physics backend (ReferenceRotor, rig)
        public bool hardwarePhysics = true;       // measured hardware: battery sag, loaded CG
        public bool sourceFlightPhysics = false;  // hardware airframe flown by the reference rotor
        public bool velocidroneLightSwitch = false;

        // --- Airframe ---
        public float mass = 0.6f;                 // kg, with battery
        public float gravityScale = 1f;
        public float Ixx = 0.0024f;               // kg·m², body x (pitch)
        public float Iyy = 0.0042f;               // kg·m², body y (yaw)
        public float Izz = 0.0024f;               // kg·m², body z (roll)
        public float armLength = 0.1f;            // m, centre to hub
        public float rotorPlaneHeight = 0.02f;    // m, above the body origin
        public Vector3 hardwareCenterOfMass = Vector3.zero;     // m, body frame
        public Vector3 hardwareInertiaRotation = Vector3.zero;  // principal-axis tilt, degrees
        public float angularDragK = 0.00015f;     // N·m per rad/s
        public float frameCdALateral = 0.005f;    // m²
        public float frameCdAVertical = 0.009f;   // m²
        public float frameCdAForward = 0.004f;    // m²

        // --- Air ---
        public float airDensitySeaLevel = 1.225f; // kg/m³
        public bool altitudeDensity = true;
        public float propwashStrength = 0.003f;
        public float turbulenceFloor = 0.2f;

        // --- Propeller ---
        public float propDiameterInches = 5.1f;
        public float propPitchInches = 3.5f;
        public float propReferencePitchInches = 3f;
        public float propCt0 = 0.135f;            // thrust coefficient at zero advance ratio
        public float propCt1 = 0.175f;            // thrust coefficient loss per advance ratio
        public float propCqProfile = 0.0055f;     // profile torque coefficient
        public float inducedPowerFactor = 1.15f;
        public float inflowLagThrustGain = 0.3f;
        public float propEdgewiseDrag = 0.01f;
        public float vrsDepth = 0.3f;             // thrust lost in full vortex ring state
        public float groundEffectRadiusScale = 1f;
        public float rotorInertia = 8e-6f;        // kg·m², motor bell and prop

        // --- Damage and motor heating ---
        public float propBreakEnergyJ = 2f;
        public float propDamageThrustLoss = 0.5f;
        public float propDamageDragGain = 0.5f;
        public float propDamageVibration = 0.2f;
        public float motorThermalMassJPerC = 15f;
        public float motorCoolingBaseWPerC = 0.2f;
        public float motorCoolingAirWPerC = 0.05f;
        public float motorAmbientTempC = 25f;
        public float motorBurnoutTempC = 180f;

        // --- Motor and ESC ---
        public float kv = 1900f;                  // rpm per volt
        public float motorResistance = 0.08f;     // ohm
        public float motorNoLoadCurrent = 1f;     // A
        public float escCurrentLimit = 50f;       // A

        // --- Battery ---
        public float voltage = 22.2f;             // V, nominal pack voltage
        public int batteryCells = 6;
        public float batteryCapacityMah = 1300f;
        public float batteryCellResistance = 0.004f;  // ohm per cell
        public float batteryWeightKg = 0.2f;

        // --- Reference (source) rotor and airframe ---
        public Vector3 sourceDragModifiers = Vector3.one;
        public float sourceLiftModifier = 1f;
        public float sourceDeformMaxPower = 200f; // W of profile power for full blade deformation
        public float sourceMotorSpeedGain = 0.8f; // speed governor gain on the rpm error
        public float sourceMotorTorqueFactor = 30f;   // rpm per volt to N·m per ampere, with 1/pi
        public float sourceMotorEfficiency = 0.85f;
        public float sourceMotorCurrentLimit = 40f;   // A
        public float sourcePropChord = 0.013f;    // m
        public float sourceRotorInertia = 0f;     // kg·m²; 0 uses rotorInertia

        /// <summary>Hub offset along x and z for hubs on the diagonals at armLength.</summary>
        public float AxisOffset => armLength / Mathf.Sqrt(2f);

        /// <summary>True when DronePhysics steps the reference rotors instead of RotorModel.</summary>
        public bool UsesSourceDynamics => referencePhysics && (!hardwarePhysics || sourceFlightPhysics);

        /// <summary>The reduced reference model: a 4S 5-inch quad with its own airframe values.</summary>
        public static DroneConfig CreateReference()
        {
            var cfg = new DroneConfig
            {
                modelVersion = 3, referencePhysics = true, hardwarePhysics = false, sourceFlightPhysics = false,
                mass = 0.55f, batteryWeightKg = 0.19f, Ixx = 0.0021f, Iyy = 0.0038f, Izz = 0.0021f,
                armLength = 0.1015f, rotorPlaneHeight = 0.02f,
                kv = 2400f, voltage = 14.8f, batteryCells = 4, batteryCapacityMah = 1500f, batteryCellResistance = 0.003f,
                propDiameterInches = 5f, propPitchInches = 4.3f, sourcePropChord = 0.012f,
            };
            float d = cfg.propDiameterInches / 39.37f;
            cfg.rotorInertia = 1.08f * cfg.sourcePropChord * cfg.sourcePropChord * d * d * d + 1e-8f;
            return cfg;
        }
    }
}
