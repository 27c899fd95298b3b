// The 2D controllers (side-scroller, top-down) with their ladders, water and SpiderG surfaces,
// on avatars built as a scene holds them and driven by device input.
using System.Collections.Generic;
using TORLERIA;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Base for the 2D controller tests: builds avatars, trigger zones and SpiderG surfaces the way a
/// scene holds them, so each test only lays out colliders and drives keys through InputStandIn.
/// </summary>
public abstract class Controllers2DTest : EngineTest
{
    /// <summary>
    /// Keyboard control paths that the tests set and release through InputStandIn; the controllers
    /// read them through the project's input actions, not directly.
    /// </summary>
    protected const string Right = "<Keyboard>/d", Left = "<Keyboard>/a", Up = "<Keyboard>/w", Down = "<Keyboard>/s";
    protected const string Jump = "<Keyboard>/space", Sprint = "<Keyboard>/leftShift";

    /// <summary>The avatar as its prefab holds it: PlayerInput on the project's actions, the avatar manager
    /// with its role's states (the first, Marche, is the initial one) and actions that change the movement
    /// mode, a 1x1 box and the controller with its Ladder and SpiderG states.</summary>
    protected static T Avatar<T>(Vector2 position, params (string input, TORLERIA_AvatarMovementModeChange mode)[] modeActions) where T : TORLERIA_2DControllerBase
    {
        var go = new GameObject("Avatar");
        go.transform.position = position;
        // Gives the avatar its PlayerInput and returns the action asset that each mode-change
        // entry below looks up by action name.
        var asset = TestScene.Input(go);
        var states = ScriptableObject.CreateInstance<TORLERIA_AvatarStateSet>();
        // Every avatar gets all five states, whatever the test needs: Echelle and Araignee are the
        // ladder and SpiderG states named on the controller below, and Sortie and Rive are what
        // the top-down swimming-exit tests point at.
        foreach (string state in new[] { "Marche", "Echelle", "Araignee", "Sortie", "Rive" }) states.AddState(state);
        var role = ScriptableObject.CreateInstance<TORLERIA_AvatarRole>();
        role.AssignStateSet(states);
        var manager = go.AddComponent<TORLERIA_AvatarManager>();
        UnityHost.Set(manager, "avatarRole", role);
        var actions = new List<PlayerAction>();
        // Each (action name, mode) pair becomes a PlayerAction whose input wraps that action, so
        // pressing the action's binding asks the avatar to switch to that mode; with no pairs the
        // avatar has no mode-change actions at all.
        foreach (var (name, mode) in modeActions)
        {
            var interaction = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
            UnityHost.Set(interaction, "action", InputActionReference.Create(asset.FindAction(name)));
            actions.Add(new PlayerAction { input = interaction, avatarMovementModeChange = mode });
        }
        UnityHost.Set(manager, "playerActions", actions);
        // A default BoxCollider2D is 1x1, so an avatar placed at y 0.5 rests exactly on a ground
        // whose top is y 0.
        go.AddComponent<BoxCollider2D>();
        T controller = go.AddComponent<T>();
        UnityHost.Set(controller, "spiderGAvatarStateName", "Araignee");
        // Only the side-scroller is given the ladder state name; the top-down controller gets the
        // SpiderG one alone.
        if (controller is TORLERIA_2DSideScrollerController) UnityHost.Set(controller, "ladderAvatarStateName", "Echelle");
        return controller;
    }

    protected static void Release(params string[] keys) { foreach (string key in keys) InputStandIn.Release(key); }

    protected static string State(Component avatar) => avatar.GetComponent<TORLERIA_AvatarManager>().CurrentPlayerStateName;

    /// <summary>
    /// Adds the component to the collider's own game object, so a zone, ladder or surface shares
    /// the box that defines its area.
    /// </summary>
    protected static T Add<T>(BoxCollider2D box) where T : Component => box.gameObject.AddComponent<T>();

