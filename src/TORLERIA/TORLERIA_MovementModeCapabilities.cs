/*
 * Pairs a movement mode with the set of actions allowed in it, stored as bit flags that are fixed
 * at construction.
 */
using System;
using UnityEngine;

namespace TORLERIA
{
    [Serializable]
    public sealed class TORLERIA_MovementModeCapabilities
    {
        private readonly TORLERIA_MovementMode mode;

        private readonly TORLERIA_MovementAction supportedActions;

        public TORLERIA_MovementModeCapabilities(
            TORLERIA_MovementMode mode,
            TORLERIA_MovementAction supportedActions)
        {
            this.mode = mode;
            this.supportedActions = supportedActions;
        }

        public TORLERIA_MovementMode Mode
        {
            get { return mode; }
        }

        public TORLERIA_MovementAction SupportedActions
        {
            get { return supportedActions; }
        }

        public bool Supports(TORLERIA_MovementAction action)
        {
            // Every bit of the requested action must be present, so a combined request needs all
            // of its flags, and None is never supported.
            return action != TORLERIA_MovementAction.None
                && (supportedActions & action) == action;
        }
    }
}
