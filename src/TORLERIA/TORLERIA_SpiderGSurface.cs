/*
 * Marks a 3D collider as a surface that the locally controlled avatar's Spider-G controller can
 * attach to. Collision enter and stay events find the avatar that owns the colliding transform and
 * then its controller. Each contact normal is flipped to face that controller and filtered by face
 * orientation. The contact is then registered as a candidate under ParAction, or used for a direct
 * entry attempt otherwise. Raycast and IsNormalAllowed let controllers query the surface without a
 * collision, and ReferenceTransform and GetSupportColliders expose what the controller should
 * follow. OnValidate keeps the allowed normal at unit length, clamps the tolerance and fills
 * missing references.
 */
using System;
using UnityEngine;

namespace TORLERIA
{
    // =========================================================
    // TORLERIA_SpiderGSurface — sembox-owned attachable face (3D)
    // ---------------------------------------------------------
    // - Sits on the sembox GameObject next to its 3D collider.
    // - The reference transform is the attached Rigidbody when
    //   there is one, otherwise the surface collider.
    // - Integrated by the Spider-G controllers.
    // =========================================================

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    public sealed class TORLERIA_SpiderGSurface : MonoBehaviour
    {
        /// <summary>
        /// Only ParAction changes the contact path to candidate registration; any other value,
        /// including the default AuContact, makes contacts try to enter Spider-G directly.
        /// </summary>
        [SerializeField]
        private TORLERIA_SpiderGEntryProfile entryProfile = TORLERIA_SpiderGEntryProfile.AuContact;

        /// <summary>
        /// SurfaceEntiere accepts any contact normal; any other mode compares normals against
        /// allowedLocalNormal within normalTolerance, and the gizmo is drawn only for
        /// FaceConfiguree.
        /// </summary>
        [SerializeField]
        private TORLERIA_SpiderGTraversalMode traversalMode = TORLERIA_SpiderGTraversalMode.SurfaceEntiere;

        /// <summary>
        /// Direction in this GameObject's local space; OnValidate keeps it at unit length and
        /// replaces a near-zero vector with up.
        /// </summary>
        [SerializeField]
        private Vector3 allowedLocalNormal = Vector3.up;

        /// <summary>
        /// Largest accepted angle in degrees between a world normal and the rotated allowed normal,
        /// compared inclusively.
        /// </summary>
        [SerializeField]
        [Range(0f, 89f)]
        private float normalTolerance = 10f;

        /// <summary>
        /// Filled from this GameObject by Reset, and by OnValidate when left empty.
        /// </summary>
        [SerializeField]
        private Collider surfaceCollider;

        /// <summary>
        /// May live on a parent, since Reset and OnValidate search with GetComponentInParent.
        /// </summary>
        [SerializeField]
        private Rigidbody attachedBody;

        public TORLERIA_SpiderGEntryProfile EntryProfile => entryProfile;
        public TORLERIA_SpiderGTraversalMode TraversalMode => traversalMode;
        public Collider SurfaceCollider => surfaceCollider;
        public Rigidbody AttachedBody => attachedBody;

        /// <summary>
        /// Priority is body, then collider, then this component's own transform, so a null result
        /// is never returned.
        /// </summary>
        public Transform ReferenceTransform
        {
            get
            {
                if (attachedBody != null) return attachedBody.transform;
                return surfaceCollider != null ? surfaceCollider.transform : transform;
            }
        }

        /// <summary>
        /// Gates Raycast: the component and the collider must both be enabled, and the collider's
        /// GameObject must be active in the hierarchy.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return isActiveAndEnabled
                    && surfaceCollider != null
                    && surfaceCollider.enabled
                    && surfaceCollider.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Editor callback that overwrites both references, whereas OnValidate only fills ones that
        /// are null.
        /// </summary>
        private void Reset()
        {
            surfaceCollider = GetComponent<Collider>();
            attachedBody = GetComponentInParent<Rigidbody>();
        }

        private void OnValidate()
        {
            // A squared length under 0.0001 means a length under 0.01, treated as unset and
            // replaced by up.
            if (allowedLocalNormal.sqrMagnitude < 0.0001f) allowedLocalNormal = Vector3.up;
            else allowedLocalNormal.Normalize();

            normalTolerance = Mathf.Clamp(normalTolerance, 0f, 89f);

            if (surfaceCollider == null) surfaceCollider = GetComponent<Collider>();
            if (attachedBody == null) attachedBody = GetComponentInParent<Rigidbody>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            TryAttachAvatarFromCollision(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            // Stay (not just Enter) keeps the transition alive while the
            // avatar remains in contact with the authored surface.
            TryAttachAvatarFromCollision(collision);
        }

        /// <summary>
        /// Exits early with no contacts, when gameplay is not active in the scene, when the
        /// colliding transform is not a locally controlled avatar, or when that avatar has no
        /// Spider-G controller. The candidate receiver is an optional second interface on the same
        /// controller; when it is absent, ParAction contacts are dropped.
        /// </summary>
        private void TryAttachAvatarFromCollision(Collision collision)
        {
            if (collision == null || collision.contactCount == 0) return;
            if (!TORLERIA_GameManager.IsGameplayActiveInScene()) return;

            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(collision.transform);
            if (avatar == null || !avatar.IsLocallyControlled) return;

            IVE3_SpiderGController spiderG = TORLERIA_SpiderGControllerUtility.FindIn(avatar.gameObject);
            if (spiderG == null) return;
            IVE3_SpiderGContactCandidateReceiver candidateReceiver = spiderG as IVE3_SpiderGContactCandidateReceiver;

            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                Vector3 contactNormal = contact.normal.normalized;
                // Makes the normal point from the contact toward the controller. Example: contact
                // at (0,0,0), controller at (0,1,0) and normal (0,-1,0) give a dot of -1, so the
                // normal becomes (0,1,0).
                Vector3 contactToController = spiderG.SpiderGControllerTransform.position - contact.point;
                if (Vector3.Dot(contactNormal, contactToController) < 0f)
                    contactNormal = -contactNormal;
                if (!IsNormalAllowed(contactNormal))
                    continue;

                // Under ParAction every allowed contact in this collision is registered and none
                // enters directly.
                if (entryProfile == TORLERIA_SpiderGEntryProfile.ParAction)
                {
                    candidateReceiver?.RegisterSpiderGContactCandidate(this, contact.point, contactNormal);
                    continue;
                }

                // While the controller already holds a surface, no contact in the loop attempts
                // entry.
                if (spiderG.CurrentSpiderGSurface != null) continue;
                // Stops at the first contact the controller accepts; a refused contact lets the
                // next one be tried.
                if (spiderG.TryEnterSpiderGFromContact(this, contact.point, contactNormal))
                    return;
            }
        }

        // Queries the surface collider directly with a ray, without
        // a collision event.
        public bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!IsConfigured) return false;

