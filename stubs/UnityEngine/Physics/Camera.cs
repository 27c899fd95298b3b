// Stand-in for Unity's 3D physics (not Unity itself): Camera, for Camera.main and rays through a simple
// perspective view (vertical field of view, aspect of the stand-in screen, origin on the near plane).
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        const float NearClipPlane = 0.3f, FieldOfView = 60f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;

        /// <summary>The first enabled camera tagged "MainCamera" on an active object, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in UnityHost.All<Camera>(false))
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    first ??= c;
                }
                return first;
            }
        }

        /// <summary>pos in pixels, (0, 0) at the bottom left of UnityHost's screen.</summary>
        public Ray ScreenPointToRay(Vector3 pos) =>
            ViewportPointToRay(new Vector3(pos.x / UnityHost.ScreenWidth, pos.y / UnityHost.ScreenHeight, 0f));

        /// <summary>pos in 0..1 across the view, (0.5, 0.5) its centre.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = MathF.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)UnityHost.ScreenWidth / UnityHost.ScreenHeight;
            Vector3 dir = transform.rotation * new Vector3((pos.x * 2f - 1f) * tan * aspect, (pos.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position + dir * NearClipPlane, dir);
        }
    }
}
