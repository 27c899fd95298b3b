// Stand-in for the Unity packages' per-frame work (not Unity itself): pointer hover events and
// NavMesh agents, and the reset of the packages' static state.
using UnityEngine.AI;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        static partial void ResetPackages()
        {
            EventSystem.pointerEnter = null;
            AkUnitySoundEngine.Reset();
        }

        static partial void UpdatePackages()
        {
            foreach (var agent in All<NavMeshAgent>(false))
                if (agent.isActiveAndEnabled) agent.Step(Time.deltaTime);
            EventSystem.ProcessPointer();
        }
    }
}
