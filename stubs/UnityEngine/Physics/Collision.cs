// Stand-in for Unity's 3D physics (not Unity itself): what OnCollisionEnter/Stay/Exit receive.
namespace UnityEngine
{
    public class Collision
    {
        internal Collision(Collider other, ContactPoint[] contacts) { collider = other; this.contacts = contacts; }

        /// <summary>The other collider.</summary>
        public Collider collider { get; }
        public GameObject gameObject => collider.gameObject;
        /// <summary>The other's body transform when it has a Rigidbody, else its collider's.</summary>
        public Transform transform
        {
            get
            {
                Rigidbody body = collider.attachedRigidbody;
                return body != null ? body.transform : collider.transform;
            }
        }
        /// <summary>Empty for OnCollisionExit.</summary>
        public ContactPoint[] contacts { get; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        /// <summary>Points from the other collider toward the receiver.</summary>
        public Vector3 normal { get; internal set; }
    }
}