    /// <summary>Makes a trigger zone offer the avatar's first action on approach, as an interactive element
    /// with a proximity sensor and a rule that turns it Reacting.</summary>
    protected static void OfferOnApproach(BoxCollider2D zone, Component avatar)
    {
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        UnityHost.Set(Add<TORLERIA_InteractiveState>(zone), "reactingInteractionInput", manager.PlayerActions[0].input);
        Add<TORLERIA_ProximitySensor>(zone);
        // Adding the executor is expected to leave a TORLERIA_Rules component on the zone, which
        // GetComponent then finds so that the rule can be added to it.
        Add<TORLERIA_RuleExecutor>(zone).GetComponent<TORLERIA_Rules>().AddRule(new Rule
        {
            triggerRole = manager.AvatarRole, actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, targetState = InteractiveElementStates.Reacting
        });
    }

    protected static TORLERIA_SpiderGSurface2D Surface(BoxCollider2D box, TORLERIA_SpiderGEntryProfile profile)
    {
        var surface = Add<TORLERIA_SpiderGSurface2D>(box);
        // The surface's collider is the same box it sits on, so contact with that box is what
        // counts as touching the surface.
        UnityHost.Set(surface, "surfaceCollider", box);
        UnityHost.Set(surface, "entryProfile", profile);
        return surface;
    }
}

public class Controllers2DSideScrollerTests : Controllers2DTest
{
    /// <summary>
    /// Built fresh for each test by the constructor below, since xUnit makes a new instance for
    /// every fact.
    /// </summary>
    TORLERIA_2DSideScrollerController player;

    public Controllers2DSideScrollerTests()
    {
        UnityHost.Build(() =>
        {
            // A 100-wide, 1-high ground centred at y -0.5, so its top is y 0 and the 1x1 avatar
            // stands at y 0.5.
            TestScene.Box2D("Ground", new Vector2(0f, -0.5f), new Vector2(100f, 1f));
            // Dash switches to ZeroG and Attach switches to Flying; the ZeroG test below presses
            // left Alt and R to reach those modes.
            player = Avatar<TORLERIA_2DSideScrollerController>(new Vector2(0f, 0.5f),
                ("Dash", TORLERIA_AvatarMovementModeChange.ZeroG), ("Attach", TORLERIA_AvatarMovementModeChange.Flying));
            UnityHost.Set(player, "allowFlyingBooster", true);
        });
        // Two frames let the avatar settle on the ground before any test asserts IsGrounded or
        // reads its velocity.
        UnityHost.Frames(2);
    }

    /// <summary>
    /// Holds Jump for exactly heldFrames frames, because the release is checked before each frame
    /// runs, then watches 100 frames in all and returns the highest y reached, counted from the
    /// world origin and not from the 0.5 resting height.
    /// </summary>
    float PeakAfterJump(int heldFrames)
    {
        float peak = 0f;
        InputStandIn.Set(Jump, 1f);
        for (int frame = 0; frame < 100; frame++)
        {
            if (frame == heldFrames) InputStandIn.Release(Jump);
            UnityHost.Frame();
            peak = Mathf.Max(peak, player.transform.position.y);
        }
        return peak;
    }

    [Fact]
    public void RunsSprintsJumpsFlipsAndLands()
    {
        var landings = new List<Vector2>();
        player.OnLand += v => landings.Add(v);
        Assert.True(player.IsGrounded());

        TestScene.Hold(Right, 10);
        // Walking speed is 7; after 10 frames the avatar has moved only 1.2 to 1.5 units, so the
        // test allows room for the controller's acceleration and does not check the exact value.
        Assert.Equal(7f, player.GetVelocity2D().x, 3);
        Assert.InRange(player.transform.position.x, 1.2f, 1.5f);
        Assert.Equal(0.5f, player.transform.position.y, 2);

        InputStandIn.Set(Sprint, 1f);
        TestScene.Hold(Left, 5);
        InputStandIn.Release(Sprint);
        // Sprinting gives 10.5 units per second, which is 7 x 1.5.
        Assert.Equal(-10.5f, player.GetVelocity2D().x, 3);
        Assert.Equal(Vector2.left, player.GetFacingDirection2D());
        // Facing left turns the transform 180 degrees about y instead of flipping its scale.
        Assert.Equal(180f, player.transform.eulerAngles.y, 1);
        // Two idle frames let the horizontal motion settle before the jumps start.
        UnityHost.Frames(2);

        // A 2-frame tap must peak at least 0.5 below a 30-frame hold, so jump height depends on
        // how long Jump is held, and even the tap must rise above 1.2.
        float low = PeakAfterJump(2), high = PeakAfterJump(30);
        Assert.InRange(low, 1.2f, high - 0.5f);
        // One landing is raised per jump. The second comes from the higher jump and reports a y
        // below -5.
        Assert.Equal(2, landings.Count);
        Assert.True(landings[1].y < -5f);
        Assert.Equal(0.5f, player.transform.position.y, 2);
    }

