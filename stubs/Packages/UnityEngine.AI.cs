// Stand-in for Unity's navigation, UnityEngine.AI (not Unity itself): there is no NavMesh; an agent
// on it (isOnNavMesh, set by the host, default true) walks straight to its destination at its speed.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public class NavMeshAgent : Behaviour
    {
        Vector3 destination;
        bool hasPath;

        /// <summary>The host says whether the agent stands on a NavMesh.</summary>
        public bool isOnNavMesh { get; set; } = true;
        public bool pathPending => false;
        /// <summary>Always complete unless the host marks the path partial or invalid (an invalid path is not walked).</summary>
        public NavMeshPathStatus pathStatus { get; set; }
        [field: SerializeField] public float speed { get; set; } = 3.5f;
        [field: SerializeField] public float acceleration { get; set; } = 8f;
        [field: SerializeField] public float angularSpeed { get; set; } = 120f;
        [field: SerializeField] public float stoppingDistance { get; set; }
        [field: SerializeField] public bool autoBraking { get; set; } = true;
        [field: SerializeField] public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;
        public Vector3 steeringTarget => hasPath ? destination : transform.position;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            velocity = Vector3.zero;
            return isOnNavMesh;
        }

        internal void Step(float dt)
        {
            if (!isOnNavMesh || dt <= 0f) return;
            if (!hasPath || isStopped || pathStatus == NavMeshPathStatus.PathInvalid || remainingDistance <= stoppingDistance)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 pos = transform.position, next = Vector3.MoveTowards(pos, destination, speed * dt);
            velocity = (next - pos) / dt;
            transform.position = next;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
