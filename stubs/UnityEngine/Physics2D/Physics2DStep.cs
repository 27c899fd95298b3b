// Stand-in for Unity's 2D physics (not Unity itself): the fixed step (move bodies, push dynamic boxes out of
// solid ones) and the OnTrigger…2D / OnCollision…2D messages.
using System;
using System.Collections.Generic;
using System.Linq;
using Contact2D = (bool trigger, UnityEngine.Vector2 point, UnityEngine.Vector2 normal);

namespace UnityEngine
{
    public static partial class UnityHost
    {
        const float ContactOffset2D = 0.01f; // solid boxes this close still touch

        // Pairs touching after the last step; the normal points from b to a (none for trigger pairs).
        static Dictionary<(Collider2D a, Collider2D b), Contact2D> contacts2D = new Dictionary<(Collider2D a, Collider2D b), Contact2D>();

        static partial void ResetPhysics2D()
        {
            contacts2D.Clear();
            Physics2D.ignoredPairs.Clear();
            Array.Clear(Physics2D.ignoredLayers);
        }

        static partial void StepPhysics2D()
        {
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody2D body in All<Rigidbody2D>(false).ToList())
            {
                if (body.simulated && body.bodyType != RigidbodyType2D.Static)
                {
                    if (body.bodyType == RigidbodyType2D.Dynamic && body.movePosition == null)
                        body.linearVelocity += Physics2D.gravity * (body.gravityScale * dt);
                    body.position = body.movePosition ?? body.position + body.linearVelocity * dt;
                    if (body.moveRotation != null || (!body.freezeRotation && body.angularVelocity != 0f))
                        body.SetRotation(body.moveRotation ?? body.rotation + body.angularVelocity * dt);
                }
                body.movePosition = null;
                body.moveRotation = null;
            }

            var now = new Dictionary<(Collider2D a, Collider2D b), Contact2D>();
            List<Collider2D> colliders = All<Collider2D>(false).Where(c => c.Live).ToList();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider2D a = colliders[i], b = colliders[j];
                    Rigidbody2D ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if (ra == rb || Physics2D.GetIgnoreCollision(a, b)
                        || Physics2D.GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) continue;
                    float depth = Box2.Penetration(a.Box, b.Box, out Vector2 n);
                    if (a.isTrigger || b.isTrigger)
                    {
                        // Trigger overlaps are recorded for any pair, even when neither collider
                        // has a Rigidbody2D, whereas Unity sends no trigger messages between two
                        // colliders that have no body.
                        if (depth > 0f) now[(a, b)] = (true, default, default);
                        continue;
                    }
                    bool da = IsDynamic(ra), db = IsDynamic(rb);
                    if (!(da || db) || depth < -ContactOffset2D) continue;
                    if (depth > 0f)
                    {
                        // Overlap is removed by moving the dynamic bodies apart along the
                        // separating axis and cancelling their approaching velocity. There is no
                        // mass ratio, friction or bounce, unlike Unity's solver.
                        float share = da && db ? depth * 0.5f : depth;
                        if (da) PushOut(ra, n, share);
                        if (db) PushOut(rb, -n, share);
                    }
                    now[(a, b)] = (false, b.ClosestPoint(a.Box.c), n);
                }

            // Unlike this stub, Unity by default does send the exit messages when a collider of a
            // touching pair is disabled.
            foreach (var pair in contacts2D)
            {
                (Collider2D a, Collider2D b) = pair.Key;
                // A destroyed, disabled or inactive collider is forgotten without an exit.
                if (!now.ContainsKey((a, b)) && !now.ContainsKey((b, a)) && a != null && b != null && a.Live && b.Live)
                    Send2D(a, b, pair.Value, "Exit");
            }
            foreach (var pair in now)
                Send2D(pair.Key.a, pair.Key.b, pair.Value,
                    contacts2D.ContainsKey(pair.Key) || contacts2D.ContainsKey((pair.Key.b, pair.Key.a)) ? "Stay" : "Enter");
            contacts2D = now;
        }

        static bool IsDynamic(Rigidbody2D body) => body != null && body.bodyType == RigidbodyType2D.Dynamic;

        /// <summary>Moves the body along n by depth and removes its velocity into the contact.</summary>
        static void PushOut(Rigidbody2D body, Vector2 n, float depth)
        {
            body.position += n * depth;
            float into = Vector2.Dot(body.linearVelocity, n);
            if (into < 0f) body.linearVelocity -= n * into;
        }

        static void Send2D(Collider2D a, Collider2D b, Contact2D contact, string phase)
        {
            if (contact.trigger)
            {
                Notify2D(a, "OnTrigger" + phase + "2D", b);
                Notify2D(b, "OnTrigger" + phase + "2D", a);
                return;
            }
            bool exit = phase == "Exit";
            Notify2D(a, "OnCollision" + phase + "2D", new Collision2D(b, exit ? Array.Empty<ContactPoint2D>() : new[] { new ContactPoint2D(contact.point, contact.normal) }));
            Notify2D(b, "OnCollision" + phase + "2D", new Collision2D(a, exit ? Array.Empty<ContactPoint2D>() : new[] { new ContactPoint2D(contact.point, -contact.normal) }));
        }

        /// <summary>The message goes to the collider's object and to its body's object when that is another one.</summary>
        static void Notify2D(Collider2D collider, string method, object arg)
        {
            if (collider == null) return;
            GameObject go = collider.gameObject;
            SendMessage(go, method, arg);
            Rigidbody2D body = collider.attachedRigidbody;
            if (body != null && body.gameObject != go) SendMessage(body.gameObject, method, arg);
        }
    }
}
