/*
 * Returns the first IVE3_SpiderG2DController on the root or any descendant, including disabled
 * components. The root's own components are checked first, and a null root or no match gives null.
 */
using UnityEngine;

namespace TORLERIA
{
    public static class TORLERIA_SpiderG2DControllerUtility
    {
        public static IVE3_SpiderG2DController FindIn(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                IVE3_SpiderG2DController controller = behaviours[index] as IVE3_SpiderG2DController;
                if (controller != null)
                {
                    return controller;
                }
            }

            return null;
        }
    }
}
