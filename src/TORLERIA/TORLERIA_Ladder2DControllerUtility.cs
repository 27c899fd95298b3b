/*
 * Returns the first IVE3_Ladder2DController on the root or any descendant, inactive ones included,
 * or null for a null root or no match. TORLERIA_Ladder2D uses it to pass contact entries on.
 */
using UnityEngine;

namespace TORLERIA
{
    public static class TORLERIA_Ladder2DControllerUtility
    {
        public static IVE3_Ladder2DController FindIn(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                IVE3_Ladder2DController controller = behaviours[index] as IVE3_Ladder2DController;
                if (controller != null)
                {
                    return controller;
                }
            }

            return null;
        }
    }
}
