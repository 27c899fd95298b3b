// Stand-in for Unity's 2D physics (not Unity itself): a 2D body whose pose is its transform's (XY position, z rotation).
namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }
        /// <summary>Degrees per second.</summary>
        public float angularVelocity { get; set; }
        [field: SerializeField] public float gravityScale { get; set; } = 1f;
        [field: SerializeField] public RigidbodyType2D bodyType { get; set; }
        [field: SerializeField] public bool simulated { get; set; } = true;
        [field: SerializeField] public bool freezeRotation { get; set; }

        // MovePosition/MoveRotation targets, applied at the next physics step.
        internal Vector2? movePosition;
        internal float? moveRotation;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>Degrees.</summary>
        public float rotation => transform.eulerAngles.z;

        public void MovePosition(Vector2 position) => movePosition = position;
        public void MoveRotation(float angle) => moveRotation = angle;

        public void SetRotation(float angle)
        {
            Vector3 euler = transform.eulerAngles;
            transform.eulerAngles = new Vector3(euler.x, euler.y, angle);
        }

        public Vector2 GetPointVelocity(Vector2 point)
        {
            Vector2 r = point - position;
            return linearVelocity + new Vector2(-r.y, r.x) * (angularVelocity * Mathf.Deg2Rad);
        }

        /// <summary>Bodies never sleep in the stand-in.</summary>
        public void WakeUp() { }
    }
}
