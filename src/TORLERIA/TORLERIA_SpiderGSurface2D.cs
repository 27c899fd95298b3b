/*
 * Marks a 2D collider as a surface that the locally controlled avatar's 2D Spider-G controller can
 * attach to. Collision enter and stay events find the avatar and its controller. Each contact
 * normal is flipped toward the controller and filtered by the face rule in IsNormalAllowed. Every
 * allowed contact is offered as a candidate, and AuContact also attempts entry. ReferenceTransform
 * and GetSupportColliders expose what the controller should follow, and OnValidate keeps the
 * allowed direction at unit length, clamps the tolerance and fills missing references.
 */
using UnityEngine;

namespace TORLERIA
{
    // =========================================================
    // TORLERIA_SpiderGSurface2D — sembox-owned attachable plane (2D)
    // ---------------------------------------------------------
    // 2D counterpart of TORLERIA_SpiderGSurface: the collider must not
    // be a trigger for the surface to count as configured.
    // Integrated by the 2D Spider-G controllers.
    // =========================================================

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class TORLERIA_SpiderGSurface2D : MonoBehaviour
    {
        /// <summary>
        /// Only AuContact attempts a direct entry; with any other profile, contacts are registered
        /// as candidates only.
        /// </summary>
        [SerializeField]
        private TORLERIA_SpiderGEntryProfile entryProfile = TORLERIA_SpiderGEntryProfile.AuContact;

        [SerializeField]
        private TORLERIA_SpiderGTraversalMode traversalMode = TORLERIA_SpiderGTraversalMode.SurfaceEntiere;

        /// <summary>
        /// Local 2D direction, right by default, turned by this transform's rotation when compared;
        /// OnValidate replaces a near-zero value with right.
        /// </summary>
        [SerializeField]
        private Vector2 allowedLocalNormal = Vector2.right;

        /// <summary>
        /// Largest accepted angle in degrees between a contact normal and the world allowed
        /// direction, compared inclusively.
        /// </summary>
        [SerializeField]
        [Range(0f, 89f)]
        private float normalTolerance = 10f;

        [SerializeField]
        private Collider2D surfaceCollider;

        /// <summary>
        /// May live on a parent, since Reset and OnValidate search with GetComponentInParent.
        /// </summary>
        [SerializeField]
        private Rigidbody2D attachedBody;

        public TORLERIA_SpiderGEntryProfile EntryProfile => entryProfile;
        public TORLERIA_SpiderGTraversalMode TraversalMode => traversalMode;
        public Collider2D SurfaceCollider => surfaceCollider;
        public Rigidbody2D AttachedBody => attachedBody;

        /// <summary>
        /// Priority is body, then collider, then this component's own transform.
        /// </summary>
        public Transform ReferenceTransform
        {
            get
            {
                if (attachedBody != null) return attachedBody.transform;
                return surfaceCollider != null ? surfaceCollider.transform : transform;
            }
        }

        public bool IsConfigured
        {
            get
            {
                return isActiveAndEnabled
                    && surfaceCollider != null
                    && surfaceCollider.enabled
                    && !surfaceCollider.isTrigger
                    && surfaceCollider.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Editor callback that overwrites both references, whereas OnValidate only fills ones that
        /// are null.
        /// </summary>
        private void Reset()
        {
            surfaceCollider = GetComponent<Collider2D>();
            attachedBody = GetComponentInParent<Rigidbody2D>();
        }

        private void OnValidate()
        {
            // A squared length under 0.0001, that is a length under 0.01, counts as unset.
            allowedLocalNormal = allowedLocalNormal.sqrMagnitude < 0.0001f ? Vector2.right : allowedLocalNormal.normalized;
            normalTolerance = Mathf.Clamp(normalTolerance, 0f, 89f);

            if (surfaceCollider == null) surfaceCollider = GetComponent<Collider2D>();
            if (attachedBody == null) attachedBody = GetComponentInParent<Rigidbody2D>();
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            TryAttachAvatarFromCollision(collision);
        }

        /// <summary>
        /// Repeats the attempt on every physics step while contact lasts, so a contact refused on
        /// entry can still succeed later.
        /// </summary>
        private void OnCollisionStay2D(Collision2D collision)
        {
            TryAttachAvatarFromCollision(collision);
        }

        /// <summary>
        /// Uses the same gates as the 3D surface: contacts present, gameplay active, a locally
        /// controlled avatar and a 2D Spider-G controller on it.
        /// </summary>
        private void TryAttachAvatarFromCollision(Collision2D collision)
        {
            if (collision == null || collision.contactCount == 0) return;
            if (!TORLERIA_GameManager.IsGameplayActiveInScene()) return;

            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(collision.transform);
            if (avatar == null || !avatar.IsLocallyControlled) return;

            IVE3_SpiderG2DController spiderG = TORLERIA_SpiderG2DControllerUtility.FindIn(avatar.gameObject);
            if (spiderG == null) return;
            IVE3_SpiderG2DContactCandidateReceiver candidateReceiver = spiderG as IVE3_SpiderG2DContactCandidateReceiver;

            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint2D contact = collision.GetContact(i);
                Vector2 contactNormal = contact.normal.normalized;
                // The cast to Vector2 drops the controller's z. Example: contact at (0,0),
                // controller at (2,0) and normal (-1,0) give a dot of -2, so the normal becomes
                // (1,0), facing the controller.
                Vector2 contactToController = (Vector2)spiderG.SpiderGControllerTransform.position - contact.point;
                if (Vector2.Dot(contactNormal, contactToController) < 0f)
                    contactNormal = -contactNormal;
                if (!IsNormalAllowed(contactNormal))
                    continue;

                // Unlike the 3D surface, every allowed contact is registered as a candidate
                // whatever the profile, and AuContact additionally tries to enter.
                candidateReceiver?.RegisterSpiderGContactCandidate(this, contact.point, contactNormal);
                // Entry is attempted without checking whether the controller already holds a
                // surface; the first accepted contact ends the loop.
                if (entryProfile == TORLERIA_SpiderGEntryProfile.AuContact &&
                    spiderG.TryEnterSpiderGFromContact(this, contact.point, contactNormal))
                    return;
            }
        }

        /// <summary>
        /// SurfaceEntiere accepts everything, and a near-zero normal is rejected otherwise. The
        /// allowed direction is turned as (x, y, 0) by this transform and any z is dropped in the
        /// cast before the angle is taken. Example: right rotated 90° about Z becomes (0,1), so a
        /// normal of (0,1) passes and (1,0) fails.
        /// </summary>
        public bool IsNormalAllowed(Vector2 worldNormal)
        {
            if (traversalMode == TORLERIA_SpiderGTraversalMode.SurfaceEntiere) return true;
            if (worldNormal.sqrMagnitude < 1e-4f) return false;

            Vector2 localAllowed = allowedLocalNormal.sqrMagnitude < 1e-4f ? Vector2.right : allowedLocalNormal.normalized;
            Vector2 worldAllowed = transform.TransformDirection((Vector3)localAllowed);

            return Vector2.Angle(worldNormal.normalized, worldAllowed.normalized) <= normalTolerance;
        }

        /// <summary>
        /// With a body, returns all Collider2D components under it, including inactive ones;
        /// otherwise the surface collider alone, or an empty array rather than null.
        /// </summary>
        internal Collider2D[] GetSupportColliders()
        {
            if (attachedBody != null) return attachedBody.GetComponentsInChildren<Collider2D>(true);
            return surfaceCollider != null ? new[] { surfaceCollider } : System.Array.Empty<Collider2D>();
        }

        private void OnDrawGizmosSelected()
        {
            if (traversalMode != TORLERIA_SpiderGTraversalMode.FaceConfiguree) return;

            Vector2 localAllowed = allowedLocalNormal.sqrMagnitude < 1e-4f ? Vector2.right : allowedLocalNormal.normalized;
            Vector2 worldAllowed = (Vector2)transform.TransformDirection((Vector3)localAllowed).normalized;
            Vector2 center = surfaceCollider != null ? (Vector2)surfaceCollider.bounds.center : (Vector2)transform.position;
            // The minimum arrow length is 0.5, versus 0.75 on the 3D surface; otherwise it is 60%
            // of the bounds half-diagonal.
            float length = surfaceCollider != null ? Mathf.Max(0.5f, surfaceCollider.bounds.extents.magnitude * 0.6f) : 1f;
            Vector2 end = center + worldAllowed * length;
            // The 90° counter-clockwise perpendicular of a unit 2D vector is never zero, so no
            // fallback is needed here.
            Vector2 side = new Vector2(-worldAllowed.y, worldAllowed.x);
            Gizmos.color = new Color(0.1f, 0.85f, 0.75f, 1f);
            Gizmos.DrawLine(center, end);
            Gizmos.DrawLine(end, end + (-worldAllowed + side * 0.45f).normalized * length * 0.25f);
            Gizmos.DrawLine(end, end + (-worldAllowed - side * 0.45f).normalized * length * 0.25f);
            Gizmos.DrawSphere(end, Mathf.Max(0.02f, length * 0.04f));
        }
    }
}
