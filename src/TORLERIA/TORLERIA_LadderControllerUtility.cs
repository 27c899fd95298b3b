/*
 * Finds the 3D ladder controller in an avatar hierarchy with the same first-match search as the
 * other FindIn helpers, and looks up a player state by id or by name.
 */
using UnityEngine;

namespace TORLERIA
{
    public static class TORLERIA_LadderControllerUtility
    {
        public static IVE3_LadderController FindIn(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                IVE3_LadderController controller = behaviours[index] as IVE3_LadderController;
                if (controller != null)
                {
                    return controller;
                }
            }

            return null;
        }

        public static PlayerStateConfiguration FindAvatarState(
            TORLERIA_AvatarManager avatar,
            string stateId,
            string stateName)
        {
            if (avatar == null)
            {
                return null;
            }

            var states = avatar.PlayerStates;
            for (int index = 0; index < states.Count; index++)
            {
                PlayerStateConfiguration state = states[index];
                if (state == null)
                {
                    continue;
                }
                // Each state is tested by id before name, but list order decides: an earlier state
                // that matches only by name is returned before a later one that matches by id.
                // Null or empty keys are skipped, so when both are empty the result is null.
                if (!string.IsNullOrEmpty(stateId) && state.stateId == stateId)
                {
                    return state;
                }
                if (!string.IsNullOrEmpty(stateName) && state.stateName == stateName)
                {
                    return state;
                }
            }

            return null;
        }
    }
}