    [Fact]
    public void ZeroGDriftsAndFlyingSteersWithBooster()
    {
        TestScene.Press("<Keyboard>/leftAlt");
        // Left Alt is the binding of the Dash action, which the constructor maps to ZeroG.
        Assert.Equal(TORLERIA_MovementMode.ZeroG, player.CurrentMovementMode);
        TestScene.Hold(Up, 40);
        Assert.Equal(7f, player.GetVelocity2D().y, 3);
        UnityHost.Frames(10);
        // Ten frames after Up is released the vertical speed has fallen only from 7 to 6.2, so in
        // ZeroG the avatar keeps drifting instead of stopping.
        Assert.Equal(6.2f, player.GetVelocity2D().y, 2);
        Assert.True(player.transform.position.y > 3f);

        TestScene.Press("<Keyboard>/r");
        Assert.Equal(TORLERIA_MovementMode.Flying, player.CurrentMovementMode);
        // Flying is steered with the arrow keys, and the expected velocity is exactly (8, 0).
        TestScene.Hold("<Keyboard>/rightArrow", 40);
        Assert.Equal(new Vector2(8f, 0f), player.GetVelocity2D());
        // F stays held while Up is held, and the Up velocity rises to 12 against 8 without it; the
        // booster is allowed by the constructor.
        InputStandIn.Set("<Keyboard>/f", 1f);
        TestScene.Hold("<Keyboard>/upArrow", 40);
        Assert.Equal(new Vector2(0f, 12f), player.GetVelocity2D());
        // Facing stays right while flying straight up, so vertical movement alone does not turn
        // the avatar.
        Assert.Equal(Vector2.right, player.GetFacingDirection2D());
    }
}

public class Controllers2DSwimmingTests : Controllers2DTest
{
    [Fact]
    public void SwimsStrokesAndJumpsOutAtTheTop()
    {
        TORLERIA_2DSideScrollerController player = null;
        UnityHost.Build(() =>
        {
            TestScene.Box2D("Ground", new Vector2(0f, -0.5f), new Vector2(100f, 1f));
            // The water spans x -10..10 and y 0..4, and the avatar starts at y 6 above it, so it
            // falls into the water.
            Add<TORLERIA_WaterVolume2D>(TestScene.Box2D("Water", new Vector2(0f, 2f), new Vector2(20f, 4f), true));
            player = Avatar<TORLERIA_2DSideScrollerController>(new Vector2(0f, 6f));
        });
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));
        UnityHost.Frames(5);
        // Five frames after entering, the avatar sinks at a steady -4.
        Assert.Equal(-4f, player.GetVelocity2D().y, 3);
        UnityHost.Frames(60);
        // It keeps sinking until it rests on the ground at y 0.5, still inside the water.
        Assert.Equal(0.5f, player.transform.position.y, 2);

        InputStandIn.Set(Sprint, 1f);
        TestScene.Hold(Right, 40);
        // A sprint swim reaches 7.5.
        Assert.Equal(7.5f, player.GetVelocity2D().x, 3);
        Release(Sprint);

        TestScene.Press(Jump);
        // A jump under water gives the expected speed of 6 less 0.16 after the press frame. A
        // second press while falling gives another push, and the avatar then settles between y 3.2
        // and 4, at the top of the 4-high water.
        Assert.Equal(6f - 0.16f, player.GetVelocity2D().y, 3);
        Assert.True(UnityHost.RunUntil(() => player.GetVelocity2D().y < 0f && player.transform.position.y > 2f));
        TestScene.Press(Jump);
        Assert.True(UnityHost.RunUntil(() => player.GetVelocity2D().y < 0f));
        Assert.True(UnityHost.RunUntil(() => player.transform.position.y < 4f));
        Assert.InRange(player.transform.position.y, 3.2f, 4f);
        TestScene.Press(Jump);
        // Pressed from that height the jump gives the expected speed of 8 less 0.16, and the
        // avatar leaves the water into StandardG above y 4.5.
        Assert.Equal(8f - 0.16f, player.GetVelocity2D().y, 3);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.StandardG, 20));
        Assert.True(player.transform.position.y > 4.5f);
    }
}

