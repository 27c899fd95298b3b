/*
 * Defines shared enumerations for interactive element states, game state, input devices, movement
 * modes and actions, avatar rule targeting, ladders and patrol agents. Several enums repeat the
 * same movement-mode names for different controller types but give them different numbers.
 * TORLERIA_MovementMode begins with Standard, and TORLERIA_AvatarMovementModeChange begins with None and
 * orders the modes differently, so values match only by name and cannot be cast between these
 * enums by number.
 */
namespace TORLERIA
{
    /// <summary>
    /// None is declared last (value 3), so the default value of this enum is Idle, not None.
    /// </summary>
    public enum InteractiveElementStates
    {
        Idle,
        Reacting,
        Completed,
        None
    }

    public enum PlayerActionStateTarget
    {
        Avatar,
        UIManager,
        GameManager
    }

    public enum PlayerInputTransitionExitMode
    {
        Aucun,
        ApresDelai,
        AuRelachement
    }

    /// <summary>
    /// Declaring AucunChangement first shifts every other member one above its TORLERIA_GameState
    /// counterpart; for example, Gameplay is 1 here and 0 there.
    /// </summary>
    [System.Serializable]
    public enum PlayerStateGameStateChange
    {
        AucunChangement,
        Gameplay,
        Pause,
        Loading,
        GameOver
    }

    public enum RuleActor
    {
        Avatar,
        Joueur,
        Curseur
    }

    public enum TriggerKind
    {
        Regarde,
        DetourneLeRegard,
        SApproche,
        SEloigne,
        Survole,
        NeSurvolePlus,
        CliqueSur,
        AppuieSur
    }

    /// <summary>
    /// Its members are the same, in the same order, as TORLERIA_3DMovementMode.
    /// </summary>
    public enum TORLERIA_2DSideScrollerMovementMode
    {
        StandardG,
        ZeroG,
        Flying,
        Swimming,
        Ladder,
        SpiderG
    }

    public enum TORLERIA_2DTopDownMovementMode
    {
        Standard,
        SpiderG,
        Swimming
    }

    public enum TORLERIA_3DMovementMode
    {
        StandardG,
        ZeroG,
        Flying,
        Swimming,
        Ladder,
        SpiderG
    }

    public enum TORLERIA_AvatarMovementModeChange
    {
        None,
        StandardG,
        ZeroG,
        Flying,
        Swimming,
        Ladder,
        SpiderG
    }

    public enum TORLERIA_AvatarRuleDirection
    {
        OriginForward,
        OriginRight,
        OriginUp,
        MainCameraForward
    }

    public enum TORLERIA_AvatarRuleOrigin
    {
        Avatar,
        MainCamera,
        CustomTransform
    }

    public enum TORLERIA_AvatarRuleTargetSource
    {
        NoTarget,
        ProximityTarget,
        GazeTarget,
        CursorTarget,
        DirectionalAction
    }

    public enum TORLERIA_ControllerType
    {
        FPV,
        TPV,
        SideScroller2D,
        SideScroller3D,
        TopDown2D,
        TopDown3D
    }

    public enum TORLERIA_DeviceType
    {
        KeyboardMouse,
        Gamepad
    }

    public enum TORLERIA_GameDimension
    {
        TroisD,
        DeuxD
    }

    public enum TORLERIA_GameState
    {
        Gameplay,
        Pause,
        Loading,
        GameOver
    }

    /// <summary>
    /// Gives finer detail than TORLERIA_DeviceType, which has only two members.
    /// </summary>
    public enum TORLERIA_InputDevice
    {
        KeyboardMouse,
        GenericGamepad,
        Xbox,
        PlayStation4,
        PlayStation5,
        Switch
    }

    public enum TORLERIA_Ladder2DView
    {
        DeProfil,
        FaceAuJoueur
    }

    public enum TORLERIA_LadderAccessMode
    {
        FrontOnly,
        BothSides
    }

    public enum TORLERIA_LadderEntryProfile
    {
        AuContact,
        ParAction
    }

    /// <summary>
    /// Each member is a single bit, so members combine with bitwise OR. For example, Jump |
    /// DoubleJump equals 16 + 32 = 48, and None (0) means no action. The highest bit, 1 &lt;&lt;
    /// 21, fits in the default int backing type.
    /// </summary>
    [System.Flags]
    public enum TORLERIA_MovementAction
    {
        None = 0,
        Move = 1 << 0,
        Look = 1 << 1,
        Walk = 1 << 2,
        Sprint = 1 << 3,
        Jump = 1 << 4,
        DoubleJump = 1 << 5,
        Crouch = 1 << 6,
        Prone = 1 << 7,
        Dash = 1 << 8,
        Dodge = 1 << 9,
        Slide = 1 << 10,
        WallJump = 1 << 11,
        Mantle = 1 << 12,
        Ascend = 1 << 13,
        Descend = 1 << 14,
        Attach = 1 << 15,
        Detach = 1 << 16,
        Booster = 1 << 17,
        Rolling = 1 << 18,
        Throttle = 1 << 19,
        Steer = 1 << 20,
        Rudder = 1 << 21
    }

    /// <summary>
    /// Standard is first, so it is the default value, and StandardG is 1.
    /// </summary>
    public enum TORLERIA_MovementMode
    {
        Standard,
        StandardG,
        ZeroG,
        SpiderG,
        Ladder,
        Swimming,
        Flying
    }

    /// <summary>
    /// Stopped is first, so it is the default value of this state.
    /// </summary>
    public enum TORLERIA_PatrolAgentState
    {
        Stopped,
        Moving,
        Waiting,
        Paused
    }

    public enum TORLERIA_PatrolMovementMode
    {
        DirectToWaypoint,
        ForwardSteering
    }

    public enum TORLERIA_PatrolOrientationMode
    {
        KeepRotation,
        FaceMovement
    }

    public enum TORLERIA_PatrolSpeedMode
    {
        Constant,
        Accelerated
    }
}
