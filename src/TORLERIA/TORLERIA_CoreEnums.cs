// Emplacement : Assets/_Workspace/_VerySimpleFramework/TORLERIA_Framework/Scripts/Core/TORLERIA_CoreEnums.cs
using System;

namespace TORLERIA
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so Loop is 0 and is the default
    /// for any unassigned field of this type; inserting or reordering members shifts the numbers
    /// stored for later ones.
    /// </summary>
    public enum TORLERIA_PatrolTraversalMode
    {
        Loop,
        PingPong,
        Once,
        Random
    }

    /// <summary>
    /// AuContact is 0 and is therefore the default value.
    /// </summary>
    public enum TORLERIA_SpiderGEntryProfile
    {
        AuContact,
        ParAction
    }

    public enum TORLERIA_SpiderGTraversalMode
    {
        SurfaceEntiere,
        FaceConfiguree
    }

    public enum TORLERIA_ThirdPersonMode
    {
        VelocityFreeCamera,
        VelocityCameraAutoAlign,
        CameraDirection
    }

    public enum TORLERIA_VisualFacingMode
    {
        MovementVelocity,
        CameraDirection,
        TargetTransform
    }

    /// <summary>
    /// Add is 0 and Empty is 4; casting an integer outside 0 to 4 still compiles and gives an
    /// unnamed value.
    /// </summary>
    public enum TORLERIA_ResourceModificationMode
    {
        Add,
        Remove,
        Set,
        Fill,
        Empty
    }

    public enum TORLERIA_ResourceTextFormat
    {
        Current,
        CurrentSlashMax,
        Percent
    }

    /// <summary>
    /// Stopped is 0, so a zero-initialized state reads as Stopped.
    /// </summary>
    public enum TORLERIA_TimerState
    {
        Stopped,
        Playing,
        Paused,
        GoalReached
    }

    public enum TORLERIA_TimerMode
    {
        Stopwatch,
        Countdown
    }

    public enum TORLERIA_TimerTextFormat
    {
        Seconds,
        SecondsWithDecimals,
        MinutesSeconds,
        HoursMinutesSeconds
    }

    /// <summary>
    /// SpawnPointForward is 0 and is the default.
    /// </summary>
    public enum TORLERIA_SpawnDirectionMode
    {
        SpawnPointForward,
        OwnerForward,
        WorldDirection,
        LocalDirection
    }

    public enum TORLERIA_TextDisplayMode
    {
        Instant,
        Progressive
    }

    public enum TORLERIA_TextAdvanceMode
    {
        Manual,
        Delayed,
        InputAction
    }

    public enum TORLERIA_TextCharacterMode
    {
        /// <summary>
        /// PasDeChangement is 0, the default for an unset value of this type.
        /// </summary>
        PasDeChangement,
        AucunPersonnage,
        Personnage
    }
}
