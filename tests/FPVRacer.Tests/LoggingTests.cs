/*
 * Checks the two recorders. FlightLogger writes a CSV of physics steps, with a JSON metadata file
 * and a text summary beside it. PerfLogger writes one CSV row per frame. The blackbox test drives
 * controller, physics and logger in the same order as the game's fixed step, then reads the files
 * back through the path it captured before the session ended. The other tests point the loggers at
 * folders that sit below an ordinary file, so those folders cannot be created, and check that such
 * failures only stop the recording and that the default folder falls back to the persistent data
 * path.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using FPVRacer.Flight;
using FPVRacer.Logging;
using FPVRacer.Physics;
using UnityEngine;
using Xunit;

namespace FPVRacer.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Blackbox_WritesRowsMetadataAndSummary()
        {
            var cfg = new DroneConfig();
            FlightController fc = Sim.Controller();
            var physics = new DronePhysics(cfg);
            var log = new FlightLogger(Sim.TempDir());
            DroneState s = Sim.At(5f);
            // The last argument is the scene name that the metadata check expects.
            log.StartSession(cfg, fc, s, "test");
            Assert.True(log.IsActive);
            cfg.mass = 2f;   // the metadata keeps the config as it was at the start
            for (int i = 0; i < 300; i++)
            {
                fc.SetInput(0f, 0f, 0f, 0.5f);
                float[] cmds = fc.ProcessSubstep(s.angularVelocity, Sim.Dt);
                physics.SetMotorCommands(cmds, Sim.Dt);
                s = physics.Simulate(s, Sim.Dt);
                // The last argument flags contact only when i is 100, so the summary must count
                // exactly one contact step.
                log.LogStep(s, fc, cmds, physics.GetMotorRPMs(), Sim.Dt, physics.LastPropwashTorque, physics.LastTotalThrust,
                    physics.HardwarePack.Voltage, physics.HardwarePack.Current, physics.HardwarePack.UsedMah, i == 100);
            }
            log.LogStep(s, fc, new float[4], new float[4], 0f, Vector3.zero, 0f);   // dt 0 is skipped
            // The path is taken while the session is open; the .json and .summary.txt files are
            // found from it by changing the extension.
            string path = log.CurrentPath;
            log.EndSession();
            Assert.False(log.IsActive);

            string[] lines = File.ReadAllLines(path);
            // One header plus 300 rows: the final call with dt 0 adds no row.
            Assert.Equal(301, lines.Length);
            Assert.StartsWith("sample,time_s,dt_s,input_roll,", lines[0]);
            // The header and every row must have the same 55 comma-separated fields.
            Assert.All(lines, l => Assert.Equal(55, l.Split(',').Length));
            // Sample 0 is stamped after its step, so its time equals one Dt of 0.0025 s. Roll,
            // pitch, yaw and throttle follow, with throttle at 0.5.
            Assert.StartsWith("0,0.002500,0.002500,0.000000,0.000000,0.000000,0.500000,", lines[1]);
            // The last sample, index 299, ends at 300 × 0.0025 = 0.75 s.
            Assert.StartsWith("299,0.750000,", lines[300]);

            using (JsonDocument meta = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(path, ".json"))))
            {
                Assert.Equal(2, meta.RootElement.GetProperty("schemaVersion").GetInt32());
                Assert.Equal("test", meta.RootElement.GetProperty("scene").GetString());
                Assert.Equal(0.6f, meta.RootElement.GetProperty("drone").GetProperty("mass").GetSingle());
                Assert.Contains("\"rollP\":31", meta.RootElement.GetProperty("flightControllerJson").GetString());
            }
            // The summary text must report a disarmed end, 300 samples and the single flagged
            // contact step.
            string summary = File.ReadAllText(Path.ChangeExtension(path, ".summary.txt"));
            Assert.Contains("Ende: disarmed", summary);
            Assert.Contains("Samples: 300", summary);
            Assert.Contains("Physikschritte mit Kontakt: 1", summary);
        }

        [Fact]
        public void Blackbox_FileErrorsEndRecordingOnly()
        {
            string file = Path.Combine(Sim.TempDir(), "file");
            File.WriteAllText(file, "x");
            // An explicit folder below a file cannot be created and gets no fallback.
            var log = new FlightLogger(Path.Combine(file, "Blackbox"));
            // The controller can be null. Because the folder cannot be created, the session never
            // becomes active.
            log.StartSession(new DroneConfig(), null);
            Assert.False(log.IsActive);
            // Logging to an inactive logger and ending it must not throw; the test passes only if
            // neither call raises.
            log.LogStep(DroneState.Default, null, new float[4], new float[4], Sim.Dt, Vector3.zero, 1f);
            log.EndSession();
        }

        [Fact]
        public void Blackbox_DefaultFolderFallsBackToPersistentData()
        {
            string dir = Sim.TempDir(), file = Path.Combine(dir, "file");
            File.WriteAllText(file, "x");
            // Application paths are static and shared by every test, so they are saved here and
            // restored in finally.
            string dataPath = Application.dataPath, persistent = Application.persistentDataPath;
            try
            {
                // The default folder lies beside the data folder, here below a file.
                Application.dataPath = Path.Combine(file, "Game_Data");
                Application.persistentDataPath = Path.Combine(dir, "persistent");
                var log = new FlightLogger();
                log.StartSession(new DroneConfig(), null);
                Assert.True(log.IsActive);
                // The fallback path is the persistent data path joined with Logfile/Blackbox.
                Assert.StartsWith(Path.Combine(dir, "persistent", "Logfile", "Blackbox"), log.CurrentPath);
                log.EndSession();
            }
            finally
            {
                Application.dataPath = dataPath;
                Application.persistentDataPath = persistent;
            }
        }

        [Fact]
        public void PerfLog_WritesOneRowPerFrame()
        {
            // Only dir exists, so StartSession has to create the perf subfolder itself.
            string dir = Sim.TempDir(), path = Path.Combine(dir, "perf", "perf.csv");
            var perf = new PerfLogger();
            perf.StartSession(path);
            // The first argument appears in time_s and the second in frame_dt_ms: 0.02 s gives 20
            // ms and 1 / 0.02 = 50 fps. The third is the substep count.
            perf.LogFrame(0.0167f, 0.02f, 7);
            perf.LogFrame(0.0333f, 0f, 6);
            perf.EndSession();
            string[] lines = File.ReadAllLines(path);
            Assert.Equal("frame,time_s,frame_dt_ms,fps,substeps,gc0_delta", lines[0]);
            // The trailing gc0_delta value is not checked.
            Assert.StartsWith("0,0.0167,20.0000,50.0000,7,", lines[1]);
            // A zero frame time gives fps 0.
            Assert.StartsWith("1,0.0333,0.0000,0.0000,6,", lines[2]);

            File.WriteAllText(Path.Combine(dir, "file"), "x");
            // The same instance is started again after EndSession, now below a file, and has to
            // stay inactive.
            perf.StartSession(Path.Combine(dir, "file", "perf.csv"));
            Assert.False(perf.IsActive);
        }
    }
}
