// Stand-in for the Unity UI event system, UnityEngine.EventSystems (not the package itself): while
// an enabled EventSystem exists, the mouse ray from Camera.main picks the nearest 3D or 2D collider
// each frame, as a physics raycaster on the main camera would, and pointer exit/enter go to its handlers.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public abstract class BaseInputModule : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }

    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        internal static GameObject pointerEnter;

        internal static void ProcessPointer()
        {
            EventSystem system = null;
            foreach (var es in UnityHost.All<EventSystem>(false))
                if (es.isActiveAndEnabled) { system = es; break; }
            if (system == null) return;

            GameObject target = null;
            Camera cam = Camera.main;
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(Input.mousePosition);
                float nearest = float.PositiveInfinity;
                foreach (var hit in Physics.RaycastAll(ray, cam.farClipPlane, -1, QueryTriggerInteraction.Collide))
                    if (hit.collider != null && hit.distance < nearest) { nearest = hit.distance; target = hit.collider.gameObject; }
                foreach (var hit in Physics2D.GetRayIntersectionAll(ray, cam.farClipPlane, -1))
                    if (hit.collider != null && hit.distance < nearest) { nearest = hit.distance; target = hit.collider.gameObject; }
            }
            if (target == pointerEnter) return;

            // As the engine does: exit the old object and its parents, enter the new one and its
            // parents, both stopping at the first parent they share.
            var data = new PointerEventData(system);
            List<GameObject> oldChain = Chain(pointerEnter), newChain = Chain(target);
            pointerEnter = target;
            foreach (var go in oldChain)
            {
                if (newChain.Contains(go)) break;
                foreach (var h in go.GetComponents<IPointerExitHandler>()) Send(h, () => h.OnPointerExit(data));
            }
            foreach (var go in newChain)
            {
                if (oldChain.Contains(go)) break;
                foreach (var h in go.GetComponents<IPointerEnterHandler>()) Send(h, () => h.OnPointerEnter(data));
            }
        }

        // Only to enabled handlers; an exception is logged and the others still get the event.
        static void Send(object handler, System.Action call)
        {
            if (handler is Behaviour b && !b.isActiveAndEnabled) return;
            try { call(); } catch (System.Exception e) { UnityHost.ReportException(e); }
        }

        static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }
    }
}
