/*
 * Shared base for camera controllers: in Awake it caches the transform and looks up the input
 * reader and avatar manager on this object, falling back to parents, then calls the Setup hook.
 * With no avatar manager, local control is assumed.
 */
using UnityEngine;

namespace TORLERIA
{
	public abstract class TORLERIA_CameraControllerBase : MonoBehaviour
	{
		protected Transform tr;
		protected TORLERIA_PlayerInputReader inputReader;
		protected TORLERIA_AvatarManager playerManager;

		protected bool CanProcessLocalControl => playerManager == null || playerManager.IsLocallyControlled;

		protected virtual void Awake()
		{
			tr = transform;
			inputReader = GetComponent<TORLERIA_PlayerInputReader>();

			if (inputReader == null)
			{
				inputReader = GetComponentInParent<TORLERIA_PlayerInputReader>();
			}

			playerManager = GetComponent<TORLERIA_AvatarManager>();

			if (playerManager == null)
			{
				playerManager = GetComponentInParent<TORLERIA_AvatarManager>();
			}

			Setup();
		}

		protected virtual void Setup()
		{
		}
	}
}
