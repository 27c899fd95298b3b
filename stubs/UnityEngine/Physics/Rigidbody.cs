// Stand-in for Unity's 3D physics (not Unity itself): Rigidbody. Position and rotation are the transform's;
// forces are gathered and applied, with gravity, at the next physics step (UnityHost.StepPhysics); every body has mass 1.

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationZ = 64, FreezeRotation = 112 }

    public class Rigidbody : Component
    {
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public RigidbodyConstraints constraints { get; set; }
        public Vector3 linearVelocity { get; set; }
        /// <summary>Radians per second.</summary>
        public Vector3 angularVelocity { get; set; }

        Vector3 deltaV, deltaW;
        Vector3? movePosition;
        Quaternion? moveRotation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => movePosition = position;
        public void MoveRotation(Quaternion rot) => moveRotation = rot;
        /// <summary>Bodies never sleep in the stand-in.</summary>
        public void WakeUp() { }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            deltaV += mode == ForceMode.Force || mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse) torque = InverseInertia(torque);
            deltaW += mode == ForceMode.Force || mode == ForceMode.Acceleration ? torque * Time.fixedDeltaTime : torque;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange)
                mode = mode == ForceMode.Acceleration ? ForceMode.Force : ForceMode.Impulse;
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - CenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - CenterOfMass);

        /// <summary>The first enabled box collider of this body (its shape gives the centre of mass and inertia).</summary>
        Box? MainBox
        {
            get
            {
                foreach (var c in GetComponentsInChildren<BoxCollider>())
                    if (c.Live && c.attachedRigidbody == this) return c.Shape;
                return null;
            }
        }

        /// <summary>
        /// Unity derives the centre of mass and inertia from all of a body's colliders; here only
        /// the first live box counts, and a body with none turns about its transform position with
        /// unit-cube inertia.
        /// </summary>
        Vector3 CenterOfMass => MainBox is Box b ? b.c : transform.position;

        Vector3 InverseInertia(Vector3 torque)
        {
            Vector3 s = MainBox is Box b ? new Vector3(b.e[0], b.e[1], b.e[2]) * 2f : Vector3.one;
            Vector3 inertia = new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (1f / 12f);
            Quaternion r = transform.rotation;
            Vector3 l = Quaternion.Inverse(r) * torque;
            return r * new Vector3(Div(l.x, inertia.x), Div(l.y, inertia.y), Div(l.z, inertia.z));
        }
        static float Div(float a, float b) => b > 1e-9f ? a / b : 0f;

        static Vector3 Freeze(Vector3 v, int bits) =>
            new Vector3((bits & 1) != 0 ? 0f : v.x, (bits & 2) != 0 ? 0f : v.y, (bits & 4) != 0 ? 0f : v.z);

        /// <summary>One step: pending MovePosition/MoveRotation, then (dynamic only) gravity and forces into velocity, velocity into pose.</summary>
        internal void Step(float dt)
        {
            Transform t = transform;
            if (movePosition is Vector3 p) t.position = p;
            if (moveRotation is Quaternion q) t.rotation = q;
            movePosition = null; moveRotation = null;
            Vector3 dv = deltaV, dw = deltaW;
            deltaV = deltaW = Vector3.zero;
            if (isKinematic) return;
            int frozen = (int)constraints;
            linearVelocity = Freeze(linearVelocity + dv + (useGravity ? Physics.Gravity * dt : Vector3.zero), frozen >> 1);
            // No linear or angular damping is applied, whereas Unity's default angular drag is
            // 0.05, so spins here never slow down on their own.
            angularVelocity = Freeze(angularVelocity + dw, frozen >> 4);
            t.position += linearVelocity * dt;
            float w = angularVelocity.magnitude;
            if (w < 1e-6f) return;
            Vector3 com = CenterOfMass;
            Quaternion turn = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w);
            t.rotation = turn * t.rotation;
            t.position = com + turn * (t.position - com);
        }
    }
}
