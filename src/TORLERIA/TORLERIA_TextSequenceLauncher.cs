using UnityEngine;
using UnityEngine.Events;

namespace TORLERIA
{
    /// <summary>
    /// Composant servant de source d'interaction pour déclencher une séquence de texte
    /// (dialogue, discussion, inspection de voiture, ...).
    ///
    /// L'entité porteuse des personnages n'est pas obligatoirement l'entité qui déclenche
    /// l'interaction. (Ex. : un objet posé sur une table déclenche, pendant que l'avatar
    /// est le personnage de la séquence.)
    /// </summary>
    public class TORLERIA_TextSequenceLauncher : MonoBehaviour
    {
        /// <summary>
        /// Can be swapped at runtime with Configure, so the sequence played is the one set at the
        /// moment Play is called.
        /// </summary>
        [SerializeField] private TORLERIA_TextSequence sequence;
        [SerializeField] private TORLERIA_AvatarManager avatarManager;

        public UnityEvent onSequenceStarted;
        public UnityEvent onSequenceEnded;
        public UnityEvent onSequenceSkipped;

        public TORLERIA_TextSequence Sequence => sequence;

        public void Configure(TORLERIA_TextSequence newSequence)
        {
            sequence = newSequence;
        }

        public void Play()
        {
            // Without a manager nothing can play; this logs, while PlayForAvatar returns silently
            // in the same case.
            if (TORLERIA_TextSequenceManager.instance == null)
            {
                Debug.LogError("TORLERIA_TextSequenceLauncher : aucun TORLERIA_TextSequenceManager n'est présent dans la scène.", this);
                return;
            }

            // The avatar comes from the registry, which may fall back from the assigned
            // avatarManager.
            TORLERIA_TextSequenceManager.instance.Play(sequence, this, ResolveAvatarManager());
        }

        /// <summary>
        /// Lance la séquence pour un avatar précis.
        /// </summary>
        public void PlayForAvatar(TORLERIA_AvatarManager sourceAvatar)
        {
            if (TORLERIA_TextSequenceManager.instance == null) return;
            // The given avatar is used as is, bypassing the registry lookup done by Play.
            TORLERIA_TextSequenceManager.instance.Play(sequence, this, sourceAvatar);
        }

        public void SetAvatarManager(TORLERIA_AvatarManager value)
        {
            avatarManager = value;
        }

        private TORLERIA_AvatarManager ResolveAvatarManager()
        {
            return TORLERIA_AvatarRegistry.ResolveLocalAvatar(this, avatarManager);
        }

        // Notifications appelées depuis le TORLERIA_TextSequenceManager.
        internal void NotifyStarted() => onSequenceStarted?.Invoke();
        /// <summary>
        /// Called on natural end, including when the sequence has no lines or runs past its last
        /// one.
        /// </summary>
        internal void NotifyEnded() => onSequenceEnded?.Invoke();
        /// <summary>
        /// Called instead of NotifyEnded, never both, when the sequence is skipped.
        /// </summary>
        internal void NotifySkipped() => onSequenceSkipped?.Invoke();
    }
}
