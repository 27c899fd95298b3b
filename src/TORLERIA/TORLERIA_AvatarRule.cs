using System;
using UnityEngine;
using UnityEngine.Events;

namespace TORLERIA
{
    /// <summary>
    /// Regle declenchee par le changement d'etat d'un avatar.
    /// </summary>
    [Serializable]
    public class TORLERIA_AvatarRule
    {
        // Identifiant d'etat avatar. Il reste invisible dans l'inspecteur Unity.
        [HideInInspector]
        public string avatarStateId;

        /// <summary>
        /// Hidden display name paired with avatarStateId.
        /// </summary>
        [HideInInspector]
        public string avatarStateName;

        // Source utilisee pour choisir l'avatar dont l'etat declenche la regle.
        public TORLERIA_AvatarRuleTargetSource targetSource;

        /// <summary>
        /// Reference point from which maxDistance is measured.
        /// </summary>
        public TORLERIA_AvatarRuleOrigin origin;

        // Emplacement specifique utilise lorsque origin vaut Custom.
        public Transform customOrigin;

        /// <summary>
        /// Direction used by the rule relative to its origin.
        /// </summary>
        public TORLERIA_AvatarRuleDirection direction;

        // Etat que doit prendre l'avatar avant de declencher les feedbacks.
        public InteractiveElementStates targetState = InteractiveElementStates.Reacting;

        // Distance maximale admise depuis l'emplacement de reference.
        public float maxDistance = 50f;

        /// <summary>
        /// Invoked once the avatar reaches targetState within range.
        /// </summary>
        public UnityEvent feedbacks = new UnityEvent();
    }
}
