/*
 * Shared base for movement controllers. It defines the velocity and ground queries and the jump
 * and land callbacks, which receive a velocity vector. In Awake it resolves the mover, input
 * reader and avatar manager on this same object only, then calls Setup for derived classes.
 */
using UnityEngine;

namespace TORLERIA
{
	[RequireComponent(typeof(TORLERIA_Mover))]
	[RequireComponent(typeof(TORLERIA_PlayerInputReader))]
	public abstract class TORLERIA_ControllerBase : MonoBehaviour
	{
		public delegate void VectorEvent(Vector3 velocity);
		public VectorEvent OnJump;
		public VectorEvent OnLand;

		protected Transform tr;
		protected TORLERIA_Mover mover;
		protected TORLERIA_PlayerInputReader inputReader;
		protected TORLERIA_AvatarManager playerManager;

		public abstract Vector3 GetVelocity();
		public abstract Vector3 GetMovementVelocity();
		public abstract bool IsGrounded();
		/// <summary>
		/// With no avatar manager found, input is always processed.
		/// </summary>
		protected bool CanProcessLocalControl => playerManager == null || playerManager.IsLocallyControlled;

		protected virtual void Awake()
		{
			tr = transform;
			mover = GetComponent<TORLERIA_Mover>();
			inputReader = GetComponent<TORLERIA_PlayerInputReader>();
			playerManager = GetComponent<TORLERIA_AvatarManager>();
			Setup();
		}

		protected virtual void Setup()
		{
		}
	}
}