public class Controllers2DWaterVolumeTests : Controllers2DTest
{
    [Fact]
    public void TheAvatarLeavesTheWaterWithItsLastCollider()
    {
        TORLERIA_2DSideScrollerController player = null;
        UnityHost.Build(() =>
        {
            TestScene.Box2D("Ground", new Vector2(0f, -0.5f), new Vector2(100f, 1f));
            Add<TORLERIA_WaterVolume2D>(TestScene.Box2D("Water", new Vector2(0f, 2f), new Vector2(20f, 4f), true));
            // The avatar box spans x 7.5..8.5 at ground level, inside water that ends at x 10. The
            // child "Tail" keeps its world position at x 7, so it trails one unit behind and spans
            // 6.5..7.5.
            player = Avatar<TORLERIA_2DSideScrollerController>(new Vector2(8f, 0.5f));
            TestScene.Box2D("Tail", new Vector2(7f, 0.5f), new Vector2(1f, 1f)).transform.SetParent(player.transform, true);
        });
        InputStandIn.Set(Right, 1f);
        // At x 11 the avatar's own box has left the water, since its left edge is at 10.5, but the
        // tail spans 9.5..10.5 and still overlaps, so the mode must stay Swimming.
        Assert.True(UnityHost.RunUntil(() => player.transform.position.x > 11f, 200));
        Assert.Equal(TORLERIA_MovementMode.Swimming, player.CurrentMovementMode);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.StandardG, 30));
        // Swimming ends only when the tail's left edge passes 10, that is when the avatar's x
        // passes 11, and the test expects this to happen between 11.5 and 11.7.
        Assert.InRange(player.transform.position.x, 11.5f, 11.7f);
    }
}

public class Controllers2DLadderTests : Controllers2DTest
{
    TORLERIA_2DSideScrollerController player;
    TORLERIA_Ladder2D ladder;

    /// <summary>
    /// Lays out the ladder as a 1x4 trigger spanning x 2.5..3.5 and y 0..4, with a bottom point at
    /// y 0.5 and a top point at y 4.5. A ParAction ladder is also made to offer the avatar's Attach
    /// action, which is its only mode-change action here.
    /// </summary>
    void Build(TORLERIA_LadderEntryProfile profile) => UnityHost.Build(() =>
    {
        TestScene.Box2D("Ground", new Vector2(0f, -0.5f), new Vector2(100f, 1f));
        BoxCollider2D box = TestScene.Box2D("Ladder", new Vector2(3f, 2f), new Vector2(1f, 4f), true);
        ladder = Add<TORLERIA_Ladder2D>(box);
        UnityHost.Set(ladder, "bottom", Child(box, "Bottom", new Vector2(3f, 0.5f)));
        UnityHost.Set(ladder, "top", Child(box, "Top", new Vector2(3f, 4.5f)));
        UnityHost.Set(ladder, "entryProfile", profile);
        player = Avatar<TORLERIA_2DSideScrollerController>(new Vector2(0f, 0.5f), ("Attach", TORLERIA_AvatarMovementModeChange.Ladder));
        if (profile == TORLERIA_LadderEntryProfile.ParAction) OfferOnApproach(box, player);
    });

