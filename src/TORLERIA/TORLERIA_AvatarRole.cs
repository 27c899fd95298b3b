/*
 * Authoring asset that pairs an avatar prefab with a state set under a lasting generated id and a
 * display name. When the role is set up through Initialize, that name also becomes the asset's own
 * name.
 */
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Groups an avatar prefab with one authored state set.
    /// </summary>
    public sealed class TORLERIA_AvatarRole : ScriptableObject
    {
        [SerializeField, HideInInspector] private string roleId;
        [SerializeField] private string roleName = "Nouveau role";
        [SerializeField] private GameObject avatarPrefab;
        [SerializeField] private TORLERIA_AvatarStateSet stateSet;

        public string RoleId => roleId;

        public string RoleName => roleName;

        public GameObject AvatarPrefab => avatarPrefab;

        public TORLERIA_AvatarStateSet StateSet => stateSet;

        /// <summary>
        /// Looks only on the prefab's root GameObject, and returns null when no prefab is assigned
        /// or the root lacks the component.
        /// </summary>
        public TORLERIA_AvatarManager GetAvatarManager()
        {
            return avatarPrefab != null ? avatarPrefab.GetComponent<TORLERIA_AvatarManager>() : null;
        }

        public void Initialize(string value)
        {
            // An existing id is kept, so re-initializing renames the role without breaking
            // references by id.
            if (string.IsNullOrEmpty(roleId))
            {
                roleId = System.Guid.NewGuid().ToString("N");
            }

            roleName = string.IsNullOrWhiteSpace(value) ? "Nouveau role" : value.Trim();
            // Spaces become underscores in the asset name, e.g. "Chef Cuisine" gives
            // "TORLERIA_Role_Chef_Cuisine".
            name = "TORLERIA_Role_" + roleName.Replace(' ', '_');
        }

        public void AssignStateSet(TORLERIA_AvatarStateSet value)
        {
            stateSet = value;
        }

        private void OnValidate()
        {
            if (string.IsNullOrEmpty(roleId))
            {
                roleId = System.Guid.NewGuid().ToString("N");
            }

            // A blank name falls back to the asset's own name.
            roleName = string.IsNullOrWhiteSpace(roleName) ? name : roleName.Trim();
        }
    }
}
