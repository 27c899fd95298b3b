/*
 * Returns the first IVE3_SpiderGController on the root or any descendant, including disabled
 * components. The root's own components are checked first, and a null root or no match gives null.
 */
using UnityEngine;

namespace TORLERIA
{
    public static class TORLERIA_SpiderGControllerUtility
    {
        public static IVE3_SpiderGController FindIn(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                IVE3_SpiderGController controller = behaviours[index] as IVE3_SpiderGController;
                if (controller != null)
                {
                    return controller;
                }
            }

            return null;
        }
    }
}