    /// <summary>
    /// The world position is set after parenting, so the point given is where the child ends up
    /// whatever the parent's transform is.
    /// </summary>
    static Transform Child(Component parent, string name, Vector2 position)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent.transform, false);
        t.position = position;
        return t;
    }

    [Fact]
    public void GrabsOnContactClimbsAndJumpsOffWhereMoveAims()
    {
        Build(TORLERIA_LadderEntryProfile.AuContact);
        InputStandIn.Set(Right, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Ladder, 50));
        Release(Right);
        Assert.Equal("Echelle", State(player));
        TestScene.Hold(Up, 40);
        // Climbing centres the avatar on the ladder's x of 3; 40 frames of Up bring it to between
        // y 2.6 and 2.9.
        Assert.Equal(3f, player.transform.position.x, 2);
        Assert.InRange(player.transform.position.y, 2.6f, 2.9f);

        InputStandIn.Set(Left, 1f);
        // With Left held, the jump leaves the ladder moving left at 6 units per second and facing
        // left, and the avatar state goes back to Marche.
        TestScene.Press(Jump);
        Release(Left);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        Assert.Equal("Marche", State(player));
        Assert.Equal(-6f, player.GetVelocity2D().x, 3);
        Assert.Equal(Vector2.left, player.GetFacingDirection2D());
    }

    [Fact]
    public void LeavesAtTheTopAndWaitsBeforeGrabbingAgain()
    {
        Build(TORLERIA_LadderEntryProfile.AuContact);
        InputStandIn.Set(Right, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Ladder, 50));
        Release(Right);
        InputStandIn.Set(Up, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode != TORLERIA_MovementMode.Ladder, 200));
        Release(Up);
        // The climb ends at the top point, y 4.5, with about 3 units per second of upward speed
        // still carried.
        Assert.InRange(player.transform.position.y, 4.5f, 4.6f);
        Assert.Equal(3f, player.GetVelocity2D().y, 1);
        // It falls back through the ladder within the re-entry delay and lands at its foot.
        UnityHost.Frames(60);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        Assert.Equal(0.5f, player.transform.position.y, 2);
        // The avatar walks left off the ladder and then back right, and it is grabbed again on
        // contact.
        TestScene.Hold(Left, 20);
        InputStandIn.Set(Right, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Ladder, 50));
    }

    [Fact]
    public void WaterOverTheLadderTakesTheClimberOffIt()
    {
        Build(TORLERIA_LadderEntryProfile.AuContact);
        // This water spans y 3..5, so it covers the upper part of the ladder that the climb passes
        // through.
        UnityHost.Build(() => Add<TORLERIA_WaterVolume2D>(TestScene.Box2D("Water", new Vector2(3f, 4f), new Vector2(4f, 2f), true)));
        InputStandIn.Set(Right, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Ladder, 50));
        Release(Right);
        InputStandIn.Set(Up, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));
        Release(Up);
        // Entering the water changes the mode to Swimming, puts the state back to Marche and
        // clears the current ladder.
        Assert.Equal("Marche", State(player));
        Assert.Null(player.CurrentLadder2D);
    }

    [Fact]
    public void AnActionLadderIsGrabbedByTheActionOnly()
    {
        Build(TORLERIA_LadderEntryProfile.ParAction);
        TestScene.Hold(Right, 20);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        // Twenty frames of walking take the avatar into the ladder's zone without grabbing it.
        Assert.InRange(player.transform.position.x, 2.2f, 3.8f);
        TestScene.Press("<Keyboard>/r");
        Assert.Equal(TORLERIA_MovementMode.Ladder, player.CurrentMovementMode);
        // The avatar is already at the ladder's bottom height, so five frames of Down are expected
        // to take it off the ladder.
        TestScene.Hold(Down, 5);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
    }
}

public class Controllers2DSpiderGTests : Controllers2DTest
{
    TORLERIA_2DSideScrollerController player;
    TORLERIA_SpiderGSurface2D wall;

    /// <summary>
    /// The wall is a solid 1x4 box spanning x 2.5..3.5 and y 0..4. The configure callback runs
    /// before the avatar exists. A ParAction wall also gets a 2x5 trigger zone, parented to it,
    /// that offers the Attach action.
    /// </summary>
    void Build(TORLERIA_SpiderGEntryProfile profile = TORLERIA_SpiderGEntryProfile.AuContact, System.Action<TORLERIA_SpiderGSurface2D> configure = null) => UnityHost.Build(() =>
    {
        TestScene.Box2D("Ground", new Vector2(0f, -0.5f), new Vector2(100f, 1f));
        wall = Surface(TestScene.Box2D("Wall", new Vector2(3f, 2f), new Vector2(1f, 4f)), profile);
        configure?.Invoke(wall);
        player = Avatar<TORLERIA_2DSideScrollerController>(new Vector2(0f, 0.5f), ("Attach", TORLERIA_AvatarMovementModeChange.SpiderG));
        if (profile != TORLERIA_SpiderGEntryProfile.ParAction) return;
        BoxCollider2D zone = TestScene.Box2D("Zone", new Vector2(3f, 2f), new Vector2(2f, 5f), true);
        zone.transform.SetParent(wall.transform, true);
        OfferOnApproach(zone, player);
    });

