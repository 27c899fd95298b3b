/*
 * Finds the first IVE3_MovementController on a GameObject or its descendants, inactive objects and
 * disabled components included. A null root or no match yields null.
 */
using UnityEngine;

namespace TORLERIA
{
    public static class TORLERIA_MovementControllerUtility
    {
        public static IVE3_MovementController FindIn(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<MonoBehaviour>(true);
            // The root's own components come first in Unity's search order.
            for (int index = 0; index < behaviours.Length; index++)
            {
                IVE3_MovementController controller = behaviours[index] as IVE3_MovementController;
                if (controller != null)
                {
                    return controller;
                }
            }

            return null;
        }
    }
}
