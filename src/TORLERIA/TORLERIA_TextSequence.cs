/*
 * Asset holding an ordered list of lines plus sequence-wide defaults. The manager uses a line's
 * own setting only where that line's override flag is on, and otherwise falls back to these
 * defaults.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    /// <summary>
    /// Séquence de lignes affichables, avec ses réglages par défaut d'affichage et d'avancement.
    /// </summary>
    [CreateAssetMenu(fileName = "TORLERIA_Discussion", menuName = "TORLERIA/Discussions/Discussion")]
    public class TORLERIA_TextSequence : ScriptableObject
    {
        [Header("Defaults")]
        [SerializeField] private TORLERIA_TextDisplayMode defaultDisplayMode = TORLERIA_TextDisplayMode.Progressive;
        /// <summary>
        /// Characters revealed per second in progressive mode; the manager shows the whole line at
        /// once when this is 0.
        /// </summary>
        [SerializeField, Min(0f)] private float defaultTextSpeed = 40f;
        [SerializeField] private TORLERIA_TextAdvanceMode defaultAdvanceMode = TORLERIA_TextAdvanceMode.InputAction;
        /// <summary>
        /// Seconds the manager waits after a line is fully shown before advancing in Delayed mode.
        /// </summary>
        [SerializeField, Min(0f)] private float defaultDelay = 1f;
        [SerializeField] private InputActionReference defaultInputAction;

        [Header("Lines")]
        [SerializeField] private List<TORLERIA_TextSequenceLine> lines = new List<TORLERIA_TextSequenceLine>();

        public TORLERIA_TextDisplayMode DefaultDisplayMode => defaultDisplayMode;
        public float DefaultTextSpeed => defaultTextSpeed;
        public TORLERIA_TextAdvanceMode DefaultAdvanceMode => defaultAdvanceMode;
        public float DefaultDelay => defaultDelay;
        public InputActionReference DefaultInputAction => defaultInputAction;
        /// <summary>
        /// Returned as a read-only interface over the serialized list itself, without a copy.
        /// </summary>
        public IReadOnlyList<TORLERIA_TextSequenceLine> Lines => lines;
    }
}
