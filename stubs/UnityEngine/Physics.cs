// Stand-in for the Unity engine: rigid bodies, colliders, fixed joints and a scripted physics step.
// Not Unity's physics engine: semi-implicit Euler, and the plane y = 0 is the only obstacle.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SimulationMode { FixedUpdate, Update, Script }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct ContactPoint
    {
        public Vector3 normal;
    }

    public class Collision
    {
        internal ContactPoint contact;
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => contact;
    }

    public class Collider : Component
    {
        public Vector3 center;
        public PhysicsMaterial sharedMaterial;

        /// <summary>Lowest world y of the collider when its body stands at the given pose.</summary>
        internal float Lowest(Vector3 bodyPos, Quaternion bodyRot, Rigidbody body)
        {
            // The collider's pose against its body follows the transforms between the two.
            Vector3 p = Vector3.zero;
            Quaternion r = Quaternion.identity;
            for (Transform t = transform; t.gameObject != body.gameObject; t = t.parent)
            {
                p = t.localPosition + t.localRotation * p;
                r = t.localRotation * r;
            }
            Quaternion rot = bodyRot * r;
            Vector3 c = bodyPos + bodyRot * p + rot * center;
            if (this is SphereCollider s) return c.y - s.radius;
            Vector3 h = ((BoxCollider)this).size * 0.5f;
            // Lowest corner: each half-extent goes against the world y of its axis.
            return c.y - Mathf.Abs((rot * Vector3.right).y) * h.x - Mathf.Abs((rot * Vector3.up).y) * h.y
                - Mathf.Abs((rot * new Vector3(0f, 0f, 1f)).y) * h.z;
        }
    }

    public class BoxCollider : Collider { public Vector3 size = Vector3.one; }
    public class SphereCollider : Collider { public float radius = 0.5f; }

    public class FixedJoint : Component
    {
        Rigidbody connected;
        public bool enableCollision, enablePreprocessing;

        /// <summary>The body on this object keeps the pose it has against the connected body now.</summary>
        public Rigidbody connectedBody
        {
            get => connected;
            set
            {
                connected = value;
                Rigidbody own = gameObject.GetComponent<Rigidbody>();
                own.joinedTo = value;
                Quaternion inv = Quaternion.Inverse(value.rotation);
                own.jointPosition = inv * (own.position - value.position);
                own.jointRotation = inv * own.rotation;
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f;
        public bool useGravity = true;
        public int solverIterations, solverVelocityIterations;
        public Vector3 centerOfMass, inertiaTensor = Vector3.one, linearVelocity, angularVelocity;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        Vector3 pos;
        Quaternion rot = Quaternion.identity;
        bool placed, touching;
        internal Vector3 force, torque;
        internal Rigidbody joinedTo;
        internal Vector3 jointPosition;
        internal Quaternion jointRotation;

        // Until set, the pose is the transform's at the time it is first read.
        public Vector3 position { get { Place(); return pos; } set { Place(); pos = value; } }
        public Quaternion rotation { get { Place(); return rot; } set { Place(); rot = value; } }
        void Place()
        {
            if (placed) return;
            placed = true;
            pos = transform.position;
            rot = transform.rotation;
        }

        public void AddForce(Vector3 f) { force += f; }
        public void AddTorque(Vector3 t) { torque += t; }

        internal Vector3 WorldCenterOfMass => position + rotation * centerOfMass;

        internal void Integrate(float dt, float totalMass, Vector3 totalForce, Vector3 totalTorque)
        {
            if (useGravity) totalForce += new Vector3(0f, -9.81f, 0f) * totalMass;
            Vector3 com = WorldCenterOfMass + (linearVelocity + totalForce / totalMass * dt) * dt;
            linearVelocity = (linearVelocity + totalForce / totalMass * dt) * Mathf.Clamp01(1f - linearDamping * dt);

            // Euler's equations in the principal frame: I dw = torque - w x (I w).
            Quaternion principal = rotation * inertiaTensorRotation, inv = Quaternion.Inverse(principal);
            Vector3 w = inv * angularVelocity, t = inv * totalTorque, I = inertiaTensor;
            Vector3 gyro = Vector3.Cross(w, new Vector3(I.x * w.x, I.y * w.y, I.z * w.z));
            w += new Vector3((t.x - gyro.x) / I.x, (t.y - gyro.y) / I.y, (t.z - gyro.z) / I.z) * dt;
            angularVelocity = principal * w * Mathf.Clamp01(1f - angularDamping * dt);
            if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;

            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0f) rotation = Quaternion.Normalize(Quaternion.AngleAxis(angle, angularVelocity) * rotation);
            position = com - rotation * centerOfMass;
        }

        /// <summary>Places a jointed body at its kept pose on the moved body it is joined to.</summary>
        internal void Follow()
        {
            rotation = joinedTo.rotation * jointRotation;
            position = joinedTo.position + joinedTo.rotation * jointPosition;
            angularVelocity = joinedTo.angularVelocity;
            linearVelocity = joinedTo.linearVelocity + Vector3.Cross(joinedTo.angularVelocity, WorldCenterOfMass - joinedTo.WorldCenterOfMass);
        }

        /// <summary>How far the body's lowest collider reaches below the plane y = 0.</summary>
        internal float Penetration()
        {
            float lowest = float.MaxValue;
            foreach (Collider c in Colliders(gameObject)) lowest = Mathf.Min(lowest, c.Lowest(position, rotation, this));
            return lowest < 0f ? -lowest : 0f;
        }

        internal IEnumerable<Collider> Colliders(GameObject go)
        {
            foreach (Component c in go.components)
                if (c is Collider col && c) yield return col;
            foreach (Transform child in go.transform.children)
                if (child.gameObject.GetComponent<Rigidbody>() == null)
                    foreach (Collider col in Colliders(child.gameObject)) yield return col;
        }

        internal void Report(bool contact, Vector3 impactVelocity)
        {
            if (contact)
                gameObject.SendMessage(touching ? "OnCollisionStay" : "OnCollisionEnter",
                    new Collision { relativeVelocity = impactVelocity, contact = new ContactPoint { normal = Vector3.up } });
            touching = contact;
        }
    }

    public static class Physics
    {
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        public static SimulationMode simulationMode = SimulationMode.FixedUpdate;

        /// <summary>The stand-in reads poses from the bodies, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// One step of every active body, only while simulationMode is Script. Bodies joined by a
        /// FixedJoint move as one: their masses, forces and torques are summed on the body they
        /// are joined to.
        /// </summary>
        public static void Simulate(float step)
        {
            if (simulationMode != SimulationMode.Script) return;
            bodies.RemoveAll(b => !b);
            foreach (Rigidbody body in bodies)
            {
                if (!body.gameObject.activeInHierarchy || body.joinedTo != null) continue;
                var group = bodies.FindAll(b => b == body || (b.joinedTo == body && b.gameObject.activeInHierarchy));
                float mass = 0f;
                Vector3 force = Vector3.zero, torque = Vector3.zero;
                foreach (Rigidbody b in group)
                {
                    mass += b.mass;
                    force += b.force;
                    torque += b.torque + Vector3.Cross(b.WorldCenterOfMass - body.WorldCenterOfMass, b.force);
                }
                body.Integrate(step, mass, force, torque);
                foreach (Rigidbody b in group) if (b != body) b.Follow();

                // The lowest collider of the group is pushed back up to the plane, the downward
                // velocity is removed, and every body that reached below it reports the contact.
                var depths = group.ConvertAll(b => b.Penetration());
                float depth = 0f;
                foreach (float d in depths) depth = Mathf.Max(depth, d);
                Vector3 impact = body.linearVelocity;
                if (depth > 0f)
                {
                    body.position += Vector3.up * depth;
                    if (impact.y < 0f) body.linearVelocity = new Vector3(impact.x, 0f, impact.z);
                }
                for (int i = 0; i < group.Count; i++)
                {
                    if (group[i] != body) group[i].Follow();
                    group[i].Report(depths[i] > 0f, impact);
                }
            }
            foreach (Rigidbody b in bodies) { b.force = Vector3.zero; b.torque = Vector3.zero; }
        }
    }
}