            // A negative distance is clamped to zero; when the face check then fails, hit still
            // holds the collider's data even though false is returned.
            bool hitSomething = surfaceCollider.Raycast(ray, out hit, Mathf.Max(0f, maxDistance));

            // A hit only counts on a face that matches the declared mode.
            return hitSomething && IsNormalAllowed(hit.normal);
        }

        // A normal is allowed when the mode imposes no orientation, or
        // when it matches the face direction (tolerance from the
        // inspector, expressed in the sembox referential so the face
        // rotates with the sembox).
        public bool IsNormalAllowed(Vector3 worldNormal)
        {
            // With SurfaceEntiere any face counts, including a zero normal.
            if (traversalMode == TORLERIA_SpiderGTraversalMode.SurfaceEntiere) return true;
            // Under an oriented mode a near-zero normal has no direction to compare, so it is
            // rejected.
            if (worldNormal.sqrMagnitude < 1e-4f) return false;

            // The same fallback to up is repeated here so a zero vector never reaches
            // TransformDirection.
            Vector3 localAllowed = allowedLocalNormal.sqrMagnitude < 1e-4f ? Vector3.up : allowedLocalNormal.normalized;
            // Uses this component's transform rather than ReferenceTransform. Example: allowed up
            // with the object rolled 90° about Z gives a world allowed normal of (-1,0,0); a
            // normal of (-1,0,0) is accepted and (0,1,0) is rejected, because 90° exceeds 10°.
            Vector3 worldAllowed = transform.TransformDirection(localAllowed).normalized;

            return Vector3.Angle(worldNormal.normalized, worldAllowed) <= normalTolerance;
        }

        /// <summary>
        /// With a body, returns every collider under the body's GameObject, including inactive
        /// ones; otherwise the single surface collider, or an empty array rather than null.
        /// </summary>
        internal Collider[] GetSupportColliders()
        {
            if (attachedBody != null) return attachedBody.GetComponentsInChildren<Collider>(true);
            return surfaceCollider != null ? new[] { surfaceCollider } : Array.Empty<Collider>();
        }

        private void OnDrawGizmosSelected()
        {
            if (traversalMode != TORLERIA_SpiderGTraversalMode.FaceConfiguree) return;

            Vector3 localAllowed = allowedLocalNormal.sqrMagnitude < 1e-4f ? Vector3.up : allowedLocalNormal.normalized;
            Vector3 worldAllowed = transform.TransformDirection(localAllowed).normalized;
            Vector3 center = surfaceCollider != null ? surfaceCollider.bounds.center : transform.position;
            // Arrow length is at least 0.75, or 60% of the bounds half-diagonal; extents of
            // (1,1,1) give 1.732 × 0.6 ≈ 1.04.
            float length = surfaceCollider != null ? Mathf.Max(0.75f, surfaceCollider.bounds.extents.magnitude * 0.6f) : 1f;
            Vector3 end = center + worldAllowed * length;
            // The perpendicular that splays the arrowhead; when the allowed normal is parallel to
            // up the cross product is zero, so right is used instead.
            Vector3 side = Vector3.Cross(worldAllowed, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.0001f)
                side = Vector3.Cross(worldAllowed, Vector3.right).normalized;
            Gizmos.color = new Color(0.1f, 0.85f, 0.75f, 1f);
            Gizmos.DrawLine(center, end);
            // The arrowhead barbs are a quarter of the shaft length, point back along the normal
            // and are spread by 0.45 of the side vector.
            float arrowSize = length * 0.25f;
            Gizmos.DrawLine(end, end + (-worldAllowed + side * 0.45f).normalized * arrowSize);
            Gizmos.DrawLine(end, end + (-worldAllowed - side * 0.45f).normalized * arrowSize);
            Gizmos.DrawSphere(end, Mathf.Max(0.025f, length * 0.035f));
        }
    }
}
