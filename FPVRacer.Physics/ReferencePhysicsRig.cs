/*
 * Runs a standalone Unity rigidbody model of the drone airframe in script-driven physics and
 * advances it one step at a time from forces and torques supplied by the caller. The constructor
 * builds either a single hardware-mode body with box, motor-sphere and arm colliders, or a frame
 * body plus a battery body held together by a FixedJoint. Step re-syncs the bodies to the caller's
 * state when they have drifted, applies gravity, force and torque, calls Physics.Simulate and
 * returns the resulting state. Dispose must run last, because the constructor changes the global
 * simulation mode.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    public sealed class ReferencePhysicsRig : System.IDisposable
    {
        readonly GameObject root;
        readonly Rigidbody frame;
        readonly Rigidbody battery;
        readonly DroneConfig config;
        /// <summary>
        /// Holds the global simulation mode from before the constructor switched it to Script;
        /// Dispose puts it back.
        /// </summary>
        readonly SimulationMode previousMode;
        /// <summary>
        /// Contact component on the root whose readings back Collided, ContactNormal and
        /// ImpactSpeed; the battery's contact component is given this one as its Forward.
        /// </summary>
        readonly ReferenceContact contact;
        readonly PhysicsMaterial blades;
        readonly PhysicsMaterial undercarriage;

        public bool Collided => contact.Collided;
        public Vector3 ContactNormal => contact.Normal;
        public float ImpactSpeed => contact.Speed;

        /// <summary>
        /// The constructor switches the whole scene to SimulationMode.Script, so every rigidbody in
        /// the scene only advances when Step calls Simulate, until Dispose runs.
        /// </summary>
        public ReferencePhysicsRig(DroneConfig config, DroneState initial, int layer)
        {
            this.config = config;
            previousMode = UnityEngine.Physics.simulationMode;
            UnityEngine.Physics.simulationMode = SimulationMode.Script;

            root = new GameObject("Oblivion Reference Physics");
            // A negative layer is clamped to 0; every child collider object copies this layer.
            root.layer = Mathf.Max(0, layer);

            frame = root.AddComponent<Rigidbody>();
            // The frame carries the mass that is not in the battery, with a floor of 0.01 kg. With
            // the LightSwitch preset, 0.5181 - 0.176 gives 0.3421 kg here, and the battery body
            // carries 0.176 kg.
            frame.mass = Mathf.Max(0.01f, config.mass - config.batteryWeightKg);
            // Built-in gravity is off on both bodies because Step adds gravity itself, scaled by
            // config.gravityScale.
            frame.useGravity = false;
            frame.linearDamping = 0f;
            frame.angularDamping = 0f;
            frame.inertiaTensorRotation = Quaternion.identity;
            frame.centerOfMass = Vector3.zero;
            // With the tensor rotation set to identity, Ixx, Iyy and Izz act directly along the
            // body's local x, y and z axes.
            frame.inertiaTensor = new Vector3(config.Ixx, config.Iyy, config.Izz);
            frame.maxAngularVelocity = 100f;
            frame.solverIterations = 50;
            frame.solverVelocityIterations = 1;
            contact = root.AddComponent<ReferenceContact>();

            blades = new PhysicsMaterial("Original Blades")
            {
                dynamicFriction = 0.1f,
                staticFriction = 0.1f,
                bounciness = 0f
            };
            undercarriage = new PhysicsMaterial("Original Undercarriage")
            {
                dynamicFriction = 0.3f,
                staticFriction = 0.4f,
                bounciness = 0f
            };

            // Hardware mode uses one rigidbody that carries the full config.mass and has no
            // battery body. The battery field stays null here, which both Reset and Step check
            // for.
            if (config.hardwarePhysics)
            {
                root.name = "LightSwitch Hardware Physics";
                frame.mass = config.mass;
                Box(root, new Vector3(0.044f, 0.034f, 0.074f), new Vector3(0f, -0.026f, -0.006f), undercarriage);
                Box(root, new Vector3(0.032f, 0.034f, 0.067f), new Vector3(0f, 0.013f, 0f), blades);
                float offset = config.AxisOffset;
                // The two nested loops visit the four (±offset, ±offset) corners, adding one motor
                // sphere and one arm collider at each.
                foreach (float x in new[] { -offset, offset })
                    foreach (float z in new[] { -offset, offset })
                    {
                        SphereCollider motor = root.AddComponent<SphereCollider>();
                        motor.center = new Vector3(x, 0.01f, z);
                        motor.radius = 0.01425f;
                        motor.sharedMaterial = blades;
                        // The arm objects have no Rigidbody, so their colliders join the root's
                        // compound collider. Each sits halfway to its motor and is rotated so that
                        // local z points at the motor, which is the axis the armLength box extends
                        // along.
                        GameObject arm = new GameObject("Arm collider");
                        arm.layer = root.layer;
                        arm.transform.SetParent(root.transform, false);
                        arm.transform.localPosition = new Vector3(x * 0.5f, 0f, z * 0.5f);
                        arm.transform.localRotation = Quaternion.LookRotation(new Vector3(x, 0f, z));
                        Box(arm, new Vector3(0.009f, 0.005f, config.armLength), Vector3.zero, undercarriage);
                    }
                frame.centerOfMass = config.hardwareCenterOfMass;
                frame.inertiaTensor = new Vector3(config.Ixx, config.Iyy, config.Izz);
                frame.inertiaTensorRotation = Quaternion.Euler(config.hardwareInertiaRotation);
                // Returning here skips the battery body and the joint, which only the two-body
                // layout builds.
                Reset(initial);
                return;
            }

            bool lightSwitch = config.velocidroneLightSwitch;
            if (lightSwitch) root.name = "LightSwitch Reference Physics";
            // When the light-switch flag is set, the two plate boxes use the sizes and offsets
            // from the first branch, and an extra 5 cm cube is added; otherwise both boxes are
            // centred on the origin.
            Box(root, lightSwitch ? new Vector3(0.19771859f, 0.01f, 0.20511642f) : new Vector3(0.23f, 0.01f, 0.23f),
                lightSwitch ? new Vector3(0.00067253f, 0.02068462f, -0.00033626f) : Vector3.zero, blades);
            Box(root, lightSwitch ? new Vector3(0.16108124f, 0.045f, 0.15839112f) : new Vector3(0.19f, 0.045f, 0.19f),
                lightSwitch ? new Vector3(0.00033627f, 0.02068462f, 0.00033626f) : Vector3.zero, undercarriage);
            if (lightSwitch) Box(root, Vector3.one * 0.05f, new Vector3(0f, 0.02193835f, 0f), blades);
            SphereCollider impactSphere = root.AddComponent<SphereCollider>();
            impactSphere.radius = 0.03f;
            impactSphere.center = new Vector3(0f, 0.0083f, 0.032f);
            if (lightSwitch) impactSphere.center = new Vector3(0f, 0.02293835f, 0.032f);
            impactSphere.sharedMaterial = blades;

            // The battery is a separate child rigidbody. Its colliders belong to it rather than to
            // the frame's compound collider.
            var battery = new GameObject("Battery");
            battery.layer = root.layer;
            battery.transform.SetParent(root.transform, false);
            // Reset places the battery at this same local y offset, so the two values must stay
            // equal.
            battery.transform.localPosition = new Vector3(0f, lightSwitch ? -0.023160705f : -0.0448f, 0f);
            this.battery = battery.AddComponent<Rigidbody>();
            this.battery.mass = config.batteryWeightKg;
            this.battery.useGravity = false;
            this.battery.linearDamping = 0f;
            this.battery.angularDamping = 0.05f;
            // The battery's centre of mass is shifted back up toward the frame origin. In the
            // default layout, -0.0448 + 0.0448 puts it exactly at the frame origin; in the
            // light-switch layout it lands about 0.0009 m below it.
            this.battery.centerOfMass = new Vector3(0f, 0.0448f, 0f);
            if (lightSwitch) this.battery.centerOfMass = new Vector3(0f, 0.022234276f, 0f);
            this.battery.inertiaTensorRotation = Quaternion.identity;
            this.battery.inertiaTensor = Vector3.one * 0.0001f;
            this.battery.maxAngularVelocity = 300f;
            this.battery.solverIterations = 50;
            this.battery.solverVelocityIterations = 1;
            Box(battery, new Vector3(0.04f, 0.039f, 0.08f), Vector3.zero, undercarriage);

            frame.inertiaTensor = new Vector3(config.Ixx, config.Iyy, config.Izz);
            this.battery.inertiaTensor = Vector3.one * 0.0001f;
            // Giving the battery's contact component the frame's contact as Forward lets hits on
            // the battery show up in the same Collided, ContactNormal and ImpactSpeed properties.
            battery.AddComponent<ReferenceContact>().Forward = contact;
            // Reset runs before the joint is created, so both bodies already sit in their intended
            // relative pose when the FixedJoint connects them.
            Reset(initial);
            var joint = battery.AddComponent<FixedJoint>();
            joint.connectedBody = frame;
            joint.enableCollision = false;
            joint.enablePreprocessing = false;
        }

        /// <summary>
        /// Adds one box collider to the given object with the given material. Several calls on the
        /// same object build up a compound collider for its rigidbody.
        /// </summary>
        static void Box(GameObject go, Vector3 size, Vector3 center, PhysicsMaterial material)
        {
            var collider = go.AddComponent<BoxCollider>();
            collider.size = size;
            collider.center = center;
            collider.sharedMaterial = material;
        }

        /// <summary>
        /// Places both bodies exactly at the given state. The state's angular velocity is in the
        /// body frame, while Rigidbody angular velocity is in world space, hence the rotation
        /// applied below.
        /// </summary>
        void Reset(DroneState state)
        {
            frame.position = state.position;
            frame.rotation = state.orientation;
            frame.linearVelocity = state.velocity;
            frame.angularVelocity = state.orientation * state.angularVelocity;
            if (battery == null) return;
            battery.position = state.position + state.orientation
                * new Vector3(0f, config.velocidroneLightSwitch ? -0.023160705f : -0.0448f, 0f);
            battery.rotation = state.orientation;
            battery.linearVelocity = state.velocity;
            // The battery takes the frame's world angular velocity, matching the rigid connection
            // the joint keeps.
            battery.angularVelocity = frame.angularVelocity;
        }

        public DroneState Step(DroneState state, Vector3 forceWorld, Vector3 torqueBody, float dt)
        {
            // Re-syncs only when the bodies have moved away from the caller's state by more than
            // about 1e-5 m in position, 0.01 degrees in rotation or 1e-4 m/s in velocity. A
            // difference in angular velocity alone does not trigger a reset.
            if ((frame.position - state.position).sqrMagnitude > 1e-10f
                || Quaternion.Angle(frame.rotation, state.orientation) > 0.01f
                || (frame.linearVelocity - state.velocity).sqrMagnitude > 1e-8f)
                Reset(state);
            contact.Collided = false;
            contact.Speed = 0f;

            // 9.81 for hardware physics without source flight, 9.8 otherwise.
            frame.AddForce(forceWorld + Vector3.down * (frame.mass
                * (config.hardwarePhysics && !config.sourceFlightPhysics ? 9.81f : 9.8f)
                * config.gravityScale));
            if (battery != null)
                battery.AddForce(Vector3.down * (battery.mass * 9.8f * config.gravityScale));
            // torqueBody is given in the body frame and is rotated into world space with the
            // caller's orientation before AddTorque.
            frame.AddTorque(state.orientation * torqueBody);

            // Pushes any pending transform changes into the physics scene before the simulation
            // step.
            UnityEngine.Physics.SyncTransforms();
            UnityEngine.Physics.Simulate(dt);

            // The returned angular velocity goes back into the body frame with the inverse
            // rotation, mirroring the conversion in Reset, so the state round-trips through Step
            // unchanged in convention.
            return new DroneState
            {
                position = frame.position,
                velocity = frame.linearVelocity,
                orientation = frame.rotation,
                angularVelocity = Quaternion.Inverse(frame.rotation) * frame.angularVelocity
            };
        }

        /// <summary>
        /// Restores the saved simulation mode first, so the scene returns to its earlier stepping
        /// even if destroying objects fails.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Physics.simulationMode = previousMode;
            if (root != null)
            {
                // Destroy is deferred in play mode, so the root is deactivated first to take its
                // colliders out of the scene straight away. Outside play mode only
                // DestroyImmediate can be used.
                root.SetActive(false);
                if (Application.isPlaying) Object.Destroy(root);
                else Object.DestroyImmediate(root);
            }
            // The two physics materials are separate objects that the root does not own, so they
            // are destroyed on their own here.
            if (Application.isPlaying)
            {
                Object.Destroy(blades);
                Object.Destroy(undercarriage);
            }
            else
            {
                Object.DestroyImmediate(blades);
                Object.DestroyImmediate(undercarriage);
            }
        }
    }
}
