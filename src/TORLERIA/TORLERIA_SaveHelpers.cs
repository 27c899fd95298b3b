/*
 * Declares the serializable records that make up a save: a file-level record with a scene path, a
 * timestamp string and lists of per-object and per-avatar data; nested records for several kinds
 * of component state; and an envelope holding an encrypted form as strings. Component records
 * carry a path and a componentIndex, objects a persistentId, and avatars a role id with an
 * occurrence count and a fallback name. The classes hold data only, and their list fields start
 * empty rather than null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    [Serializable]
    internal sealed class TORLERIA_SaveFileData
    {
        /// <summary>
        /// New records start at version 1 unless the writer sets another value.
        /// </summary>
        public int version = 1;
        public string savedAtUtc;
        public string scenePath;
        public List<TORLERIA_SaveableObjectData> objects = new List<TORLERIA_SaveableObjectData>();
        public List<TORLERIA_AvatarSaveData> avatars = new List<TORLERIA_AvatarSaveData>();
    }

    [Serializable]
    internal sealed class TORLERIA_SaveableObjectData
    {
        public string persistentId;
        public Vector3 position;
        public Quaternion rotation;
        public List<TORLERIA_HierarchyObjectSaveData> hierarchy = new List<TORLERIA_HierarchyObjectSaveData>();
        public List<TORLERIA_ComponentEnabledSaveData> components = new List<TORLERIA_ComponentEnabledSaveData>();
        public List<TORLERIA_InteractiveStateSaveData> interactiveStates = new List<TORLERIA_InteractiveStateSaveData>();
        public List<TORLERIA_ResourceContainerSaveData> resourceContainers = new List<TORLERIA_ResourceContainerSaveData>();
        public List<TORLERIA_TimerSaveData> timers = new List<TORLERIA_TimerSaveData>();
        public List<TORLERIA_PatrolAgentSaveData> patrolAgents = new List<TORLERIA_PatrolAgentSaveData>();
    }

    /// <summary>
    /// Position, rotation and resource containers are stored per avatar alongside its player state
    /// id and name.
    /// </summary>
    [Serializable]
    internal sealed class TORLERIA_AvatarSaveData
    {
        public string roleId;
        public int roleOccurrence;
        public string fallbackName;
        public Vector3 position;
        public Quaternion rotation;
        public string stateId;
        public string stateName;
        /// <summary>
        /// Vector3 and Quaternion are structs and cannot be null, so a separate flag records
        /// whether the respawn fields are set.
        /// </summary>
        public bool hasRespawnAnchor;
        public Vector3 respawnPosition;
        public Quaternion respawnRotation;
        public List<TORLERIA_ResourceContainerSaveData> resourceContainers = new List<TORLERIA_ResourceContainerSaveData>();
    }

    [Serializable]
    internal sealed class TORLERIA_HierarchyObjectSaveData
    {
        public string path;
        public bool activeSelf;
    }

    /// <summary>
    /// Stores both a type name and a component index alongside the path and enabled flag.
    /// </summary>
    [Serializable]
    internal sealed class TORLERIA_ComponentEnabledSaveData
    {
        public string path;
        public string typeName;
        public int componentIndex;
        public bool enabled;
    }

    [Serializable]
    internal sealed class TORLERIA_InteractiveStateSaveData
    {
        public string path;
        public int componentIndex;
        public InteractiveElementStates state;
        /// <summary>
        /// Same pattern as the respawn flag: the enum and float fields always hold a value, so
        /// hasAutoReturn marks whether they apply.
        /// </summary>
        public bool hasAutoReturn;
        public InteractiveElementStates autoReturnState;
        public float autoReturnRemainingDelay;
    }

    [Serializable]
    internal sealed class TORLERIA_ResourceContainerSaveData
    {
        public string path;
        public int componentIndex;
        public List<TORLERIA_ResourceValueSaveData> resources = new List<TORLERIA_ResourceValueSaveData>();
    }

    [Serializable]
    internal sealed class TORLERIA_ResourceValueSaveData
    {
        public string resourceId;
        public float current;
    }

    [Serializable]
    internal sealed class TORLERIA_TimerSaveData
    {
        public string path;
        public int componentIndex;
        public float currentTime;
        public TORLERIA_TimerState state;
    }

    /// <summary>
    /// The patrol path is recorded through a saveable id, a component path and an index rather than
    /// an object reference, as these records hold only plain values.
    /// </summary>
    [Serializable]
    internal sealed class TORLERIA_PatrolAgentSaveData
    {
        public string path;
        public int componentIndex;
        public string patrolPathSaveableId;
        public string patrolPathComponentPath;
        public int patrolPathComponentIndex;
        public TORLERIA_PatrolAgentState state;
        public TORLERIA_PatrolAgentState stateBeforePause;
        public int currentWaypointIndex;
        public int traversalDirection;
        public float remainingWaitTime;
        public float currentSpeed;
    }

    /// <summary>
    /// Holds an initialization vector, the encrypted payload and a signature, all as strings, with
    /// its own version number starting at 1.
    /// </summary>
    [Serializable]
    internal sealed class TORLERIA_EncryptedSaveEnvelope
    {
        public int version = 1;
        public string initializationVector;
        public string encryptedData;
        public string signature;
    }
}
