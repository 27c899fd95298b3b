/*
 * Keeps a rigidbody stuck to a chosen surface by storing its contact point, normal and heading in
 * the space of the surface's reference transform, so the pose follows that transform as it moves.
 * A caller first attaches, either by raycasting the surface or from a known contact. After that,
 * each step calls one of the target-pose methods: movement is projected onto the tangent plane,
 * the same collider is found again by a chain of probes, and the stored local pose is rewritten.
 * While attached, collisions between the avatar colliders and the surface's support colliders are
 * turned off and recorded. Reattaching or calling Detach turns them back on, and Detach can return
 * a world velocity for the body to carry away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    public sealed class TORLERIA_SpiderGAttachment
    {
        /// <summary>
        /// May be null; the fallbacks then skip its transform, and the default target becomes the
        /// origin with identity rotation.
        /// </summary>
        private readonly Rigidbody controlledBody;
        /// <summary>
        /// A null array becomes empty, so IgnoreSupportCollisions can loop over it without a null
        /// check.
        /// </summary>
        private readonly Collider[] avatarColliders;

        private TORLERIA_SpiderGSurface surface;
        /// <summary>
        /// The point, normal and heading are stored relative to surface.ReferenceTransform and mean
        /// nothing once surface is null. Only SetLocalPose writes them.
        /// </summary>
        private Vector3 localPoint;
        private Vector3 localNormal;
        private Vector3 localHeading;
        /// <summary>
        /// World-space sliding velocity from the last target-pose call. It is zeroed on attach, on
        /// detach and at the start of each pose call's movement step.
        /// </summary>
        private Vector3 relativeVelocity;
        /// <summary>
        /// Holds only the pairs this instance itself turned off, so RestoreCollisions never
        /// re-enables a pair that was already ignored for some other reason.
        /// </summary>
        private readonly List<(Collider first, Collider second)> ignoredCollisionPairs
            = new List<(Collider, Collider)>();

        public TORLERIA_SpiderGAttachment(Rigidbody controlledBody, Collider[] avatarColliders)
        {
            this.controlledBody = controlledBody;
            this.avatarColliders = avatarColliders ?? Array.Empty<Collider>();
        }

        public TORLERIA_SpiderGSurface Surface => surface;
        /// <summary>
        /// Surface can be non-null while this is false, if the surface stops reporting
        /// IsConfigured.
        /// </summary>
        public bool IsAttached => surface != null && surface.IsConfigured;
        public Vector3 RelativeVelocity => relativeVelocity;
        /// <summary>
        /// Both flags are cleared at the start of each target-pose call and by Detach, so they
        /// describe only the most recent step.
        /// </summary>
        public bool RequestedEdgeDetach { get; private set; }
        public bool RequestedSurfaceExit { get; private set; }

        public Vector3 GetSurfaceNormal()
        {
            // Passing false lets this return a normal even for an unconfigured surface. It returns
            // zero when there is no surface, no reference transform, or a degenerate stored pose.
            return TryGetWorldPose(false, out _, out Vector3 normal, out _)
                ? normal
                : Vector3.zero;
        }

        /// <summary>
        /// Attaches at the point where the ray hits targetSurface, with the heading projected flat
        /// onto the hit plane. For example, a heading of world up on a floor whose normal is up
        /// projects to zero, so the body's forward is used instead. If that is also parallel to the
        /// normal, the call fails without touching the current attachment.
        /// </summary>
        public bool TryAttach(
            TORLERIA_SpiderGSurface targetSurface,
            Ray ray,
            float maxDistance,
            Vector3 preferredHeading)
        {
            if (targetSurface == null || !targetSurface.Raycast(ray, maxDistance, out RaycastHit hit))
                return false;

            Vector3 forward = Vector3.ProjectOnPlane(preferredHeading, hit.normal).normalized;
            if (forward.sqrMagnitude < 0.0001f && controlledBody != null)
                forward = Vector3.ProjectOnPlane(controlledBody.transform.forward, hit.normal).normalized;
            if (forward.sqrMagnitude < 0.0001f)
                return false;

            // Collisions from the previous surface are restored before the surface is replaced;
            // otherwise those pairs would stay ignored with no record left to undo them.
            RestoreCollisions();
            surface = targetSurface;
            relativeVelocity = Vector3.zero;
            // This must come after surface is assigned, because SetLocalPose reads the new
            // surface's reference transform.
            SetLocalPose(hit.point, hit.normal.normalized, forward);
            IgnoreSupportCollisions();
            return true;
        }

        /// <summary>
        /// Attaches without a raycast, using a contact the caller already has. It requires a
        /// configured surface and an allowed normal. The last two fallbacks cross the normal with
        /// world right and then world forward. A unit normal cannot be parallel to both axes, so
        /// one of those crosses is always nonzero.
        /// </summary>
        public bool TryAttachAtContact(
            TORLERIA_SpiderGSurface targetSurface,
            Vector3 contactPoint,
            Vector3 contactNormal,
            Vector3 preferredHeading)
        {
            if (targetSurface == null
                || !targetSurface.IsConfigured
                || contactNormal.sqrMagnitude < 0.0001f
                || !targetSurface.IsNormalAllowed(contactNormal)) return false;

            Vector3 normal = contactNormal.normalized;
            Vector3 forward = Vector3.ProjectOnPlane(preferredHeading, normal).normalized;
            if (forward.sqrMagnitude < 0.0001f && controlledBody != null)
                forward = Vector3.ProjectOnPlane(controlledBody.transform.forward, normal).normalized;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.Cross(normal, Vector3.right).normalized;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.Cross(normal, Vector3.forward).normalized;
            if (forward.sqrMagnitude < 0.0001f)
                return false;

            RestoreCollisions();
            surface = targetSurface;
            relativeVelocity = Vector3.zero;
            SetLocalPose(contactPoint, normal, forward);
            IgnoreSupportCollisions();
            return true;
        }

        public bool TryGetTargetPose(
            Vector2 movement,
            float speed,
            float rolling,
            float rollingSpeed,
            float surfaceOffset,
            float probeDistance,
            float probeRadius,
            float deltaTime,
            out Vector3 targetPosition,
            out Quaternion targetRotation)
        {
            // These defaults mean that a false return hands the caller the body's current pose.
            targetPosition = controlledBody != null ? controlledBody.position : Vector3.zero;
            targetRotation = controlledBody != null ? controlledBody.rotation : Quaternion.identity;
            RequestedEdgeDetach = false;
            RequestedSurfaceExit = false;

            if (!TryGetWorldPose(true, out Vector3 point, out Vector3 normal, out Vector3 heading))
                return false;

            Vector3 right = Vector3.ProjectOnPlane(heading, normal);
            Vector3 forward = right.normalized;
            if (forward.sqrMagnitude < 0.0001f && controlledBody != null)
            {
                // If the stored heading has collapsed onto the normal, the body's up axis,
                // flattened onto the plane, becomes the forward.
                right = Vector3.ProjectOnPlane(controlledBody.transform.up, normal);
                forward = right.normalized;
            }
            if (forward.sqrMagnitude < 0.0001f)
                return false;

            // Right is rebuilt perpendicular to both the normal and forward, so the input axes
            // stay orthogonal on the plane.
            right = Vector3.Cross(normal, forward);

            Vector3 movementDirection = right.normalized * movement.x + forward * movement.y;
            // Diagonal input (1,1) has length 1.414 and is clamped to 1, while (0.5,0) stays 0.5.
            // Partial stick input therefore gives a shorter step.
            movementDirection = Vector3.ClampMagnitude(movementDirection, 1f);

            relativeVelocity = Vector3.zero;

            if (movementDirection.sqrMagnitude > 0.0001f && deltaTime > 0f)
            {
                // Example: speed 4, deltaTime 0.02 and input magnitude 0.5 give a step of 0.04
                // along the plane.
                float distance = Mathf.Max(0f, speed)
                                 * deltaTime
                                 * movementDirection.magnitude;

                if (TryFindConnectedPoint(
                        point,
                        normal,
                        movementDirection.normalized,
                        distance,
                        surfaceOffset,
                        probeDistance,
                        probeRadius,
                        out Vector3 nextPoint,
                        out Vector3 nextNormal))
                {
                    // The velocity comes from the real displacement, so it follows the step around
                    // an edge rather than the straight input direction.
                    relativeVelocity = (nextPoint - point) / deltaTime;
                    point = nextPoint;
                    normal = nextNormal;
                    // The old forward is re-projected onto the new normal, so the heading carries
                    // over an edge onto the next face.
                    right = Vector3.ProjectOnPlane(forward, normal);
                    heading = right.normalized;
                }
                else if (surface.TraversalMode == TORLERIA_SpiderGTraversalMode.FaceConfiguree)
                {
                    // With no connected point the position stays where it was. The intended
                    // velocity is still reported and an exit is requested, leaving the caller to
                    // decide whether to detach.
                    relativeVelocity = movementDirection.normalized
                                       * Mathf.Max(0f, speed)
                                       * movementDirection.magnitude;
                    RequestedEdgeDetach = true;
                    RequestedSurfaceExit = true;
                }
                else
                {
                    relativeVelocity = movementDirection.normalized
                                       * Mathf.Max(0f, speed)
                                       * movementDirection.magnitude;
                    RequestedSurfaceExit = true;
                }
            }

            if (Mathf.Abs(rolling) > 0.001f)
            {
                // The heading spins about the inward normal. Example: rolling 1, rollingSpeed 90
                // and deltaTime 0.02 give a turn of 1.8 degrees this step.
                heading = Quaternion.AngleAxis(
                    rolling * Mathf.Max(0f, rollingSpeed) * deltaTime,
                    -normal) * heading;
                right = Vector3.ProjectOnPlane(heading, normal);
                heading = right.normalized;
            }

            if (heading.sqrMagnitude < 0.0001f)
                return false;

            // The local pose is saved even when movement failed, so a roll still sticks while the
            // point stays put.
            SetLocalPose(point, normal, heading);
            targetPosition = point + normal * Mathf.Max(0f, surfaceOffset);
            // The body's forward faces into the surface, with its up along the heading.
            targetRotation = Quaternion.LookRotation(-normal, heading);
            return true;
        }

        /// <summary>
        /// Unlike TryGetTargetPose, this takes a world movement direction and turns the heading
        /// toward it at a limited rate. The body's up axis follows the surface normal. Rolling
        /// applies only when there is no movement.
        /// </summary>
        public bool TryGetThirdPersonTargetPose(
            Vector3 movementDirection,
            float movementAmount,
            float speed,
            float turnSpeed,
            float rolling,
            float rollingSpeed,
            float surfaceOffset,
            float probeDistance,
            float probeRadius,
            float deltaTime,
            out Vector3 targetPosition,
            out Quaternion targetRotation)
        {
            targetPosition = controlledBody != null ? controlledBody.position : Vector3.zero;
            targetRotation = controlledBody != null ? controlledBody.rotation : Quaternion.identity;
            RequestedEdgeDetach = false;
            RequestedSurfaceExit = false;

            if (!TryGetWorldPose(true, out Vector3 point, out Vector3 normal, out Vector3 heading))
                return false;

            heading = Vector3.ProjectOnPlane(heading, normal).normalized;
            Vector3 direction = Vector3.ProjectOnPlane(movementDirection, normal).normalized;
            // Values above 1 are clamped to 1, so the step can never be longer than speed ×
            // deltaTime.
            float amount = Mathf.Clamp01(movementAmount);
            relativeVelocity = Vector3.zero;

            if (direction.sqrMagnitude > 0.0001f && amount > 0f && deltaTime > 0f)
            {
                float distance = Mathf.Max(0f, speed) * deltaTime * amount;
                if (TryFindConnectedPoint(
                        point,
                        normal,
                        direction,
                        distance,
                        surfaceOffset,
                        probeDistance,
                        probeRadius,
                        out Vector3 nextPoint,
                        out Vector3 nextNormal))
                {
                    relativeVelocity = (nextPoint - point) / deltaTime;
                    point = nextPoint;
                    normal = nextNormal;
                    // After stepping onto a new face, the direction is re-flattened onto that face
                    // so the heading turns toward a valid tangent.
                    direction = Vector3.ProjectOnPlane(direction, normal).normalized;
                }
                else if (surface.TraversalMode == TORLERIA_SpiderGTraversalMode.FaceConfiguree)
                {
                    relativeVelocity = direction * Mathf.Max(0f, speed) * amount;
                    RequestedEdgeDetach = true;
                    RequestedSurfaceExit = true;
                }
                else
                {
                    relativeVelocity = direction * Mathf.Max(0f, speed) * amount;
                    RequestedSurfaceExit = true;
                }
                if (direction.sqrMagnitude > 0.0001f)
                {
                    // turnSpeed is in degrees per second. Example: 180 °/s at deltaTime 0.02
                    // allows 3.6 degrees, about 0.063 rad, this step. A turnSpeed of 0 or less
                    // snaps straight to the direction.
                    float maximumTurn = Mathf.Max(0f, turnSpeed) * Mathf.Deg2Rad * deltaTime;
                    heading = maximumTurn <= 0f
                        ? direction
                        : Vector3.RotateTowards(heading, direction, maximumTurn, 0f).normalized;
                }
            }
            else if (Mathf.Abs(rolling) > 0.001f)
            {
                // Here the rotation is about +normal, the opposite sense from the -normal axis in
                // TryGetTargetPose.
                heading = Quaternion.AngleAxis(
                    rolling * Mathf.Max(0f, rollingSpeed) * deltaTime,
                    normal) * heading;
                heading = Vector3.ProjectOnPlane(heading, normal).normalized;
            }

            if (heading.sqrMagnitude < 0.0001f) return false;

            SetLocalPose(point, normal, heading);
            targetPosition = point + normal * Mathf.Max(0f, surfaceOffset);
            targetRotation = Quaternion.LookRotation(heading, normal);
            return true;
        }

        /// <summary>
        /// The returned velocity is nonzero only when preserveVelocity is set and a reference
        /// transform still exists. It adds the surface body's velocity at the contact point, not at
        /// the offset body position. All state is cleared either way.
        /// </summary>
        public Vector3 Detach(bool preserveVelocity)
        {
            Vector3 velocity = Vector3.zero;
            if (preserveVelocity
                && TryGetWorldPose(false, out Vector3 point, out _, out _))
            {
                velocity = relativeVelocity;
                if (surface != null && surface.AttachedBody != null)
                    velocity += surface.AttachedBody.GetPointVelocity(point);
            }

            surface = null;
            relativeVelocity = Vector3.zero;
            RequestedEdgeDetach = false;
            RequestedSurfaceExit = false;
            RestoreCollisions();
            return velocity;
        }

        /// <summary>
        /// Runs four probes against the surface collider, and the first one that hits it wins.
        /// First comes a ray down from probeDistance above the stepped point, then a spherecast
        /// along the same path. Next is a ray forward from just above the current point, which
        /// catches a wall ahead. Last is a diagonal ray from outward-and-ahead back under, which
        /// wraps around an outer edge. Only the winning hit's normal is checked; if that normal is
        /// disallowed, no further probe is tried. Example: with probeDistance 0.5, the first ray
        /// starts 0.5 above the stepped point and reaches 0.5 below it.
        /// </summary>
        private bool TryFindConnectedPoint(
            Vector3 point,
            Vector3 normal,
            Vector3 direction,
            float distance,
            float surfaceOffset,
            float probeDistance,
            float probeRadius,
            out Vector3 nextPoint,
            out Vector3 nextNormal)
        {
            // Without a surface collider, none of the probes can match, so the point stays put.
            Collider expected = surface != null ? surface.SurfaceCollider : null;
            if (expected == null)
            {
                nextPoint = point;
                nextNormal = normal;
                return false;
            }

            Vector3 probeOrigin = point + direction * distance;
            Vector3 aboveOrigin = probeOrigin + normal * probeDistance;
            if (RaycastSameCollider(
                    aboveOrigin,
                    -normal,
                    probeDistance * 2f,
                    expected,
                    out RaycastHit hit)
                || SpherecastSameCollider(
                    aboveOrigin,
                    -normal,
                    probeRadius,
                    probeDistance * 2f,
                    expected,
                    out hit)
                || RaycastSameCollider(
                    point + normal * (surfaceOffset + 0.05f),
                    direction,
                    distance + probeDistance,
                    expected,
                    out hit)
                || RaycastSameCollider(
                    probeOrigin + (normal + direction).normalized * probeDistance,
                    -(normal + direction).normalized,
                    probeDistance * 2.5f,
                    expected,
                    out hit))
            {
                if (surface.IsNormalAllowed(hit.normal))
                {
                    nextPoint = hit.point;
                    nextNormal = hit.normal.normalized;
                    return true;
                }
            }

            nextPoint = point;
            nextNormal = normal;
            return false;
        }

        private void SetLocalPose(Vector3 point, Vector3 normal, Vector3 heading)
        {
            // With no reference transform, the old local pose is kept unchanged.
            Transform reference = surface != null ? surface.ReferenceTransform : null;
            if (reference == null)
                return;
            localPoint = reference.InverseTransformPoint(point);
            localNormal = reference.InverseTransformDirection(normal).normalized;
            localHeading = reference.InverseTransformDirection(heading).normalized;
        }

        /// <summary>
        /// Rebuilds the world pose from the stored local values. Passing true also requires the
        /// surface to be configured. The heading is re-projected so it stays perpendicular to the
        /// rebuilt normal. The method returns false when either vector ends up near zero.
        /// </summary>
        private bool TryGetWorldPose(
            bool requireConfiguredSurface,
            out Vector3 point,
            out Vector3 normal,
            out Vector3 heading)
        {
            Transform reference = surface != null
                                  && (!requireConfiguredSurface || surface.IsConfigured)
                ? surface.ReferenceTransform
                : null;
            if (reference == null)
            {
                point = normal = heading = Vector3.zero;
                return false;
            }

            point = reference.TransformPoint(localPoint);
            normal = reference.TransformDirection(localNormal).normalized;
            heading = Vector3.ProjectOnPlane(
                reference.TransformDirection(localHeading),
                normal).normalized;
            return normal.sqrMagnitude > 0.0001f
                   && heading.sqrMagnitude > 0.0001f;
        }

        private void IgnoreSupportCollisions()
        {
            if (surface == null)
                return;

            Collider[] supports = surface.GetSupportColliders();
            for (int avatarIndex = 0; avatarIndex < avatarColliders.Length; avatarIndex++)
            {
                Collider avatar = avatarColliders[avatarIndex];
                if (avatar == null)
                    continue;

                for (int supportIndex = 0; supportIndex < supports.Length; supportIndex++)
                {
                    Collider support = supports[supportIndex];
                    // Pairs that are already ignored are skipped and left unrecorded, so a later
                    // restore leaves them ignored. A collider that is both avatar and support is
                    // skipped too.
                    if (support == null || support == avatar
                        || Physics.GetIgnoreCollision(avatar, support))
                        continue;

                    Physics.IgnoreCollision(avatar, support, true);
                    ignoredCollisionPairs.Add((avatar, support));
                }
            }
        }

        private void RestoreCollisions()
        {
            for (int i = 0; i < ignoredCollisionPairs.Count; i++)
            {
                (Collider first, Collider second) = ignoredCollisionPairs[i];
                // Entries whose colliders have been destroyed compare equal to null and are
                // dropped without a call.
                if (first != null && second != null)
                    Physics.IgnoreCollision(first, second, false);
            }

            ignoredCollisionPairs.Clear();
        }

        /// <summary>
        /// Returns the nearest hit on the expected collider among all hits along the ray. Other
        /// colliders in front therefore do not block it. Every layer is tested and triggers are
        /// ignored.
        /// </summary>
        private static bool RaycastSameCollider(
            Vector3 origin,
            Vector3 direction,
            float distance,
            Collider expected,
            out RaycastHit hit)
        {
            if (expected == null || direction.sqrMagnitude < 0.0001f)
            {
                hit = default;
                return false;
            }

            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                direction.normalized,
                Mathf.Max(0f, distance),
                ~0,
                QueryTriggerInteraction.Ignore);
            // RaycastAll does not return hits in distance order, so they are sorted to make the
            // first match the nearest one.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider == expected)
                {
                    hit = hits[i];
                    return true;
                }
            }

            hit = default;
            return false;
        }

        private static bool SpherecastSameCollider(
            Vector3 origin,
            Vector3 direction,
            float radius,
            float distance,
            Collider expected,
            out RaycastHit hit)
        {
            // A non-positive radius is treated as a miss rather than passed to the sphere cast.
            if (expected == null || direction.sqrMagnitude < 0.0001f || radius <= 0f)
            {
                hit = default;
                return false;
            }

            RaycastHit[] hits = Physics.SphereCastAll(
                origin,
                radius,
                direction.normalized,
                Mathf.Max(0f, distance),
                ~0,
                QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                // A sphere that starts inside the collider reports distance 0 with no usable point
                // or normal; that counts as a miss.
                if (hits[i].collider == expected && hits[i].distance > 0f)
                {
                    hit = hits[i];
                    return true;
                }
            }

            hit = default;
            return false;
        }
    }
}
