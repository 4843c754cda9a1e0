/*
 * Records collisions reported by Unity physics, either on itself or, when Forward is set, on
 * another ReferenceContact so several colliders can feed one record.
 */
using UnityEngine;

namespace FPVRacer.Physics
{
    public sealed class ReferenceContact : MonoBehaviour
    {
        public ReferenceContact Forward;
        public bool Collided;
        public Vector3 Normal;
        public float Speed;

        private void OnCollisionEnter(Collision collision) { Record(collision); }
        private void OnCollisionStay(Collision collision) { Record(collision); }

        private void Record(Collision collision)
        {
            ReferenceContact target = Forward != null ? Forward : this;
            target.Collided = true;
            // Speed keeps the largest relative speed seen; neither it nor Collided is cleared
            // here, and Normal takes the first contact of the latest collision.
            target.Speed = Mathf.Max(target.Speed, collision.relativeVelocity.magnitude);
            if (collision.contactCount > 0) target.Normal = collision.GetContact(0).normal;
        }
    }
}
