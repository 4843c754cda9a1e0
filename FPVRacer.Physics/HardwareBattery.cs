/*
 * Models the battery used in hardware physics and builds the matching airframe config.
 * DronePhysics.Simulate reads HardwareBattery.Voltage before stepping the rotors and calls Step
 * afterwards. So each tick's motors see the voltage left by the previous tick.
 * LightswitchSetup.Create fills a DroneConfig with fixed motor, prop and aero values. It then
 * derives mass, centre of mass and principal inertias from the part list in Components.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    public sealed class HardwareBattery
    {
        private readonly DroneConfig cfg;
        public float Voltage { get; private set; }
        public float Current { get; private set; }
        public float UsedMah { get; private set; }
        /// <summary>
        /// When false, UsedMah never grows and the nominal voltage stays at the configured voltage,
        /// so only current sag lowers Voltage.
        /// </summary>
        public bool Deplete;
        /// <summary>
        /// Filtered voltage drop across the internal resistance, in volts, carried between steps.
        /// </summary>
        private float sag;

        public HardwareBattery(DroneConfig cfg)
        {
            this.cfg = cfg;
            Reset();
        }

        public void Reset()
        {
            Voltage = cfg.voltage; UsedMah = sag = Current = 0f;
        }

        public void Step(float motorCurrent, float dt)
        {
            // A fixed 0.4 A is added to the motor draw, and negative motor current counts as zero.
            Current = Mathf.Max(0f, motorCurrent) + 0.4f;
            // Amp-seconds divided by 3.6 give mAh; for example, 36 A for 0.1 s adds 1 mAh.
            if (Deplete) UsedMah += Current * dt / 3.6f;
            // Depth of discharge, clamped to [0..1]; the 1 mAh capacity floor avoids dividing by
            // zero.
            float d = Mathf.Clamp01(UsedMah / Mathf.Max(1f, cfg.batteryCapacityMah));
            // Piecewise-linear cell curve: 4.2 to 4.05 V over the first 10%, down to 3.72 V at
            // 75%, then 3.3 V when empty; at d = 0.5 a cell reads about 3.85 V.
            float cell = d < 0.1f
                ? Mathf.Lerp(4.2f, 4.05f, d / 0.1f)
                : d < 0.75f ? Mathf.Lerp(4.05f, 3.72f, (d - 0.1f) / 0.65f)
                : Mathf.Lerp(3.72f, 3.3f, (d - 0.75f) / 0.25f);
            float nominal = Deplete ? cell * cfg.batteryCells : cfg.voltage;
            // Sag moves toward current times total pack resistance with a 25 ms time constant;
            // with Create's 6 cells of 0.0033 Ω, a steady 50 A settles near 0.99 V.
            sag = Mathf.Lerp(sag, Current * cfg.batteryCells * cfg.batteryCellResistance,
                1f - Mathf.Exp(-dt / 0.025f));
            Voltage = Mathf.Max(0f, nominal - sag);
        }
    }

    public static class LightswitchSetup
    {
        public struct Part
        {
            public string name; public float mass; public Vector3 position; public Vector3 size;
            public Part(string n, float grams, Vector3 p, Vector3 s)
            { name = n; mass = grams / 1000f; position = p; size = s; }
        }

        public static System.Collections.Generic.List<Part> Components()
        {
            var parts = new System.Collections.Generic.List<Part>
            {
                new Part("Frame centre", 25f, new Vector3(0f, 8f, 0f) * 0.001f, new Vector3(0.03f, 0.026f, 0.065f)),
                new Part("Halo FC incl RX", 5.6f, new Vector3(0f, 16f, -6f) * 0.001f, new Vector3(0.028f, 0.004f, 0.032f)),
                new Part("Halo ESC", 13.4f, new Vector3(0f, 9f, -6f) * 0.001f, new Vector3(0.033f, 0.005f, 0.043f)),
                new Part("Race V3", 5.5f, new Vector3(0f, 23f, -6f) * 0.001f, new Vector3(0.028f, 0.003f, 0.032f)),
                new Part("Nano 90", 5.2f, new Vector3(0f, 14f, 35f) * 0.001f, new Vector3(0.014f, 0.018f, 0.018f)),
                new Part("TPU", 8f, new Vector3(0f, 25f, 2f) * 0.001f, new Vector3(0.026f, 0.040f, 0.060f)),
                new Part("Wiring capacitor antennas fasteners straps", 22f, new Vector3(0f, 2f, -5f) * 0.001f, new Vector3(0.03f, 0.04f, 0.07f)),
                new Part("OVONIC 1300 6S 100C", 222f, new Vector3(0f, -26f, -6f) * 0.001f, new Vector3(0.044f, 0.034f, 0.074f)),
            };
            // Per-axis corner offset that places each motor on the diagonal at armLength (95.25
            // mm) from the centre.
            float h = 0.09525f / Mathf.Sqrt(2f);
            foreach (float x in new[] { -h, h }) foreach (float z in new[] { -h, h })
            {
                // Each of the four corners adds an arm at 55% of the way out, a motor and a flat
                // prop box, so the list ends with 20 parts.
                parts.Add(new Part("Arm and spine", 6f, new Vector3(x * 0.55f, 0f, z * 0.55f), new Vector3(h, 0.005f, h)));
                parts.Add(new Part("XING E Pro 2207", 33.8f, new Vector3(x, 0.010f, z), new Vector3(0.0285f, 0.0197f, 0.0285f)));
                float p = 0.06485f * Mathf.Sqrt(3f);
                parts.Add(new Part("Gemfan 51377 MAX", 4.5f, new Vector3(x, 0.021f, z), new Vector3(p, 0.001f, p)));
            }
            return parts;
        }

        public static DroneConfig Create()
        {
            var cfg = new DroneConfig
            {
                modelVersion = 4, referencePhysics = true, hardwarePhysics = true,
                kv = 1800f, voltage = 22.2f, batteryCells = 6, batteryWeightKg = 0.222f,
                batteryCapacityMah = 1300f, batteryCellResistance = 0.0033f,
                armLength = 95.25e-3f,
                propDiameterInches = 5.1062994f, propPitchInches = 3f,
                motorResistance = 0.0815f, motorNoLoadCurrent = 1.0f, escCurrentLimit = 70f,
                rotorInertia = 7.76028454e-6f,
                propCt0 = 0.135f, propCt1 = 0.175f, propCqProfile = 0.0055f,
                propReferencePitchInches = 3f,
                gravityScale = 1f, angularDragK = 0.00015f,
                frameCdALateral = 0.0048f, frameCdAVertical = 0.009f, frameCdAForward = 0.003f,
                groundEffectRadiusScale = 1f, vrsDepth = 0.15f,
                propwashStrength = 0.003f, turbulenceFloor = 0f,
                altitudeDensity = true,
            };
            var parts = Components();
            float mass = 0f;
            Vector3 com = Vector3.zero;
            foreach (var part in parts)
            {
                mass += part.mass;
                com += part.position * part.mass;
            }
            // Mass-weighted mean position; Create stores it as hardwareCenterOfMass, which
            // DronePhysics subtracts from hub positions before taking torques.
            com /= mass;

            float xx = 0f, yy = 0f, zz = 0f, yz = 0f;
            foreach (var part in parts)
            {
                Vector3 local = part.position - com;
                Vector3 s = part.size;
                // Each part counts as a solid box about its own centre, plus the parallel-axis
                // term for its offset from the centre of mass.
                xx += part.mass * ((s.y * s.y + s.z * s.z) / 12f + local.y * local.y + local.z * local.z);
                yy += part.mass * ((s.x * s.x + s.z * s.z) / 12f + local.x * local.x + local.z * local.z);
                zz += part.mass * ((s.x * s.x + s.y * s.y) / 12f + local.x * local.x + local.y * local.y);
                // Only the y-z product is kept, because the mirrored corners and the centred parts
                // cancel the x products.
                yz -= part.mass * local.y * local.z;
            }
            // Rotation about x that zeroes the y-z product, so Iyy and Izz become the principal
            // values of that block; the angle is stored in degrees.
            float angle = 0.5f * Mathf.Atan2(2f * yz, yy - zz);
            float c = Mathf.Cos(angle), sn = Mathf.Sin(angle);
            cfg.Ixx = xx;
            cfg.Iyy = c * c * yy + 2f * c * sn * yz + sn * sn * zz;
            cfg.Izz = sn * sn * yy - 2f * c * sn * yz + c * c * zz;
            cfg.hardwareInertiaRotation = new Vector3(angle * Mathf.Rad2Deg, 0f, 0f);
            cfg.mass = mass;
            cfg.hardwareCenterOfMass = com;
            cfg.rotorPlaneHeight = 0.021f;
            return cfg;
        }
    }
}