    [Fact]
    public void ClimbsTheWallRoundsItsCornerAndJumpsOff()
    {
        Build();
        InputStandIn.Set(Right, 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 50));
        Assert.Equal("Araignee", State(player));
        // On a wall the avatar faces into the surface; here it walks right into the wall, so it
        // faces right.
        Assert.Equal(Vector2.right, player.GetFacingDirection2D());

        InputStandIn.Set(Up, 1f);
        UnityHost.Frames(20);
        // While climbing, the avatar keeps x 2, its half-width away from the wall's face at 2.5.
        Assert.Equal(2f, player.transform.position.x, 2);
        Assert.True(player.transform.position.y > 1.5f);
        // A facing whose y drops below -0.99 means the avatar has rounded the top corner and now
        // faces down onto the top.
        Assert.True(UnityHost.RunUntil(() => player.GetFacingDirection2D().y < -0.99f, 100));
        UnityHost.Frames(5);
        Release(Up, Right);
        // It rests on top of the wall: the wall's top at 4 plus half its 1-unit height gives y
        // 4.5, and its x stays over the wall.
        Assert.Equal(4.5f, player.transform.position.y, 2);
        Assert.InRange(player.transform.position.x, 2.5f, 3.5f);

        TestScene.Press(Jump);
        // Jumping off always returns to StandardG and Marche, here with more than 4 units per
        // second of upward speed.
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        Assert.Equal("Marche", State(player));
        Assert.True(player.GetVelocity2D().y > 4f);
        // It lands back on the top, which takes it again once the re-entry delay is over.
        UnityHost.Frames(10);
        // For the first 10 frames the landing on top does not re-attach the avatar; it attaches
        // within the next 10, facing straight down.
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 10));
        Assert.Equal(new Vector2(0f, -1f), player.GetFacingDirection2D());
    }

    [Fact]
    public void AnActionSurfaceIsTakenByTheActionWhileTouched()
    {
        Build(TORLERIA_SpiderGEntryProfile.ParAction);
        InputStandIn.Set(Right, 1f);
        UnityHost.Frames(30);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        // Without the action the avatar only pushes against the wall, held at x 2.
        Assert.Equal(2f, player.transform.position.x, 2);
        TestScene.Press("<Keyboard>/r");
        Assert.Equal(TORLERIA_MovementMode.SpiderG, player.CurrentMovementMode);
    }

    [Fact]
    public void AConfiguredFaceOnlyTakesContactsWithinItsTolerance()
    {
        Build(TORLERIA_SpiderGEntryProfile.AuContact, surface =>
        {
            // FaceConfiguree with a local normal of up means only contacts with the top face may
            // be taken, so the side contact made by walking right is refused.
            UnityHost.Set(surface, "traversalMode", TORLERIA_SpiderGTraversalMode.FaceConfiguree);
            UnityHost.Set(surface, "allowedLocalNormal", Vector2.up);
        });
        TestScene.Hold(Right, 30);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        // (0.1, 1) leans about 5.7 degrees from up and (0.2, 1) about 11.3 degrees, so the
        // tolerance lies between the two.
        Assert.True(wall.IsNormalAllowed(new Vector2(0.1f, 1f)));
        Assert.False(wall.IsNormalAllowed(new Vector2(0.2f, 1f)));
    }
}

public class Controllers2DTopDownTests : Controllers2DTest
{
    TORLERIA_2DTopDownController player;

