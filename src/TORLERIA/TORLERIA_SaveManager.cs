/*
 * Save manager kept on the game manager's object. The first manager to wake is kept as the
 * instance; rules ask it for autosaves, and IsLoadInProgress is set while a load restores the
 * scene, so restored objects skip their own start-up state.
 */
using UnityEngine;

namespace TORLERIA
{
	public class TORLERIA_SaveManager : MonoBehaviour
	{
		public static TORLERIA_SaveManager instance;

		public static bool IsLoadInProgress { get; private set; }

		private void Awake()
		{
			// A second manager does not replace the one already kept.
			if (instance == null)
			{
				instance = this;
			}
		}

		public static void RequestAutosaveInScene()
		{
			if (instance != null)
			{
				instance.Save();
			}
		}

		public void Save()
		{
		}

		public void Load()
		{
		}
	}
}
