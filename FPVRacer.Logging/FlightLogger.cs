/*
 * Records one flight per session as a CSV blackbox, with a JSON metadata file and a plain-text
 * summary beside it. StartSession opens a uniquely named file, writes the metadata and the header,
 * and resets the running statistics. LogStep then appends one row per physics step to an in-memory
 * buffer, which is written out every 250 rows, on Flush and on EndSession. A file-related
 * exception stops recording by closing the writer, so IsActive turns false and later calls do
 * nothing while the flight itself goes on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using UnityEngine;
using FPVRacer.Flight;
using FPVRacer.Physics;

namespace FPVRacer.Logging
{
    public sealed class FlightLogger
    {
        private StreamWriter writer;
        /// <summary>
        /// Rows collect here between flushes; the initial capacity of 256 * 1024 characters holds
        /// many rows before the builder has to grow.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder(256 * 1024);
        private readonly string directory;
        /// <summary>
        /// samples numbers each row in the first column and counts the rows logged; collisions
        /// counts the steps that reported contact.
        /// </summary>
        private int samples;
        private int collisions;
        private double elapsed;
        private float maxSpeed;
        private float maxRate;
        private float maxCurrent;
        /// <summary>
        /// Velocity from the previous logged step, used to difference acceleration; it is seeded
        /// from the initial state when a session starts.
        /// </summary>
        private Vector3 previousVelocity;
        private DroneConfig config;

        /// <summary>
        /// Resolves to Logfile/Blackbox under the parent directory of Application.dataPath.
        /// </summary>
        public static string DefaultDirectory => Path.Combine(Path.GetDirectoryName(Application.dataPath), "Logfile", "Blackbox");
        public bool IsActive => writer != null;
        public string CurrentPath { get; private set; }

        public FlightLogger(string outputDirectory = null) => directory = outputDirectory;

        public void StartSession(DroneConfig cfg, FlightController fc, DroneState initialState = default, string scene = "")
        {
            // A running session is closed with reason "rearmed" so its summary is written before
            // the counters below are reset.
            EndSession("rearmed");
            buffer.Clear();
            samples = collisions = 0;
            elapsed = 0;
            maxSpeed = maxRate = maxCurrent = 0;
            previousVelocity = initialState.velocity;
            // The JSON round trip yields a separate DroneConfig instance, so the metadata and the
            // thrust-to-weight column use the values held at start.
            config = JsonUtility.FromJson<DroneConfig>(JsonUtility.ToJson(cfg));

            try { Open(directory ?? DefaultDirectory); }
            catch (Exception ex) when (IsFileError(ex))
            {
                CloseWriter();
                // An explicitly given directory gets no fallback; only the default location
                // retries under persistentDataPath.
                if (directory != null) { ReportFailure(ex); return; }

                var fallback = Path.Combine(Application.persistentDataPath, "Logfile", "Blackbox");
                try
                {
                    Open(fallback);
                    Debug.LogWarning("Blackbox: Ersatzordner verwendet: " + fallback);
                }
                catch (Exception fallbackEx) when (IsFileError(fallbackEx))
                {
                    ReportFailure(fallbackEx);
                    return;
                }
            }

            try
            {
                var meta = new Metadata
                {
                    startedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    unityVersion = Application.unityVersion,
                    gameVersion = Application.version,
                    scene = scene,
                    drone = config,
                    flightControllerJson = fc != null ? JsonUtility.ToJson(fc) : "null"
                };
                // The metadata file shares the CSV's name, with a .json extension.
                File.WriteAllText(Path.ChangeExtension(CurrentPath, ".json"), JsonUtility.ToJson(meta, true));
                // This column order must match the sequence of Add calls in LogStep exactly.
                writer.WriteLine("sample,time_s,dt_s,input_roll,input_pitch,input_yaw,input_throttle,setpoint_roll_dps,setpoint_pitch_dps,setpoint_yaw_dps,gyro_roll_dps,gyro_pitch_dps,gyro_yaw_dps,pid_roll_out,pid_pitch_out,pid_yaw_out,motor1_cmd,motor2_cmd,motor3_cmd,motor4_cmd,motor1_rpm,motor2_rpm,motor3_rpm,motor4_rpm,pos_x_m,pos_y_m,pos_z_m,vel_x_ms,vel_y_ms,vel_z_ms,quat_x,quat_y,quat_z,quat_w,body_omega_x_rads,body_omega_y_rads,body_omega_z_rads,acc_x_ms2,acc_y_ms2,acc_z_ms2,speed_ms,thrust_N,twr,propwash_x_Nm,propwash_z_Nm,battery_V,battery_A,battery_used_mAh,collision,vrs,ground_effect,prop_damage,wind_x_ms,wind_y_ms,wind_z_ms");
                writer.Flush();
                Debug.Log("Blackbox gestartet: " + CurrentPath);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                ReportFailure(ex);
            }
        }

        private void Open(string dir)
        {
            Directory.CreateDirectory(dir);
            // A UTC timestamp to the millisecond plus eight hex characters of a new GUID keep
            // names distinct; CreateNew throws an IOException instead of overwriting if the name
            // exists, and FileShare.Read lets others read the file while it is written.
            CurrentPath = Path.Combine(dir,
                "flight_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) +
                "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".csv");
            writer = new StreamWriter(
                new FileStream(CurrentPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(false), 65536);
        }

        public void LogStep(DroneState state, FlightController fc, float[] cmds, float[] rpms,
            float dt, Vector3 propwashTorque, float totalThrustN,
            float batteryVolts = 0, float batteryAmps = 0, float batteryMah = 0,
            bool collided = false, float vrs = 0, float groundEffect = 1, float damage = 0, Vector3 wind = default)
        {
            // A zero or negative dt is skipped because acceleration divides by it; such a step
            // leaves elapsed and previousVelocity unchanged.
            if (!IsActive || dt <= 0) return;
            // Finite-difference acceleration, so collision impulses show up as spikes: velocity
            // rising by 0.02 m/s over 0.002 s gives 10 m/s².
            Vector3 acceleration = (state.velocity - previousVelocity) / dt;
            previousVelocity = state.velocity;
            elapsed += dt;

            buffer.Append(samples.ToString(CultureInfo.InvariantCulture));
            Add(elapsed); Add(dt);
            // Without a flight controller, its input, setpoint, gyro and PID columns are filled
            // with zeros to keep the column count.
            Add(fc != null ? fc.InputRoll : 0); Add(fc != null ? fc.InputPitch : 0); Add(fc != null ? fc.InputYaw : 0); Add(fc != null ? fc.InputThrottle : 0);
            Add(fc != null ? fc.SetpointRoll : 0); Add(fc != null ? fc.SetpointPitch : 0); Add(fc != null ? fc.SetpointYaw : 0);
            Add(fc != null ? fc.GyroRoll : 0); Add(fc != null ? fc.GyroPitch : 0); Add(fc != null ? fc.GyroYaw : 0);
            Add(fc != null ? fc.PidOutRoll : 0); Add(fc != null ? fc.PidOutPitch : 0); Add(fc != null ? fc.PidOutYaw : 0);
            // cmds and rpms must each hold at least four values, one per motor.
            for (int i = 0; i < 4; i++) Add(cmds[i]);
            for (int i = 0; i < 4; i++) Add(rpms[i]);
            Add(state.position); Add(state.velocity);
            Add(state.orientation.x); Add(state.orientation.y); Add(state.orientation.z); Add(state.orientation.w);
            Add(state.angularVelocity); Add(acceleration); Add(state.velocity.magnitude);
            Add(totalThrustN);
            // Thrust-to-weight ratio: 0.5 kg at gravityScale 1 weighs 4.905 N, so 9.81 N of thrust
            // gives 2.0; the 0.001 floor avoids dividing by zero when mass or gravityScale is
            // zero.
            Add(totalThrustN / Mathf.Max(config.mass * 9.81f * config.gravityScale, 0.001f));
            Add(propwashTorque.x); Add(propwashTorque.z);
            Add(batteryVolts); Add(batteryAmps); Add(batteryMah);
            Add(collided ? 1 : 0); Add(vrs); Add(groundEffect); Add(damage);
            Add(wind);
            buffer.Append('\n');
            samples++;
            if (collided) collisions++;
            maxSpeed = Mathf.Max(maxSpeed, state.velocity.magnitude);
            // Angular velocity is in rad/s and is converted to deg/s for the summary.
            maxRate = Mathf.Max(maxRate, state.angularVelocity.magnitude * Mathf.Rad2Deg);
            maxCurrent = Mathf.Max(maxCurrent, batteryAmps);
            // Writing every 250 rows keeps at most 249 unwritten rows in memory.
            if (samples % 250 == 0) Flush();
        }

        /// <summary>
        /// Float arguments widen to double here; F6 with the invariant culture always prints '.' as
        /// the decimal separator, so commas only ever separate columns.
        /// </summary>
        private void Add(double value)
        {
            buffer.Append(',');
            buffer.Append(value.ToString("F6", CultureInfo.InvariantCulture));
        }
        private void Add(Vector3 value) { Add(value.x); Add(value.y); Add(value.z); }

        public void Flush()
        {
            if (!IsActive) return;
            try
            {
                // The buffer is cleared only after a successful write; on failure ReportFailure
                // discards it together with the writer.
                writer.Write(buffer.ToString());
                writer.Flush();
                buffer.Clear();
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                ReportFailure(ex);
            }
        }

        public void EndSession(string reason = "disarmed")
        {
            if (!IsActive) return;
            Flush();
            // Flush can itself end recording through ReportFailure, which is why the check is
            // repeated.
            if (!IsActive) return;
            try
            {
                writer.Dispose();
                // The writer is cleared before the summary is written, so a failing summary write
                // still leaves the session closed.
                writer = null;
                // Maximum speed is kept in m/s and shown in km/h: 10 m/s becomes 36 km/h.
                File.WriteAllText(Path.ChangeExtension(CurrentPath, ".summary.txt"), string.Format(CultureInfo.InvariantCulture,
                    "Raicer Blackbox\nEnde: {0}\nSimulationsdauer: {1:F3} s\nSamples: {2}\nMax. Tempo: {3:F2} km/h\nMax. Gesamtdrehrate: {4:F1} deg/s\nMax. Akkustrom: {5:F2} A\nPhysikschritte mit Kontakt: {6}\nKontaktzaehler ist keine Unfallanzahl. Beschleunigung enthaelt Kollisionsimpulse.\n",
                    reason, elapsed, samples, maxSpeed * 3.6f, maxRate, maxCurrent, collisions));
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                ReportFailure(ex);
            }
        }

        /// <summary>
        /// Only these file-system exceptions are caught; any other exception thrown while logging
        /// reaches the caller.
        /// </summary>
        private static bool IsFileError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException ||
                ex is SecurityException || ex is ArgumentException || ex is NotSupportedException;
        }

        private void CloseWriter()
        {
            // Disposal errors are ignored, and clearing the buffer drops rows not yet written.
            try { writer?.Dispose(); }
            catch (Exception ex) when (IsFileError(ex)) { }
            writer = null;
            buffer.Clear();
        }

        /// <summary>
        /// Stops the recording only; the caller keeps running.
        /// </summary>
        private void ReportFailure(Exception ex)
        {
            CloseWriter();
            Debug.LogWarning("Blackbox-Aufzeichnung beendet (Flug bleibt aktiv): " + ex.Message);
        }

        [Serializable]
        private sealed class Metadata
        {
            /// <summary>
            /// Each metadata file carries this schema number and the description of units and
            /// frames for the CSV columns.
            /// </summary>
            public int schemaVersion = 2;
            public string startedUtc, unityVersion, gameVersion, scene, flightControllerJson;
            public DroneConfig drone;
            public string coordinates = "position/velocity/acceleration: Unity world, metres, seconds; " +
                "quaternion: body to world; body angular velocity: rad/s; " +
                "FC rates: deg/s (roll=-bodyZ,pitch=bodyX,yaw=bodyY). " +
                "FC input/gyro/control precede integration; state/RPM follow integration and collision.";
        }
    }
}
