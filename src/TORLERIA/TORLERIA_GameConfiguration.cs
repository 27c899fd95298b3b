/*
 * Stores one game's settings as an asset: its dimension, avatar roles, UI manager prefab and a
 * list of named resources. The resource list is cleaned on every inspector edit and before every
 * lookup: null entries are removed, missing or duplicate ids get new GUIDs, and display names are
 * trimmed or given a default. Lookups then match resources by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace TORLERIA
{
    [Serializable]
    public class TORLERIA_GameResourceDefinition
    {
        /// <summary>
        /// The id is hidden from the inspector and assigned by SanitizeResources, so it stays the
        /// same when displayName is renamed.
        /// </summary>
        [HideInInspector] public string id;
        public string displayName;
    }

    [CreateAssetMenu(menuName = "TORLERIA/Game Configuration", fileName = "TORLERIA_GameConfiguration")]
    public class TORLERIA_GameConfiguration : ScriptableObject
    {
        /// <summary>
        /// This attribute loads data that was saved under the field's previous name.
        /// </summary>
        [SerializeField, FormerlySerializedAs("gameType")] private TORLERIA_GameDimension gameDimension;
        [SerializeField] private List<TORLERIA_AvatarRole> roles = new List<TORLERIA_AvatarRole>();
        [SerializeField] private TORLERIA_UIManager uiManagerPrefab;
        [SerializeField] private List<TORLERIA_GameResourceDefinition> resources = new List<TORLERIA_GameResourceDefinition>();

        public TORLERIA_GameDimension GameDimension => gameDimension;
        public IReadOnlyList<TORLERIA_AvatarRole> Roles => roles;
        public TORLERIA_UIManager UIManagerPrefab => uiManagerPrefab;
        public IReadOnlyList<TORLERIA_GameResourceDefinition> Resources => resources;

        private void OnValidate()
        {
            SanitizeResources();
        }

        /// <summary>
        /// The loop runs forwards and steps back after RemoveAt so it does not skip entries. For a
        /// duplicate id, the earlier entry keeps it: with [A(x), B(x)], A keeps x and B, such as a
        /// copy the inspector appended, gets a new GUID.
        /// </summary>
        public void SanitizeResources()
        {
            if (resources == null)
            {
                resources = new List<TORLERIA_GameResourceDefinition>();
            }

            HashSet<string> usedIds = new HashSet<string>();

            for (int i = 0; i < resources.Count; i++)
            {
                TORLERIA_GameResourceDefinition resource = resources[i];
                if (resource == null)
                {
                    resources.RemoveAt(i--);
                    continue;
                }

                if (string.IsNullOrEmpty(resource.id) || !usedIds.Add(resource.id))
                {
                    resource.id = Guid.NewGuid().ToString();
                    usedIds.Add(resource.id);
                }

                // Blank names get the fixed default "Nouvelle ressource", and all other names are
                // trimmed.
                resource.displayName = string.IsNullOrWhiteSpace(resource.displayName)
                    ? "Nouvelle ressource"
                    : resource.displayName.Trim();
            }
        }

        /// <summary>
        /// An empty id returns null without touching the list. Otherwise the list is cleaned first,
        /// which can change the asset, and the first entry with a matching id is returned.
        /// </summary>
        public TORLERIA_GameResourceDefinition FindResourceById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            SanitizeResources();

            for (int i = 0; i < resources.Count; i++)
            {
                TORLERIA_GameResourceDefinition resource = resources[i];
                if (resource != null && resource.id == id)
                {
                    return resource;
                }
            }

            return null;
        }

        public string GetResourceDisplayName(string id)
        {
            TORLERIA_GameResourceDefinition resource = FindResourceById(id);
            // An unknown id gives an empty string, never null.
            return resource != null ? resource.displayName : string.Empty;
        }
    }
}
