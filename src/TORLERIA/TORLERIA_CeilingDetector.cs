/*
 * Flags a collision, on entering or staying, with a contact whose normal lies within
 * ceilingAngleLimit degrees of the body's down, that is a surface above the body, whichever way the
 * body moves. The controller reads HitCeiling each physics step, then calls ResetFlags.
 */
using UnityEngine;

namespace TORLERIA
{
	public class TORLERIA_CeilingDetector : MonoBehaviour
	{
		[Tooltip("Largest angle in degrees between a contact normal and the body's down direction that still counts as a ceiling.")]
		[SerializeField, Range(0f, 90f)] private float ceilingAngleLimit = 10f;

		private bool ceilingWasHit = false;

		private void OnCollisionEnter(Collision collision)
		{
			CheckForContact(collision);
		}

		private void OnCollisionStay(Collision collision)
		{
			CheckForContact(collision);
		}

		private void CheckForContact(Collision collision)
		{
			for (int i = 0; i < collision.contactCount; i++)
			{
				if (Vector3.Angle(collision.GetContact(i).normal, -transform.up) < ceilingAngleLimit)
				{
					ceilingWasHit = true;
				}
			}
		}

		public bool HitCeiling()
		{
			return ceilingWasHit;
		}

		public void ResetFlags()
		{
			ceilingWasHit = false;
		}
	}
}