    [Fact]
    public void MovesEightWaysSprintsAndTurnsTowardItsMovement()
    {
        // There is no ground here: the top-down avatar is placed at the origin with nothing under
        // it.
        UnityHost.Build(() => player = Avatar<TORLERIA_2DTopDownController>(Vector2.zero));
        UnityHost.Frame();
        InputStandIn.Set(Up, 1f);
        InputStandIn.Set(Right, 1f);
        UnityHost.Frame();
        // Right and Up together are scaled to unit length, so each axis gets 7 x 0.7071.
        Assert.Equal(7f * 0.7071f, player.GetVelocity2D().x, 3);
        Assert.Equal(7f * 0.7071f, player.GetVelocity2D().y, 3);
        // The avatar turns about z toward its movement, reaching 14.4 degrees after one frame and
        // the full 45 after five more.
        Assert.Equal(14.4f, player.transform.eulerAngles.z, 2);
        UnityHost.Frames(5);
        Assert.Equal(45f, player.transform.eulerAngles.z, 2);

        Release(Up);
        InputStandIn.Set(Sprint, 1f);
        UnityHost.Frames(10);
        // Sprinting right gives 10.5, which is 7 x 1.5, and the avatar turns back to 0 degrees.
        Assert.Equal(new Vector2(10.5f, 0f), player.GetVelocity2D());
        Assert.Equal(0f, player.transform.eulerAngles.z, 2);
        Release(Right, Sprint);
        UnityHost.Frame();
        // With no input the velocity is zero after one frame, while the facing keeps its last
        // direction.
        Assert.Equal(Vector2.zero, player.GetVelocity2D());
        Assert.Equal(Vector2.right, player.GetFacingDirection2D());
    }
}

public class Controllers2DTopDownSpiderGTests : Controllers2DTest
{
    /// <summary>
    /// Attach and Dash are the keys that the tests expect to trigger the Attach and Dash actions; X
    /// is expected to take the avatar off the surface.
    /// </summary>
    const string Attach = "<Keyboard>/r", Detach = "<Keyboard>/x", Dash = "<Keyboard>/leftAlt";
    TORLERIA_2DTopDownController player;

    [Fact]
    public void AttachesByActionCrawlsAndDetachesWithAReattachDelay()
    {
        UnityHost.Build(() =>
        {
            // The wall spans x 2.5..3.5 and y -2..2 and only accepts the avatar through the
            // action.
            Surface(TestScene.Box2D("Wall", new Vector2(3f, 0f), new Vector2(1f, 4f)), TORLERIA_SpiderGEntryProfile.ParAction);
            player = Avatar<TORLERIA_2DTopDownController>(Vector2.zero);
        });
        InputStandIn.Set(Right, 1f);
        UnityHost.Frames(30);
        Assert.Equal(2f, player.transform.position.x, 2);
        TestScene.Press(Attach);
        Assert.Equal(TORLERIA_MovementMode.SpiderG, player.CurrentMovementMode);
        Assert.Equal("Araignee", State(player));
        Release(Right);

        TestScene.Hold(Up, 10);
        // Crawling up for 10 frames moves the avatar to y 1 while it keeps facing the wall.
        Assert.Equal(1f, player.transform.position.y, 2);
        Assert.Equal(Vector2.right, player.GetFacingDirection2D());

        InputStandIn.Set(Right, 1f);
        // Right is still held when the avatar detaches, so it stays against the wall for the
        // re-attach tries.
        TestScene.Press(Detach);
        Assert.Equal(TORLERIA_MovementMode.Standard, player.CurrentMovementMode);
        Assert.Equal("Marche", State(player));
        // Pressing Attach again at once fails within the re-attach delay; after 10 frames the same
        // press works.
        TestScene.Press(Attach);
        Assert.Equal(TORLERIA_MovementMode.Standard, player.CurrentMovementMode);
        UnityHost.Frames(10);
        TestScene.Press(Attach);
        Assert.Equal(TORLERIA_MovementMode.SpiderG, player.CurrentMovementMode);
    }

