// Stand-in for Unity's 2D physics (not Unity itself): what OnCollision…2D messages receive.
namespace UnityEngine
{
    public class Collision2D
    {
        readonly ContactPoint2D[] contacts;

        internal Collision2D(Collider2D collider, ContactPoint2D[] contacts) { this.collider = collider; this.contacts = contacts; }

        /// <summary>The incoming collider (the other one).</summary>
        public Collider2D collider { get; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        /// <summary>0 for OnCollisionExit2D.</summary>
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int index) => contacts[index];
    }

    public struct ContactPoint2D
    {
        internal ContactPoint2D(Vector2 point, Vector2 normal) { this.point = point; this.normal = normal; }

        public Vector2 point { get; }
        /// <summary>Points from the incoming collider toward the receiving one.</summary>
        public Vector2 normal { get; }
    }
}
