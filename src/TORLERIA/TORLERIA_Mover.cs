/*
 * Ground sensor and velocity sink of a rigidbody avatar. CheckForGround casts a ray from the
 * collider centre along -up, half the collider height plus the sensor range long (the extended
 * range while the controller stands on ground), skipping triggers and the avatar's own colliders,
 * and keeps the nearest hit. SetVelocity writes the rigidbody's velocity at once; while grounded
 * and not moving upward, it adds the gap between the collider and that hit's plane, closed along
 * the ground normal over one physics step, so the body rests on the ground it found.
 */
using UnityEngine;

namespace TORLERIA
{
	[RequireComponent(typeof(Rigidbody))]
	public class TORLERIA_Mover : MonoBehaviour
	{
		[Header("Ground Sensor")]
		[Tooltip("How far below the collider the ground is still detected.")]
		[SerializeField, Min(0f)] private float sensorRange = 0.1f;
		[Tooltip("Range used while extended, so the avatar keeps the ground over steps and slopes.")]
		[SerializeField, Min(0f)] private float extendedSensorRange = 0.5f;

		private Transform tr;
		private Rigidbody rb;
		private Collider col;

		private bool isGrounded;
		private bool isUsingExtendedSensorRange;
		private Vector3 groundNormal;
		private Vector3 groundPoint;
		private Collider groundCollider;
		private float groundGap;

		private void Awake()
		{
			tr = transform;
			rb = GetComponent<Rigidbody>();
			col = GetComponent<Collider>();
		}

		public void CheckForGround()
		{
			ClearGroundState();

			Vector3 up = tr.up;
			Vector3 origin = col != null ? col.bounds.center : tr.position;
			Vector3 extents = col != null ? col.bounds.extents : Vector3.zero;
			// Half the height of the bounds measured along up, so a tilted body still probes from
			// its centre to just below its base.
			float halfHeight = HalfExtentAlong(extents, up);
			float length = halfHeight + (isUsingExtendedSensorRange ? extendedSensorRange : sensorRange);
			float nearestDistance = float.MaxValue;

			RaycastHit[] hits = Physics.RaycastAll(origin, -up, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < hits.Length; i++)
			{
				// The avatar's own colliders, children included, never count as ground.
				if (hits[i].distance >= nearestDistance || hits[i].collider.transform.IsChildOf(tr))
				{
					continue;
				}

				nearestDistance = hits[i].distance;
				isGrounded = true;
				groundNormal = hits[i].normal;
				groundPoint = hits[i].point;
				groundCollider = hits[i].collider;
			}

			if (isGrounded)
			{
				// How far the collider's lowest point along the ground normal stands off the ground's plane.
				groundGap = Vector3.Dot(origin - groundPoint, groundNormal) - HalfExtentAlong(extents, groundNormal);
			}
		}

		// Half the size of the bounds with these extents, measured along a unit direction.
		private static float HalfExtentAlong(Vector3 extents, Vector3 direction)
		{
			return Mathf.Abs(direction.x) * extents.x + Mathf.Abs(direction.y) * extents.y + Mathf.Abs(direction.z) * extents.z;
		}

		public bool IsGrounded()
		{
			return isGrounded;
		}

		public Vector3 GetGroundNormal()
		{
			return groundNormal;
		}

		public Vector3 GetGroundPoint()
		{
			return groundPoint;
		}

		public Collider GetGroundCollider()
		{
			return groundCollider;
		}

		public void SetExtendSensorRange(bool isExtended)
		{
			isUsingExtendedSensorRange = isExtended;
		}

		public void SetVelocity(Vector3 velocity)
		{
			if (isGrounded && Vector3.Dot(velocity, tr.up) <= 0f)
			{
				velocity -= groundNormal * (groundGap / Time.fixedDeltaTime);
			}

			rb.linearVelocity = velocity;
		}

		public void ClearGroundState()
		{
			isGrounded = false;
			groundNormal = Vector3.zero;
			groundPoint = Vector3.zero;
			groundCollider = null;
			groundGap = 0f;
		}
	}
}