    [Fact]
    public void SwimsDashesAndSlidesOutOnTheShore()
    {
        UnityHost.Build(() =>
        {
            Add<TORLERIA_WaterVolume2D>(TestScene.Box2D("Water", Vector2.zero, new Vector2(10f, 10f), true));
            // The shore is a trigger on layer 8, spanning x 5..7 just past the water's edge at 5.
            // The exit mask 1 << 8 selects that layer alone.
            TestScene.Box2D("Shore", new Vector2(6f, 0f), new Vector2(2f, 10f), true).gameObject.layer = 8;
            player = Avatar<TORLERIA_2DTopDownController>(Vector2.zero);
            UnityHost.Set(player, "swimmingExitLayers", (LayerMask)(1 << 8));
            UnityHost.Set(player, "swimmingExitCinematicStateName", "Sortie");
            UnityHost.Set(player, "swimmingExitTargetStateName", "Rive");
        });
        UnityHost.Frame();
        Assert.Equal(TORLERIA_MovementMode.Swimming, player.CurrentMovementMode);
        InputStandIn.Set(Right, 1f);
        UnityHost.Frames(20);
        // Swimming speed is 3.2; Dash sets it to 9, and after 10 frames it has fallen back to
        // between 4 and 8.9.
        Assert.Equal(3.2f, player.GetVelocity2D().x, 3);
        TestScene.Press(Dash);
        Assert.Equal(9f, player.GetVelocity2D().x, 3);
        UnityHost.Frames(10);
        Assert.InRange(player.GetVelocity2D().x, 4f, 8.9f);

        // Reaching the shore plays the Sortie state first and then Rive.
        Assert.True(UnityHost.RunUntil(() => State(player) == "Sortie", 100));
        float start = player.transform.position.x;
        Assert.True(UnityHost.RunUntil(() => State(player) == "Rive", 30));
        Release(Right);
        Assert.Equal(TORLERIA_MovementMode.Standard, player.CurrentMovementMode);
        // The slide moves the avatar exactly 1 unit right of where Sortie began, ends in Standard
        // mode, and the avatar stays in Standard.
        Assert.Equal(start + 1f, player.transform.position.x, 2);
        UnityHost.Frames(3);
        Assert.Equal(TORLERIA_MovementMode.Standard, player.CurrentMovementMode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnInterruptedSlideOutGivesTheBodyItsCollidersBack(bool forcedToStandard)
    {
        UnityHost.Build(() =>
        {
            // A narrow bank, then a pool that the slide reaches; the avatar also has a trigger.
            Add<TORLERIA_WaterVolume2D>(TestScene.Box2D("Water", Vector2.zero, new Vector2(10f, 10f), true));
            // The bank spans only x 5..5.6 and the pool x 5.8..10.2, so a 1-unit slide from the
            // water's edge ends up in the pool.
            TestScene.Box2D("Shore", new Vector2(5.3f, 0f), new Vector2(0.6f, 10f), true).gameObject.layer = 8;
            Add<TORLERIA_WaterVolume2D>(TestScene.Box2D("Pool", new Vector2(8f, 0f), new Vector2(4.4f, 10f), true));
            player = Avatar<TORLERIA_2DTopDownController>(Vector2.zero);
            // The child trigger "Sensor" gives the avatar a second collider besides its own box.
            TestScene.Box2D("Sensor", Vector2.zero, new Vector2(1f, 1f), true).transform.SetParent(player.transform, true);
            UnityHost.Set(player, "swimmingExitLayers", (LayerMask)(1 << 8));
            UnityHost.Set(player, "swimmingExitCinematicStateName", "Sortie");
            UnityHost.Set(player, "swimmingExitTargetStateName", "Rive");
        });
        InputStandIn.Set(Right, 1f);
        // Forced to Standard as the slide starts, or slid into the pool, which cancels the slide; the bank starts another.
        Assert.True(UnityHost.RunUntil(() => State(player) == (forcedToStandard ? "Sortie" : "Rive"), 100));
        // While Sortie plays, forcing Standard must be accepted, and it interrupts the slide.
        if (forcedToStandard) Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.Standard));
        Release(Right);
        // Whichever way the slide was cut short, the avatar's own box must be enabled again and
        // its body Dynamic again.
        Assert.True(player.GetComponent<BoxCollider2D>().enabled);
        Assert.Equal(RigidbodyType2D.Dynamic, player.GetComponent<Rigidbody2D>().bodyType);
    }
}
