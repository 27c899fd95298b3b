// Stand-in for Unity's 3D physics (not Unity itself): the step run after each FixedUpdate pass. Bodies move,
// dynamic boxes are pushed out of the solid boxes they overlap (least penetration axis, velocity into the contact
// removed), then OnTrigger… and OnCollision…Enter/Stay/Exit are sent. Disabled, inactive or destroyed colliders
// leave their pairs without an Exit, as in the engine.
using System;
using System.Linq;
using Pairs = System.Collections.Generic.Dictionary<long, (UnityEngine.Collider a, UnityEngine.Collider b, UnityEngine.ContactPoint[] contacts)>;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        const float ContactOffset = 0.01f;
        const int SolverPasses = 4;
        static Pairs triggerPairs = new(), collisionPairs = new();

        static partial void ResetPhysics()
        {
            triggerPairs.Clear();
            collisionPairs.Clear();
            Physics.ignoredPairs.Clear();
        }

        /// <summary>
        /// Rigidbody mass is ignored: any two dynamic bodies split a push evenly, each moving half
        /// the depth, while a body against a static or kinematic collider takes all of it.
        /// </summary>
        static float InverseMass(Rigidbody body) => body != null && !body.isKinematic ? 1f : 0f;

        static partial void StepPhysics()
        {
            foreach (var body in All<Rigidbody>(false).ToList()) body.Step(Time.fixedDeltaTime);
            Physics.ignoredPairs.RemoveWhere(p => p.Item1 == null || p.Item2 == null);

            var colliders = All<Collider>(false).Where(c => c.Live && c.Shape != null).OrderBy(c => c.instanceId).ToList();
            var bodies = colliders.Select(c => c.attachedRigidbody).ToArray();
            Pairs triggers = new(), collisions = new();
            for (int pass = 0; pass <= SolverPasses; pass++)
            {
                bool last = pass == SolverPasses;
                Box[] shapes = colliders.Select(c => c.Shape.Value).ToArray();
                Bounds[] aabbs = shapes.Select(s => s.Bounds).ToArray();
                for (int i = 0; i < colliders.Count; i++)
                    for (int j = i + 1; j < colliders.Count; j++)
                    {
                        Collider a = colliders[i], b = colliders[j];
                        Rigidbody ra = bodies[i], rb = bodies[j];
                        float ia = InverseMass(ra), ib = InverseMass(rb);
                        bool trigger = a.isTrigger || b.isTrigger;
                        if (ra == rb || (trigger ? !last : ia + ib == 0f) || Apart(aabbs[i], aabbs[j]) || Physics.GetIgnoreCollision(a, b)
                            || !Box.Overlap(shapes[i], shapes[j], ContactOffset, out Vector3 n, out float depth))
                            continue;
                        long key = (long)a.instanceId << 32 | (uint)b.instanceId;
                        if (trigger) { if (depth > 0f) triggers[key] = (a, b, null); }
                        else if (last) collisions[key] = (a, b, Contacts(shapes[i], shapes[j], n));
                        else if (depth > 0f)
                        {
                            float share = depth / (ia + ib);
                            Vector3 va = ia > 0f ? ra.linearVelocity : Vector3.zero, vb = ib > 0f ? rb.linearVelocity : Vector3.zero;
                            // Only the approaching normal velocity is cancelled and the tangential
                            // part is kept whole, so sliding bodies feel no friction, unlike
                            // Unity's default physics material.
                            float approach = Vector3.Dot(va - vb, n), impulse = approach < 0f ? -approach / (ia + ib) : 0f;
                            // The push and the impulse change only position and linear velocity,
                            // so a contact never spins a body, whereas Unity applies contact
                            // impulses at the contact points.
                            if (ia > 0f) { ra.transform.position += n * (share * ia); ra.linearVelocity = va + n * (impulse * ia); }
                            if (ib > 0f) { rb.transform.position -= n * (share * ib); rb.linearVelocity = vb - n * (impulse * ib); }
                            for (int k = 0; k < colliders.Count; k++)
                                if (bodies[k] != null && (bodies[k] == ra && ia > 0f || bodies[k] == rb && ib > 0f))
                                    aabbs[k] = (shapes[k] = colliders[k].Shape.Value).Bounds;
                        }
                    }
            }
            triggerPairs = Dispatch(triggerPairs, triggers, "Trigger");
            collisionPairs = Dispatch(collisionPairs, collisions, "Collision");
        }

        static bool Apart(Bounds x, Bounds y)
        {
            Vector3 d = x.center - y.center, s = x.extents + y.extents;
            return Math.Abs(d.x) > s.x + ContactOffset || Math.Abs(d.y) > s.y + ContactOffset || Math.Abs(d.z) > s.z + ContactOffset;
        }

        /// <summary>Corners of each box lying in (or within the contact offset of) the other, else the point of b nearest a's centre.</summary>
        static ContactPoint[] Contacts(Box a, Box b, Vector3 normal)
        {
            var points = a.Corners().Where(p => b.Contains(p, ContactOffset)).Concat(b.Corners().Where(p => a.Contains(p, ContactOffset))).ToList();
            if (points.Count == 0) points.Add(b.Closest(a.c));
            return points.Select(p => new ContactPoint { point = p, normal = normal }).ToArray();
        }

        static Pairs Dispatch(Pairs before, Pairs now, string kind)
        {
            foreach (var (key, p) in now) Send(p.a, p.b, p.contacts, "On" + kind + (before.ContainsKey(key) ? "Stay" : "Enter"));
            foreach (var (key, p) in before)
                if (!now.ContainsKey(key) && p.a.Live && p.b.Live)
                    Send(p.a, p.b, kind == "Trigger" ? null : Array.Empty<ContactPoint>(), "On" + kind + "Exit");
            return now;
        }

        /// <summary>To both colliders' objects (and their bodies' objects when elsewhere): the other Collider for triggers,
        /// else a Collision whose contact normals point toward the receiver.</summary>
        static void Send(Collider a, Collider b, ContactPoint[] contacts, string message)
        {
            Notify(a, message, contacts == null ? b : new Collision(b, contacts));
            Notify(b, message, contacts == null ? a
                : new Collision(a, contacts.Select(c => new ContactPoint { point = c.point, normal = -c.normal }).ToArray()));
        }

        static void Notify(Collider to, string message, object arg)
        {
            SendMessage(to.gameObject, message, arg);
            Rigidbody body = to.attachedRigidbody;
            if (body != null && body.gameObject != to.gameObject) SendMessage(body.gameObject, message, arg);
        }
    }
}
