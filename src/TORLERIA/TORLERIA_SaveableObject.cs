/*
 * Captures and restores the saved state of a world object. TORLERIA_SaveableObject holds a
 * persistent id and records its own position and rotation. TORLERIA_SaveSnapshotUtility adds
 * snapshots covering every descendant: active flags, enabled flags of behaviours, renderers and
 * colliders, interactive states, resources, timers and patrol agents. Each entry is found again by
 * a path of sibling indices relative to the root plus the index among that transform's components
 * of the same type. Restore keeps the object inactive while applying values, then re-applies
 * enables and activation last and clears rigidbody velocities. Patrol agents are restored in a
 * separate call, because their path may belong to another saveable object found by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Authoritative node for a saved world object. Contained states and resources belong to it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TORLERIA_SaveableObject : MonoBehaviour
    {
        /// <summary>
        /// Holds 32 hex digits without dashes (Guid "N" format); it is assigned once when empty and
        /// kept afterwards.
        /// </summary>
        [SerializeField, HideInInspector] private string persistentId;

        public string PersistentId => persistentId;
        /// <summary>
        /// True when this object or any descendant, inactive ones included, has one of the five
        /// listed components; each check walks the hierarchy again.
        /// </summary>
        public bool HasDetectedGameplayData =>
            GetComponentInChildren<TORLERIA_InteractiveState>(true) != null ||
            GetComponentInChildren<TORLERIA_ObjectResources>(true) != null ||
            GetComponentInChildren<TORLERIA_Timer>(true) != null ||
            GetComponentInChildren<TORLERIA_PatrolAgent>(true) != null ||
            GetComponentInChildren<TORLERIA_PatrolPath>(true) != null;

        /// <summary>
        /// Runs in the editor, so objects placed in a scene get an id before any save happens; an
        /// existing id is left as is.
        /// </summary>
        private void OnValidate()
        {
            EnsurePersistentId();
        }

        public void EnsurePersistentId()
        {
            if (string.IsNullOrEmpty(persistentId))
                persistentId = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Replaces the id unconditionally, so saved patrol entries that recorded the old id in
        /// patrolPathSaveableId no longer find this object.
        /// </summary>
        public void RegeneratePersistentId()
        {
            persistentId = Guid.NewGuid().ToString("N");
        }

        internal TORLERIA_SaveableObjectData CaptureData()
        {
            // Guarantees the saved record never carries an empty id, even if OnValidate never ran.
            EnsurePersistentId();
            var data = new TORLERIA_SaveableObjectData
            {
                persistentId = persistentId,
                position = transform.position,
                rotation = transform.rotation
            };

            // Hierarchy and component lists are filled in place, while the resource list is
            // replaced with a freshly built one.
            TORLERIA_SaveSnapshotUtility.CaptureHierarchy(transform, data.hierarchy, data.components);
            TORLERIA_SaveSnapshotUtility.CaptureInteractiveStates(transform, data.interactiveStates);
            data.resourceContainers = TORLERIA_SaveSnapshotUtility.CaptureResources(transform);
            TORLERIA_SaveSnapshotUtility.CaptureTimers(transform, data.timers);
            TORLERIA_SaveSnapshotUtility.CapturePatrolAgents(transform, data.patrolAgents);

            return data;
        }

        internal void RestoreData(TORLERIA_SaveableObjectData data)
        {
            if (data == null)
                return;

            // The object stays inactive while values are written; RestoreHierarchyStates at the
            // end sets the root's active flag again from the saved root entry.
            gameObject.SetActive(false);
            transform.SetPositionAndRotation(data.position, data.rotation);
            TORLERIA_SaveSnapshotUtility.RestoreInteractiveStates(transform, data.interactiveStates);
            TORLERIA_SaveSnapshotUtility.RestoreResources(transform, data.resourceContainers);
            TORLERIA_SaveSnapshotUtility.RestoreTimers(transform, data.timers);
            // Enabled flags are set before activation, so components come back to life with their
            // saved flags already in place.
            TORLERIA_SaveSnapshotUtility.RestoreComponentStates(transform, data.components);
            TORLERIA_SaveSnapshotUtility.RestoreHierarchyStates(transform, data.hierarchy);
            // Runs after reactivation, because WakeUp is only called on bodies whose GameObject is
            // active in the hierarchy.
            TORLERIA_SaveSnapshotUtility.ResetPhysics(transform);
        }

        /// <summary>
        /// Needs the lookup of all saveable objects by persistent id, because an agent's patrol
        /// path may live under a different saveable object.
        /// </summary>
        internal void RestorePatrolData(TORLERIA_SaveableObjectData data, IReadOnlyDictionary<string, TORLERIA_SaveableObject> saveableObjectsById)
        {
            if (data != null)
                TORLERIA_SaveSnapshotUtility.RestorePatrolAgents(transform, data.patrolAgents, saveableObjectsById);
        }
    }

    internal static class TORLERIA_SaveSnapshotUtility
    {
        internal static void CaptureHierarchy(Transform root, List<TORLERIA_HierarchyObjectSaveData> hierarchy, List<TORLERIA_ComponentEnabledSaveData> components)
        {
            // The search includes the root itself, which gets an empty path, and inactive
            // descendants.
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                string path = GetRelativePath(root, transform);
                hierarchy.Add(new TORLERIA_HierarchyObjectSaveData { path = path, activeSelf = transform.gameObject.activeSelf });

                foreach (var component in transform.GetComponents<Component>())
                {
                    // A null entry is a component whose script cannot be loaded. The saveable
                    // itself is skipped so its enabled flag is never captured or restored.
                    if (component == null || component is Transform || component is TORLERIA_SaveableObject)
                        continue;
                    if (!TryGetEnabled(component, out bool enabled))
                        continue;

                    components.Add(new TORLERIA_ComponentEnabledSaveData
                    {
                        path = path,
                        typeName = component.GetType().AssemblyQualifiedName,
                        componentIndex = GetComponentTypeIndex(component),
                        enabled = enabled
                    });
                }
            }
        }

        internal static void CaptureInteractiveStates(Transform root, List<TORLERIA_InteractiveStateSaveData> states)
        {
            foreach (var interactive in root.GetComponentsInChildren<TORLERIA_InteractiveState>(true))
            {
                bool hasAutoReturn = interactive.TryGetPendingAutoReturn(out InteractiveElementStates autoReturnState, out float remainingDelay);
                states.Add(new TORLERIA_InteractiveStateSaveData
                {
                    path = GetRelativePath(root, interactive.transform),
                    componentIndex = GetComponentTypeIndex(interactive),
                    state = interactive.CurrentState,
                    hasAutoReturn = hasAutoReturn,
                    autoReturnState = autoReturnState,
                    autoReturnRemainingDelay = remainingDelay
                });
            }
        }

        internal static List<TORLERIA_ResourceContainerSaveData> CaptureResources(Transform root)
        {
            var containers = new List<TORLERIA_ResourceContainerSaveData>();
            foreach (var resources in root.GetComponentsInChildren<TORLERIA_ObjectResources>(true))
            {
                var container = new TORLERIA_ResourceContainerSaveData
                {
                    path = GetRelativePath(root, resources.transform),
                    componentIndex = GetComponentTypeIndex(resources)
                };
                var values = resources.Resources;
                for (int i = 0; i < values.Count; i++)
                {
                    var value = values[i];
                    // Entries with no id are dropped, but the container is still saved even when
                    // it ends up empty.
                    if (value == null || string.IsNullOrEmpty(value.resourceId))
                        continue;
                    container.resources.Add(new TORLERIA_ResourceValueSaveData { resourceId = value.resourceId, current = value.current });
                }
                containers.Add(container);
            }
            return containers;
        }

        internal static void CaptureTimers(Transform root, List<TORLERIA_TimerSaveData> timers)
        {
            foreach (var timer in root.GetComponentsInChildren<TORLERIA_Timer>(true))
            {
                timers.Add(new TORLERIA_TimerSaveData
                {
                    path = GetRelativePath(root, timer.transform),
                    componentIndex = GetComponentTypeIndex(timer),
                    currentTime = timer.CurrentTime,
                    state = timer.State
                });
            }
        }

        internal static void CapturePatrolAgents(Transform root, List<TORLERIA_PatrolAgentSaveData> agents)
        {
            foreach (var agent in root.GetComponentsInChildren<TORLERIA_PatrolAgent>(true))
            {
                var path = agent.Path;
                // The owner search includes inactive parents and may find a different saveable
                // object; that owner gets an id now so the reference can be resolved later.
                var owner = path != null ? path.GetComponentInParent<TORLERIA_SaveableObject>(true) : null;
                if (owner != null)
                    owner.EnsurePersistentId();

                agents.Add(new TORLERIA_PatrolAgentSaveData
                {
                    path = GetRelativePath(root, agent.transform),
                    componentIndex = GetComponentTypeIndex(agent),
                    patrolPathSaveableId = owner != null ? owner.PersistentId : string.Empty,
                    patrolPathComponentPath = owner != null ? GetRelativePath(owner.transform, path.transform) : string.Empty,
                    patrolPathComponentIndex = path != null ? GetComponentTypeIndex(path) : 0,
                    state = agent.State,
                    stateBeforePause = agent.StateBeforePause,
                    currentWaypointIndex = agent.CurrentWaypointIndex,
                    traversalDirection = agent.TraversalDirection,
                    remainingWaitTime = agent.RemainingWaitTime,
                    currentSpeed = agent.CurrentMotorSpeed
                });
            }
        }

        internal static void RestoreInteractiveStates(Transform root, List<TORLERIA_InteractiveStateSaveData> states)
        {
            if (states == null)
                return;
            for (int i = 0; i < states.Count; i++)
            {
                var saved = states[i];
                var interactive = ResolveComponent<TORLERIA_InteractiveState>(root, saved.path, saved.componentIndex);
                // Entries whose path or component index no longer resolve are skipped without
                // error.
                interactive?.RestoreStateSilently(saved.state, saved.hasAutoReturn, saved.autoReturnState, saved.autoReturnRemainingDelay);
            }
        }

        internal static void RestoreResources(Transform root, List<TORLERIA_ResourceContainerSaveData> containers)
        {
            if (containers == null)
                return;
            for (int i = 0; i < containers.Count; i++)
            {
                var saved = containers[i];
                var resources = ResolveComponent<TORLERIA_ObjectResources>(root, saved.path, saved.componentIndex);
                if (resources == null || saved.resources == null)
                    continue;
                for (int j = 0; j < saved.resources.Count; j++)
                {
                    var value = saved.resources[j];
                    resources.RestoreResourceSilently(value.resourceId, value.current);
                }
            }
        }

        internal static void RestoreTimers(Transform root, List<TORLERIA_TimerSaveData> timers)
        {
            if (timers == null)
                return;
            for (int i = 0; i < timers.Count; i++)
            {
                var saved = timers[i];
                var timer = ResolveComponent<TORLERIA_Timer>(root, saved.path, saved.componentIndex);
                timer?.RestoreSilently(saved.currentTime, saved.state);
            }
        }

        internal static void RestorePatrolAgents(Transform root, List<TORLERIA_PatrolAgentSaveData> agents, IReadOnlyDictionary<string, TORLERIA_SaveableObject> saveableObjectsById)
        {
            if (agents == null)
                return;
            for (int i = 0; i < agents.Count; i++)
            {
                var saved = agents[i];
                var agent = ResolveComponent<TORLERIA_PatrolAgent>(root, saved.path, saved.componentIndex);
                if (agent == null)
                    continue;

                TORLERIA_PatrolPath path = null;
                // The path stays null when no owner id was saved, no lookup was supplied or the id
                // is not in it; the agent is restored with a null path in those cases.
                if (!string.IsNullOrEmpty(saved.patrolPathSaveableId) &&
                    saveableObjectsById != null &&
                    saveableObjectsById.TryGetValue(saved.patrolPathSaveableId, out var owner))
                {
                    path = ResolveComponent<TORLERIA_PatrolPath>(owner.transform, saved.patrolPathComponentPath, saved.patrolPathComponentIndex);
                }
                agent.RestoreSilently(
                    path,
                    saved.state,
                    saved.stateBeforePause,
                    saved.currentWaypointIndex,
                    saved.traversalDirection,
                    saved.remainingWaitTime,
                    saved.currentSpeed);
            }
        }

        internal static void RestoreComponentStates(Transform root, List<TORLERIA_ComponentEnabledSaveData> components)
        {
            if (components == null)
                return;
            for (int i = 0; i < components.Count; i++)
            {
                var saved = components[i];
                var transform = ResolvePath(root, saved.path);
                var componentType = !string.IsNullOrEmpty(saved.typeName) ? Type.GetType(saved.typeName) : null;
                if (transform == null || componentType == null)
                    continue;
                var matches = transform.GetComponents(componentType);
                // Out-of-range indices are ignored, for example when fewer components of that type
                // exist now than at capture.
                if (saved.componentIndex >= 0 && saved.componentIndex < matches.Length)
                    TrySetEnabled(matches[saved.componentIndex], saved.enabled);
            }
        }

        internal static void RestoreHierarchyStates(Transform root, List<TORLERIA_HierarchyObjectSaveData> hierarchy)
        {
            if (hierarchy == null)
                return;
            // The root entry has an empty path and is applied after all children. For example,
            // [{"",false},{"0",true}] activates child 0 and then leaves the root inactive.
            TORLERIA_HierarchyObjectSaveData rootState = null;
            for (int i = 0; i < hierarchy.Count; i++)
            {
                var saved = hierarchy[i];
                if (string.IsNullOrEmpty(saved.path))
                {
                    rootState = saved;
                    continue;
                }
                var transform = ResolvePath(root, saved.path);
                if (transform != null)
                    transform.gameObject.SetActive(saved.activeSelf);
            }
            // Without a saved root entry the root is activated, undoing the deactivation done at
            // the start of RestoreData.
            root.gameObject.SetActive(rootState == null || rootState.activeSelf);
        }

        internal static void ResetPhysics(Transform root)
        {
            // Inactive bodies are included. Velocities are zeroed on all of them, but only
            // non-kinematic bodies in an active hierarchy are woken.
            foreach (var body in root.GetComponentsInChildren<Rigidbody>(true))
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                if (!body.isKinematic && body.gameObject.activeInHierarchy)
                    body.WakeUp();
            }
            foreach (var body in root.GetComponentsInChildren<Rigidbody2D>(true))
            {
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                // A 2D body is woken only when it is dynamic, simulated and active in the
                // hierarchy.
                if (body.bodyType == RigidbodyType2D.Dynamic && body.simulated && body.gameObject.activeInHierarchy)
                    body.WakeUp();
            }
        }

        /// <summary>
        /// Only Behaviour (which includes MonoBehaviour), Renderer and Collider expose an enabled
        /// flag; other components produce no entry.
        /// </summary>
        private static bool TryGetEnabled(Component component, out bool enabled)
        {
            switch (component)
            {
                case Behaviour behaviour:
                    enabled = behaviour.enabled;
                    return true;
                case Renderer renderer:
                    enabled = renderer.enabled;
                    return true;
                case Collider collider:
                    enabled = collider.enabled;
                    return true;
                default:
                    enabled = false;
                    return false;
            }
        }

        private static bool TrySetEnabled(Component component, bool enabled)
        {
            if (component is TORLERIA_SaveableObject)
                return false;
            switch (component)
            {
                case Behaviour behaviour:
                    behaviour.enabled = enabled;
                    return true;
                case Renderer renderer:
                    renderer.enabled = enabled;
                    return true;
                case Collider collider:
                    collider.enabled = enabled;
                    return true;
                default:
                    return false;
            }
        }

        private static T ResolveComponent<T>(Transform root, string path, int componentIndex) where T : Component
        {
            var transform = ResolvePath(root, path);
            if (transform == null)
                return null;
            var matches = transform.GetComponents<T>();
            // Returns null for a negative index or one beyond the components found, rather than
            // throwing.
            return componentIndex >= 0 && componentIndex < matches.Length ? matches[componentIndex] : null;
        }

        /// <summary>
        /// Gives the position of this component among components of its runtime type on the same
        /// GameObject; for example, the third AudioSource yields 2. Returns 0 if it is not found.
        /// </summary>
        private static int GetComponentTypeIndex(Component component)
        {
            var matches = component.GetComponents(component.GetType());
            for (int i = 0; i < matches.Length; i++)
            {
                if (matches[i] == component)
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// Builds sibling indices from target up to root, then reverses them; the second child of
        /// root's first child gives "0/1". A target outside root also yields the empty string,
        /// which resolves back to root.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            if (target == root)
                return string.Empty;
            var indices = new List<int>();
            var current = target;
            while (current != null && current != root)
            {
                indices.Add(current.GetSiblingIndex());
                current = current.parent;
            }
            if (current != root)
                return string.Empty;
            indices.Reverse();
            return string.Join("/", indices);
        }

        /// <summary>
        /// An empty path resolves to the root itself; any non-numeric or out-of-range segment
        /// returns null. For example, "0/1" walks GetChild(0) then GetChild(1).
        /// </summary>
        private static Transform ResolvePath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return root;
            var parts = path.Split('/');
            var current = root;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out int childIndex) || childIndex < 0 || childIndex >= current.childCount)
                    return null;
                current = current.GetChild(childIndex);
            }
            return current;
        }
    }
}
