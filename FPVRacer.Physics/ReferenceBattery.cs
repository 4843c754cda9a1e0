/*
 * Models pack voltage sag under load: each Discharge call adds current divided by the present
 * voltage to a running sum, and every third call blends a target voltage, minus resistance times
 * that sum, into Voltage. With Emulate set, charge drains and a piecewise per-cell curve sets the
 * target; otherwise the target is the configured voltage.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    public sealed class ReferenceBattery
    {
        private readonly DroneConfig config;
        private int count;
        private float total;
        public float Voltage { get; private set; }
        public float Resistance { get; private set; }
        public float UsedMah { get; private set; }
        public float StateOfCharge { get; private set; }
        public float ReportedCurrent { get; private set; }
        public bool Emulate;

        public ReferenceBattery(DroneConfig config)
        {
            this.config = config;
            Reset();
        }

        public void Reset()
        {
            count = 0;
            UsedMah = total = ReportedCurrent = 0f;
            StateOfCharge = 1f;
            // Starts 0.24 V per cell above the configured voltage, so the first blends pull it
            // down.
            Voltage = config.voltage + 0.24f * config.batteryCells;
            Resistance = 0f;
        }

        public void Discharge(float current, float dt)
        {
            // The Max guard keeps a zero voltage from dividing by zero.
            total += current / Mathf.Max(Voltage, 1e-3f);
            count++;
            float cellVoltage;
            if (Emulate)
            {
                float usedAmpHours = current * dt * 0.75f / 3600f;
                UsedMah += usedAmpHours * 1000f;
                StateOfCharge = Mathf.Max(0f, StateOfCharge - usedAmpHours /
                    Mathf.Max(1e-3f, config.batteryCapacityMah / 1000f));
                // Per-cell curve is continuous: state of charge 1.0 gives 4.2 V, 0.9 gives about
                // 3.864 V, 0.05 gives 3.528 V and 0 gives 3.0 V.
                cellVoltage = StateOfCharge > 0.9f ? 3.864f + 3.36f * (StateOfCharge - 0.9f)
                    : StateOfCharge > 0.05f ? 3.528f + 0.3948f * (StateOfCharge - 0.05f)
                    : 3f + 10.56f * StateOfCharge;
                cellVoltage *= config.batteryCells;
            }
            else
            {
                // Without emulation charge is pinned at 0.8 and UsedMah does not grow.
                StateOfCharge = 0.8f;
                cellVoltage = config.voltage;
            }
            Resistance = config.batteryCells * (config.hardwarePhysics
                ? config.batteryCellResistance : 0.003f);

            const int average = 3;
            if (count == average)
            {
                // Blend weight grows with dt; at dt = 0.001 s it is 0.16.
                float smoothing = dt * 40f * 4f;
                Voltage = Voltage * (1f - smoothing) + (cellVoltage - Resistance * total) * smoothing;
                // Holds the three-call sum of current over voltage, not an average of raw current.
                ReportedCurrent = total;
                total = 0f;
                count = 0;
            }
        }
    }
}
