/*
 * Vector helpers for movement code: the part of a vector along a direction, with or without it,
 * a constant-rate step toward a target vector, and the signed angle between two vectors about an
 * axis.
 */
using UnityEngine;

namespace TORLERIA
{
	public static class TORLERIA_VectorMath
	{
		/// <summary>
		/// Length of vector along direction; direction need not be unit length.
		/// </summary>
		public static float GetDotProduct(Vector3 vector, Vector3 direction)
		{
			return Vector3.Dot(vector, direction.normalized);
		}

		public static Vector3 ExtractDotVector(Vector3 vector, Vector3 direction)
		{
			direction.Normalize();
			return direction * Vector3.Dot(vector, direction);
		}

		public static Vector3 RemoveDotVector(Vector3 vector, Vector3 direction)
		{
			return vector - ExtractDotVector(vector, direction);
		}

		/// <summary>
		/// Moves currentVector toward targetVector by speed * deltaTime, never past it.
		/// </summary>
		public static Vector3 IncrementVectorTowardTargetVector(Vector3 currentVector, float speed, float deltaTime, Vector3 targetVector)
		{
			return Vector3.MoveTowards(currentVector, targetVector, speed * deltaTime);
		}

		/// <summary>
		/// Angle in degrees from vector1 to vector2, positive when the turn is clockwise seen from
		/// the tip of planeNormal looking down, as a positive yaw about up is.
		/// </summary>
		public static float GetAngle(Vector3 vector1, Vector3 vector2, Vector3 planeNormal)
		{
			float angle = Vector3.Angle(vector1, vector2);
			return angle * Mathf.Sign(Vector3.Dot(Vector3.Cross(vector1, vector2), planeNormal));
		}
	}
}
