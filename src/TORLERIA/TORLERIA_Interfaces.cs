/*
 * Defines the contracts between movement controllers and the ladders, SpiderG surfaces and
 * swimming volumes they use. Each contract comes in a 2D and a 3D form that differ only in the
 * surface type and in the vector or collider dimension. Entry methods return a bool for success,
 * contact-based entry has separate FromContact variants, and Configure…StateReturn methods take a
 * pair of PlayerStateConfiguration values. IVE3_MovementController and IVE3_LocomotionModifier
 * describe mode and action capabilities apart from any specific surface.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    public interface IVE3_Ladder2DController
    {
        /// <summary>
        /// Lets callers that hold only the interface reach the implementer's Transform.
        /// </summary>
        Transform LadderControllerTransform { get; }
        TORLERIA_Ladder2D CurrentLadder2D { get; }
        bool TryEnterLadder(TORLERIA_Ladder2D ladder);
        bool TryEnterLadderFromContact(TORLERIA_Ladder2D ladder);
        void ConfigureLadderStateReturn(PlayerStateConfiguration ladderState, PlayerStateConfiguration returnState);
    }

    public interface IVE3_LadderController
    {
        Transform LadderControllerTransform { get; }
        TORLERIA_Ladder CurrentLadder { get; }
        bool TryEnterLadder(TORLERIA_Ladder ladder);
        bool TryEnterLadderFromContact(TORLERIA_Ladder ladder);
        void ConfigureLadderStateReturn(PlayerStateConfiguration ladderState, PlayerStateConfiguration returnState);
    }

    public interface IVE3_LocomotionModifier
    {
        bool IsEquipped { get; }
        bool IsEffectEnabled { get; }
        void EnableEffect();
        void DisableEffect();
        void ResetThrust();
    }

    public interface IVE3_MovementController
    {
        TORLERIA_ControllerType ControllerType { get; }
        TORLERIA_MovementMode InitialMovementMode { get; }
        TORLERIA_MovementMode CurrentMovementMode { get; }
        /// <summary>
        /// Exposes capabilities as a read-only list, so callers can inspect them but not change
        /// them through this interface.
        /// </summary>
        IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes { get; }
        bool SupportsMovementMode(TORLERIA_MovementMode mode);
        /// <summary>
        /// TORLERIA_MovementAction is a flags enum, so the action argument can carry several bits at
        /// once.
        /// </summary>
        bool SupportsMovementAction(TORLERIA_MovementMode mode, TORLERIA_MovementAction action);
        bool IsMovementActionEnabled(TORLERIA_MovementAction action);
        /// <summary>
        /// CanEnterMovementMode only queries, while TrySetMovementMode attempts the change and
        /// reports success.
        /// </summary>
        bool CanEnterMovementMode(TORLERIA_MovementMode mode);
        bool TrySetMovementMode(TORLERIA_MovementMode mode);
    }

    public interface IVE3_SpiderG2DContactCandidateReceiver
    {
        /// <summary>
        /// Passes a contact point and normal along with the surface, matching the FromContact entry
        /// overloads.
        /// </summary>
        void RegisterSpiderGContactCandidate(TORLERIA_SpiderGSurface2D surface, Vector2 contactPoint, Vector2 contactNormal);
    }

    public interface IVE3_SpiderG2DController
    {
        Transform SpiderGControllerTransform { get; }
        TORLERIA_SpiderGSurface2D CurrentSpiderGSurface2D { get; }
        bool CanAttachToSpiderG(TORLERIA_SpiderGSurface2D surface);
        bool TryEnterSpiderG(TORLERIA_SpiderGSurface2D surface);
        bool TryEnterSpiderGFromContact(TORLERIA_SpiderGSurface2D surface, Vector2 contactPoint, Vector2 contactNormal);
        void ConfigureSpiderGStateReturn(PlayerStateConfiguration spiderGState, PlayerStateConfiguration returnState);
    }

    public interface IVE3_SpiderGContactCandidateReceiver
    {
        void RegisterSpiderGContactCandidate(TORLERIA_SpiderGSurface surface, Vector3 contactPoint, Vector3 contactNormal);
    }

    public interface IVE3_SpiderGController
    {
        Transform SpiderGControllerTransform { get; }
        TORLERIA_SpiderGSurface CurrentSpiderGSurface { get; }
        bool CanAttachToSpiderG(TORLERIA_SpiderGSurface surface);
        bool TryEnterSpiderG(TORLERIA_SpiderGSurface surface);
        bool TryEnterSpiderGFromContact(TORLERIA_SpiderGSurface surface, Vector3 contactPoint, Vector3 contactNormal);
        void ConfigureSpiderGStateReturn(PlayerStateConfiguration spiderGState, PlayerStateConfiguration returnState);
    }

    public interface IVE3_Swimming2DController
    {
        /// <summary>
        /// Entry returns a bool for success, while exit returns nothing. Volumes are box colliders
        /// only.
        /// </summary>
        bool EnterSwimmingVolume(BoxCollider2D volume);
        void ExitSwimmingVolume(BoxCollider2D volume);
    }

    public interface IVE3_SwimmingController
    {
        bool EnterSwimmingVolume(BoxCollider volume);
        void ExitSwimmingVolume(BoxCollider volume);
    }
}
