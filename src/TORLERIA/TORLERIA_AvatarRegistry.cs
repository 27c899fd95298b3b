/*
 * Tracks avatar managers in a static list, raises an event on each add and removal, and picks
 * which locally controlled avatar a component should act for. Resolution tries an explicitly
 * assigned avatar first, then the nearest manager up the source's parents, and only then the first
 * locally controlled registered one. The list and both events' subscribers are cleared at
 * subsystem registration, before the first scene loads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    public static class TORLERIA_AvatarRegistry
    {
        private static readonly List<TORLERIA_AvatarManager> avatars = new List<TORLERIA_AvatarManager>();

        public static IReadOnlyList<TORLERIA_AvatarManager> Avatars => avatars;

        public static TORLERIA_AvatarManager PrimaryLocalAvatar
        {
            get
            {
                // Linear scan that returns the first non-null, locally controlled avatar in
                // registration order, or null when none qualifies.
                for (int i = 0; i < avatars.Count; i++)
                {
                    TORLERIA_AvatarManager avatar = avatars[i];
                    if (avatar != null && avatar.IsLocallyControlled)
                    {
                        return avatar;
                    }
                }

                return null;
            }
        }

        public static event Action<TORLERIA_AvatarManager> AvatarRegistered;
        public static event Action<TORLERIA_AvatarManager> AvatarUnregistered;

        public static TORLERIA_AvatarManager FindForTransform(Transform source)
        {
            return source != null ? source.GetComponentInParent<TORLERIA_AvatarManager>() : null;
        }

        public static TORLERIA_AvatarManager ResolveLocalAvatar(Component source, TORLERIA_AvatarManager assignedAvatar = null)
        {
            if (assignedAvatar != null)
            {
                // An assigned avatar that is not locally controlled yields null, and the hierarchy
                // and registry fallbacks are not tried.
                return assignedAvatar.IsLocallyControlled ? assignedAvatar : null;
            }

            TORLERIA_AvatarManager owner = source != null ? FindForTransform(source.transform) : null;
            if (owner != null)
            {
                return owner.IsLocallyControlled ? owner : null;
            }

            return PrimaryLocalAvatar;
        }

        internal static void Register(TORLERIA_AvatarManager avatar)
        {
            // Null and duplicate registrations are ignored, so AvatarRegistered fires once per
            // avatar until it is unregistered.
            if (avatar == null || avatars.Contains(avatar))
            {
                return;
            }

            avatars.Add(avatar);
            AvatarRegistered?.Invoke(avatar);
        }

        internal static void Unregister(TORLERIA_AvatarManager avatar)
        {
            // Remove returns false for an avatar not in the list, so AvatarUnregistered fires only
            // on an actual removal.
            if (avatar == null || !avatars.Remove(avatar))
            {
                return;
            }

            AvatarUnregistered?.Invoke(avatar);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            avatars.Clear();
            AvatarRegistered = null;
            AvatarUnregistered = null;
        }
    }
}
