/*
 * Holds a 2D rigidbody on a surface by storing the contact point and normal in the space of the
 * surface's reference transform and rebuilding them in world space each step. After
 * TryAttachAtContact, TryGetTargetPose slides the point along the tangent by the input's
 * tangential component and finds the surface again with closest-point queries. It returns a
 * position offset along the normal and an angle facing into the surface. Collisions between avatar
 * and support colliders are turned off while attached and restored on reattach or Detach, which
 * can return the combined sliding and surface velocity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    public sealed class TORLERIA_SpiderGAttachment2D
    {
        private readonly Rigidbody2D controlledBody;
        private readonly Collider2D[] avatarColliders;

        private TORLERIA_SpiderGSurface2D surface;
        /// <summary>
        /// These are stored as Vector3 because the Transform conversions take Vector3; only x and y
        /// are read back.
        /// </summary>
        private Vector3 localPoint;
        private Vector3 localNormal;
        /// <summary>
        /// Set only when a step moves successfully; otherwise it stays zero for that call.
        /// </summary>
        private Vector2 relativeVelocity;
        private readonly List<(Collider2D first, Collider2D second)> ignoredCollisionPairs
            = new List<(Collider2D, Collider2D)>();

        public TORLERIA_SpiderGAttachment2D(Rigidbody2D controlledBody, Collider2D[] avatarColliders)
        {
            this.controlledBody = controlledBody;
            this.avatarColliders = avatarColliders ?? Array.Empty<Collider2D>();
        }

        public TORLERIA_SpiderGSurface2D Surface => surface;
        public bool IsAttached => surface != null && surface.IsConfigured;

        public Vector2 GetSurfaceNormal()
        {
            // Unlike the 3D attachment, this requires a configured surface, so an unconfigured
            // surface yields zero.
            return TryGetWorldPose(out _, out Vector2 normal)
                ? normal
                : Vector2.zero;
        }

        public bool TryAttachAtContact(
            TORLERIA_SpiderGSurface2D targetSurface,
            Vector2 contactPoint,
            Vector2 contactNormal)
        {
            // Fails without changing the current attachment when the surface is unconfigured, or
            // the normal is near zero or not allowed.
            if (targetSurface == null
                || !targetSurface.IsConfigured
                || contactNormal.sqrMagnitude < 0.0001f
                || !targetSurface.IsNormalAllowed(contactNormal)) return false;

            RestoreCollisions();
            surface = targetSurface;
            relativeVelocity = Vector2.zero;
            SetLocalPose(contactPoint, contactNormal.normalized);
            IgnoreSupportCollisions();
            return true;
        }

        public bool TryGetTargetPose(
            Vector2 movementInput,
            float speed,
            float surfaceOffset,
            float probeDistance,
            bool detachAtEdge,
            float deltaTime,
            out Vector2 targetPosition,
            out float targetAngle)
        {
            targetPosition = controlledBody != null ? controlledBody.position : Vector2.zero;
            targetAngle = controlledBody != null ? controlledBody.rotation : 0f;

            if (!TryGetWorldPose(out Vector2 point, out Vector2 normal))
                return false;

            // The tangent is the normal rotated 90 degrees counterclockwise. Example: normal (0,1)
            // gives tangent (-1,0), so input (1,0) yields tangentInput -1. The step direction is
            // then (1,0), with the absolute distance passed in.
            Vector2 tangent = new Vector2(-normal.y, normal.x).normalized;
            float tangentInput = Mathf.Clamp(Vector2.Dot(movementInput, tangent), -1f, 1f);
            relativeVelocity = Vector2.zero;

            if (Mathf.Abs(tangentInput) > 0.0001f && deltaTime > 0f)
            {
                Vector2 previousPoint = point;
                float distance = Mathf.Max(0f, speed) * deltaTime * tangentInput;
                if (TryFindConnectedPoint(
                        point,
                        normal,
                        tangent * Mathf.Sign(tangentInput),
                        Mathf.Abs(distance),
                        probeDistance,
                        out Vector2 nextPoint,
                        out Vector2 nextNormal))
                {
                    point = nextPoint;
                    normal = nextNormal;
                    relativeVelocity = (point - previousPoint) / deltaTime;
                    // The stored pose changes only on a successful step. On failure with
                    // detachAtEdge off, the call still returns true with the old point and zero
                    // velocity.
                    SetLocalPose(point, normal);
                }
                else if (detachAtEdge)
                {
                    // A false return leaves the targets at the body's current pose, which is the
                    // signal to let go at an edge.
                    return false;
                }
            }

            targetPosition = point + normal * Mathf.Max(0f, surfaceOffset);
            Vector2 intoSurface = -normal;
            // The angle points into the surface. Example: normal (0,1) gives intoSurface (0,-1),
            // which is -90 degrees.
            targetAngle = Mathf.Atan2(intoSurface.y, intoSurface.x) * Mathf.Rad2Deg;
            return true;
        }

        public Vector2 Detach(bool preserveVelocity)
        {
            Vector2 velocity = Vector2.zero;
            // Velocity is returned only while the surface is still configured. It is the sliding
            // velocity plus the surface body's velocity at the contact point.
            if (preserveVelocity && TryGetWorldPose(out Vector2 point, out _))
            {
                velocity = relativeVelocity;
                if (surface != null && surface.AttachedBody != null)
                    velocity += surface.AttachedBody.GetPointVelocity(point);
            }

            surface = null;
            relativeVelocity = Vector2.zero;
            RestoreCollisions();
            return velocity;
        }

        private bool TryFindConnectedPoint(
            Vector2 point,
            Vector2 normal,
            Vector2 direction,
            float distance,
            float probeDistance,
            out Vector2 nextPoint,
            out Vector2 nextNormal)
        {
            nextPoint = point;
            nextNormal = normal;

            Collider2D expected = surface != null ? surface.SurfaceCollider : null;
            if (expected == null || direction.sqrMagnitude < 0.0001f)
                return false;

            // The probe has a floor of 0.01. Example: probeDistance 0.2 probes 0.2 above the
            // target and accepts closest points up to 0.5 from it.
            float probe = Mathf.Max(0.01f, probeDistance);
            Vector2 target = point + direction.normalized * distance;
            Vector2 probeOrigin = target + normal * probe;
            Vector2 closest = expected.ClosestPoint(probeOrigin);
            Vector2 connectedNormal = probeOrigin - closest;
            // A near-zero gap means the probe origin sits on its own closest point, for example
            // inside the collider, so the origin is lifted by another probe length and tried
            // again.
            if (connectedNormal.sqrMagnitude < 0.0001f)
            {
                probeOrigin += normal * probe;
                closest = expected.ClosestPoint(probeOrigin);
                connectedNormal = probeOrigin - closest;
            }

            // A closest point far from the target means the query landed on some other part of the
            // collider, not a continuation of the surface.
            if (connectedNormal.sqrMagnitude < 0.0001f
                || Vector2.Distance(closest, target) > probe * 2.5f)
                return false;

            // The normal is taken from the surface toward the probe origin, so it points outward
            // from the collider.
            connectedNormal.Normalize();
            if (!surface.IsNormalAllowed(connectedNormal))
                return false;

            nextPoint = closest;
            nextNormal = connectedNormal;
            return true;
        }

        private void SetLocalPose(Vector2 point, Vector2 normal)
        {
            Transform reference = surface != null ? surface.ReferenceTransform : null;
            if (reference == null)
                return;
            localPoint = reference.InverseTransformPoint(point);
            localNormal = reference.InverseTransformDirection(normal).normalized;
        }

        private bool TryGetWorldPose(out Vector2 point, out Vector2 normal)
        {
            Transform reference = surface != null && surface.IsConfigured
                ? surface.ReferenceTransform
                : null;
            if (reference == null)
            {
                point = normal = Vector2.zero;
                return false;
            }

            point = reference.TransformPoint(localPoint);
            normal = reference.TransformDirection(localNormal).normalized;
            return normal.sqrMagnitude > 0.0001f;
        }

        private void IgnoreSupportCollisions()
        {
            if (surface == null)
                return;

            Collider2D[] supports = surface.GetSupportColliders();
            for (int avatarIndex = 0; avatarIndex < avatarColliders.Length; avatarIndex++)
            {
                Collider2D avatar = avatarColliders[avatarIndex];
                if (avatar == null)
                    continue;

                for (int supportIndex = 0; supportIndex < supports.Length; supportIndex++)
                {
                    Collider2D support = supports[supportIndex];
                    if (support == null || support == avatar
                        || Physics2D.GetIgnoreCollision(avatar, support))
                        continue;

                    Physics2D.IgnoreCollision(avatar, support, true);
                    ignoredCollisionPairs.Add((avatar, support));
                }
            }
        }

        private void RestoreCollisions()
        {
            for (int i = 0; i < ignoredCollisionPairs.Count; i++)
            {
                (Collider2D first, Collider2D second) = ignoredCollisionPairs[i];
                if (first != null && second != null)
                    Physics2D.IgnoreCollision(first, second, false);
            }

            ignoredCollisionPairs.Clear();
            // Applies pending transform changes to the 2D physics scene once the pairs have been
            // re-enabled.
            Physics2D.SyncTransforms();
        }
    }
}
