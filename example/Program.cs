// Example start: plays the Unity host's part. It creates the flight controller, the drone physics
// and the logs and steps them together every fixed step; "workbench" shows the asset-editor helpers.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FPVRacer.AssetEditor;
using FPVRacer.Flight;
using FPVRacer.Logging;
using FPVRacer.Physics;
using UnityEngine;

/// <summary>
/// Reads the command line and either lists the workbench assets or runs a flight. Main returns 0 on
/// success and 2 when the arguments cannot be read.
/// </summary>
static class Program
{
    const string Usage =
        "usage: example [--airframe default|reference|lightswitch|lightswitch-source|lightswitch-reference]\n" +
        "               [--seconds S] [--throttle T] [--roll R] [--pitch P] [--yaw Y] [--height H]\n" +
        "               [--dump FILE] [--log DIR] [--drain]\n" +
        "       example workbench [X Y]";
    /// <summary>
    /// Fixed step in seconds. The default 3 s gives Math.Round(3 / 0.0025) = 1200 steps, and the
    /// status line every 200 steps comes every 0.5 s of simulated time.
    /// </summary>
    const float Dt = 0.0025f;   // the reference controller's 400 Hz

    static int Main(string[] args)
    {
        try
        {
            // Only a first argument of exactly "workbench" picks the asset helpers; any other
            // arguments, even none, go to Fly.
            return args.Length > 0 && args[0] == "workbench" ? Workbench(args) : Fly(args);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            // A flag with no value after it makes args[++i] run past the end and throw
            // IndexOutOfRangeException. A value that is not a number, an unknown flag or a wrong
            // argument count throws FormatException. Each of these prints the usage text. Other
            // exceptions, such as a missing dump file, are not caught here.
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same on every machine, while "0,5" throws
    /// FormatException and ends in the usage text.
    /// </summary>
    static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    static int Fly(string[] args)
    {
        string airframe = "default", dump = null, log = null;
        float seconds = 3f, throttle = 0f, roll = 0f, pitch = 0f, yaw = 0f, height = 2f;
        bool drain = false;
        // Each flag that takes a value consumes the next argument through ++i. A flag given twice
        // keeps its last value.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--airframe": airframe = args[++i]; break;
                case "--seconds": seconds = Number(args[++i]); break;
                case "--throttle": throttle = Number(args[++i]); break;
                case "--roll": roll = Number(args[++i]); break;
                case "--pitch": pitch = Number(args[++i]); break;
                case "--yaw": yaw = Number(args[++i]); break;
                case "--height": height = Number(args[++i]); break;
                case "--dump": dump = args[++i]; break;
                case "--log": log = args[++i]; break;
                case "--drain": drain = true; break;
                default: throw new FormatException();
            }
        }
        // An airframe name outside these five throws FormatException, so Main prints the usage
        // text.
        DroneConfig cfg = airframe switch
        {
            "default" => new DroneConfig(),
            "reference" => DroneConfig.CreateReference(),
            "lightswitch" => LightswitchSetup.Create(),
            "lightswitch-source" => LightswitchSourceSetup.Create(),
            "lightswitch-reference" => VelocidroneLightSwitchSetup.Create(),
            _ => throw new FormatException(),
        };

        // Unity creates the component and calls its Awake, which loads the saved rate profile.
        var fc = new GameObject("Drone").AddComponent<FlightController>();
        // The controller takes these flags from the config before the first step.
        fc.VelocidroneLightSwitch = cfg.velocidroneLightSwitch;
        fc.SourceFlightDynamics = cfg.sourceFlightPhysics;
        // The reference profile is enabled only for configs with referencePhysics, and it receives
        // the hardwarePhysics flag.
        if (cfg.referencePhysics) fc.EnableReferenceProfile(cfg.hardwarePhysics);
        // The dump is applied after the profile switch, so its settings are set last.
        if (dump != null) Console.WriteLine("Dump: " + BetaflightDump.Apply(File.ReadAllText(dump), fc).Summary);

        var physics = new DronePhysics(cfg);
        physics.SetSupplyVoltage(cfg.voltage);
        // Both packs get the same --drain flag, whichever of them this flight reads.
        physics.HardwarePack.Deplete = drain;
        physics.ReferencePack.Emulate = drain;
        DroneState state = DroneState.Default;
        state.position = new Vector3(0f, height, 0f);
        // A rig exists only for referencePhysics configs. Its Step becomes the physics integrator
        // and its Collided flag is the only source of contact, so without a rig contact stays
        // false.
        ReferencePhysicsRig rig = cfg.referencePhysics ? new ReferencePhysicsRig(cfg, state, 0) : null;
        if (rig != null) physics.ReferenceIntegrator = rig.Step;

        var logger = new FlightLogger(log);
        logger.StartSession(cfg, fc, state, "example");
        var perf = new PerfLogger();
        // perf.csv goes next to the flight log when the logger opened a file, otherwise into
        // --log, otherwise into the logger's default directory.
        string folder = logger.CurrentPath != null ? Path.GetDirectoryName(logger.CurrentPath) : log ?? FlightLogger.DefaultDirectory;
        perf.StartSession(Path.Combine(folder, "perf.csv"));

        // The reference rotors draw from ReferencePack, the RotorModel path from HardwarePack.
        bool reference = cfg.UsesSourceDynamics;
        var frame = Stopwatch.StartNew();
        // frames starts at 1, so the first frame boundary lies at 1/60 s.
        int steps = (int)Math.Round(seconds / Dt), substeps = 0, frames = 1;
        for (int n = 1; n <= steps; n++)
        {
            // The stick input stays the same on every step. The controller turns the current
            // angular velocity into motor commands, and the physics then advances the state by one
            // Dt.
            fc.SetInput(roll, pitch, yaw, throttle);
            float[] cmds = fc.ProcessSubstep(state.angularVelocity, Dt);
            physics.SetMotorCommands(cmds, Dt);
            state = physics.Simulate(state, Dt);
            bool contact = rig != null && rig.Collided;
            if (contact) fc.OnCollision(state.angularVelocity);
            // The pack follows UsesSourceDynamics. The default airframe has referencePhysics false
            // and reads HardwarePack; "reference" has referencePhysics true and hardwarePhysics
            // false and reads ReferencePack.
            float volts = reference ? physics.ReferencePack.Voltage : physics.HardwarePack.Voltage;
            float mah = reference ? physics.ReferencePack.UsedMah : physics.HardwarePack.UsedMah;
            logger.LogStep(state, fc, cmds, physics.GetMotorRPMs(), Dt, physics.LastPropwashTorque, physics.LastTotalThrust,
                volts, physics.TotalBatteryCurrent, mah, contact,
                physics.MaxVrsFactor, physics.MaxGroundEffect, physics.MaxDamage, physics.Wind);

            substeps++;
            float t = n * Dt;
            // 1/60 s is 6.67 steps of 0.0025 s, so each logged frame holds 6 or 7 substeps
            // together with the wall time they took.
            if (t >= frames / 60f)
            {
                perf.LogFrame(t, (float)frame.Elapsed.TotalSeconds, substeps);
                frame.Restart();
                substeps = 0;
                frames++;
            }
            if (n % 200 == 0)
            {
                // The status line shows the mean of the four motor rpm values and the rates
                // converted from rad/s to deg/s.
                float[] rpm = physics.GetMotorRPMs();
                Vector3 rates = state.angularVelocity * Mathf.Rad2Deg;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "t {0,5:F2} s  height {1,7:F2} m  speed {2,6:F2} m/s  rates {3} deg/s  rpm {4,6:F0}  pack {5,5:F2} V",
                    t, state.position.y, state.velocity.magnitude, rates, (rpm[0] + rpm[1] + rpm[2] + rpm[3]) / 4f, volts));
            }
        }
        // Both sessions are ended and the rig is disposed before the summary is printed.
        logger.EndSession();
        perf.EndSession();
        rig?.Dispose();

        Quaternion q = state.orientation;
        Console.WriteLine("position " + state.position + " m, velocity " + state.velocity + " m/s");
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "attitude (x {0:F3}, y {1:F3}, z {2:F3}, w {3:F3})", q.x, q.y, q.z, q.w));
        // The metadata and summary paths are derived from the log path: a log at run.x gives
        // run.json and run.summary.txt.
        if (logger.CurrentPath != null)
        {
            Console.WriteLine("log " + logger.CurrentPath);
            Console.WriteLine("metadata " + Path.ChangeExtension(logger.CurrentPath, ".json"));
            Console.WriteLine("summary " + Path.ChangeExtension(logger.CurrentPath, ".summary.txt"));
        }
        if (perf.CurrentPath != null) Console.WriteLine("frame times " + perf.CurrentPath);
        return 0;
    }

    static int Workbench(string[] args)
    {
        // workbench takes either nothing more or exactly the two coordinates X and Y.
        if (args.Length != 1 && args.Length != 3) throw new FormatException();
        Console.WriteLine("custom materials in " + WorkbenchCustomMaterials.Dir);
        foreach (string file in WorkbenchCustomMaterials.Files)
        {
            // A file whose texture lookup gives null is reported as not loadable, and the loop
            // goes on to the next file.
            Texture2D tex = WorkbenchCustomMaterials.TryGetTexture(WorkbenchCustomMaterials.IdFor(file));
            Console.WriteLine(tex != null ? $"  {file}: {tex.width} x {tex.height}" : $"  {file}: could not be loaded");
        }
        if (args.Length == 3)
        {
            // The coordinates are resolved against a fixed 1920 x 1080 area at the origin.
            var area = new Rect(0f, 0f, 1920f, 1080f);
            WorkbenchViewportKind kind = WorkbenchViewportLayout.Resolve(new Vector2(Number(args[1]), Number(args[2])), area);
            Console.WriteLine($"viewport at ({args[1]}, {args[2]}) in 1920 x 1080: {kind}, pixel rect {WorkbenchViewportLayout.PixelRect(kind, area)}");
        }
        return 0;
    }
}
