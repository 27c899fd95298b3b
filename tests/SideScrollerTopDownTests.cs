// The 3D side-scroller and 3D top-down controllers and their movement modes.
using TORLERIA;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>Small scene builder: an avatar as a scene holds it, a role, a trigger zone, a camera, a SpiderG wall.</summary>
static class ScrollerTopDownScene
{
    /// <summary>A test role, whose states are Explore (initial), Climb, Spider and Land.</summary>
    public static TORLERIA_AvatarRole NewRole()
    {
        // The four states go into the list in this order. The tests read Explore back after the
        // avatar leaves a ladder or a SpiderG wall, and they name Climb, Spider and Land through
        // controller fields.
        var states = ScriptableObject.CreateInstance<TORLERIA_AvatarStateSet>();
        UnityHost.Set(states, "states", new System.Collections.Generic.List<PlayerStateConfiguration>
        {
            new PlayerStateConfiguration { stateName = "Explore" },
            new PlayerStateConfiguration { stateName = "Climb" },
            new PlayerStateConfiguration { stateName = "Spider" },
            new PlayerStateConfiguration { stateName = "Land" },
        });
        var role = ScriptableObject.CreateInstance<TORLERIA_AvatarRole>();
        UnityHost.Set(role, "stateSet", states);
        return role;
    }

    /// <summary>With a role: an avatar manager on it, and one global player action per (key action, mode change).</summary>
    public static T Build<T>(Vector3 position, TORLERIA_AvatarRole role = null, params (string action, TORLERIA_AvatarMovementModeChange mode)[] actions)
        where T : TORLERIA_3DWalkerController
    {
        // The lambda below captures this variable and only it assigns it, so the method returns
        // the component created inside UnityHost.Build.
        T controller = null;
        UnityHost.Build(() =>
        {
            var go = new GameObject("Avatar");
            go.transform.position = position;
            // A 1 x 2 x 1 box gives a half-height of 1. On ground whose top is at y 0, the centre
            // therefore rests at y 1, which is why most landing asserts here expect 0.9 to 1.1.
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            // The actions for PlayerActions are looked up in this one asset instance, and the same
            // instance is handed to TestScene.Input.
            var asset = new TORLERIA_InputActions().asset;
            // Without a role, no manager is added and any action pairs are ignored. The plain
            // walking tests run this way.
            if (role != null)
            {
                var avatar = go.AddComponent<TORLERIA_AvatarManager>();
                UnityHost.Set(avatar, "avatarRole", role);
                // Each pair becomes a PlayerAction whose input wraps the named action of the
                // asset. Tests later take PlayerActions[0], so the first pair given is the one
                // they offer to elements.
                foreach (var (action, mode) in actions)
                    avatar.PlayerActions.Add(new PlayerAction { input = Input(asset.FindAction(action)), avatarMovementModeChange = mode });
            }
            controller = go.AddComponent<T>();
            TestScene.Input(go, asset);
        });
        return controller;
    }

    public static TORLERIA_InteractionInput Input(InputAction action)
    {
        // Wraps one input action in a fresh TORLERIA_InteractionInput, set through an
        // InputActionReference.
        var input = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        UnityHost.Set(input, "action", InputActionReference.Create(action));
        return input;
    }

    /// <summary>A trigger zone with rules for the role.</summary>
    public static GameObject Zone(TORLERIA_AvatarRole role, Vector3 position, Vector3 size, params Rule[] rules)
    {
        var zone = TestScene.Box("Zone", position, size, true).gameObject;
        zone.AddComponent<TORLERIA_ProximitySensor>();
        // The rules passed in are changed in place, so each carries this role as triggerRole. A
        // Rule object reused for another zone would keep the last role set.
        foreach (var rule in rules) rule.triggerRole = role;
        // The rules component is read from the zone right after the executor is added. Its rules
        // field receives a new list copied from the array.
        UnityHost.Set(zone.AddComponent<TORLERIA_RuleExecutor>().GetComponent<TORLERIA_Rules>(), "rules", new System.Collections.Generic.List<Rule>(rules));
        return zone;
    }

    public static Transform Camera(Quaternion rotation)
    {
        // Camera.main looks up the MainCamera tag. The tests set the screen axes through this
        // rotation: for example, Euler(90, 0, 0) looks straight down, so screen up becomes world
        // +z.
        var go = new GameObject("Camera") { tag = "MainCamera" };
        go.transform.rotation = rotation;
        go.AddComponent<Camera>();
        return go.transform;
    }

    public static GameObject Surface(Vector3 position, Vector3 size, TORLERIA_SpiderGEntryProfile profile)
    {
        var wall = TestScene.Box("Wall", position, size).gameObject;
        var surface = wall.AddComponent<TORLERIA_SpiderGSurface>();
        // The surface collider field points at the wall's own box. In these tests, AuContact walls
        // are entered on touch and ParAction walls need the Attach input.
        UnityHost.Set(surface, "surfaceCollider", wall.GetComponent<Collider>());
        UnityHost.Set(surface, "entryProfile", profile);
        return wall;
    }
}

/// <summary>Each test builds its own role.</summary>
public abstract class ScrollerTopDownTest : EngineTest
{
    /// <summary>
    /// xUnit creates a new test-class instance per test method, so every test gets a fresh role and
    /// state set from the constructor.
    /// </summary>
    protected readonly TORLERIA_AvatarRole role;

    protected ScrollerTopDownTest() => role = ScrollerTopDownScene.NewRole();
}

public class Scroller3DJobTests : ScrollerTopDownTest
{
    [Fact]
    public void WalksSprintsJumpsAlongTheCameraPlaneAndFacesItsWay()
    {
        // The camera is turned 30 degrees, so the plane runs along its flattened right.
        Vector3 right = Quaternion.Euler(0f, 30f, 0f) * Vector3.right;
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            // The yaw matches the right vector above: Euler(0, 30, 0) turns (1, 0, 0) into (0.866,
            // 0, -0.5).
            ScrollerTopDownScene.Camera(Quaternion.Euler(0f, 30f, 0f));
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f));
        var body = avatar.GetComponent<Rigidbody>();
        // Ten frames let the body settle on the ground before the start position is taken.
        UnityHost.Frames(10);
        Vector3 start = body.position;

        TestScene.Hold("<Keyboard>/d", 30);
        Vector3 walked = body.position - start;
        // The displacement is projected on the plane direction, so the check measures travel along
        // that direction rather than along world x.
        Assert.InRange(Vector3.Dot(walked, right), 3f, 5f);
        // A dot product above 0.99 means facing within about 8 degrees of the walking direction.
        Assert.True(Vector3.Dot(avatar.transform.forward, right) > 0.99f);

        // Shift is held only for the sprint leg. The jump and the later steps therefore run
        // without it.
        InputStandIn.Set("<Keyboard>/leftShift", 1f);
        TestScene.Hold("<Keyboard>/a", 30);
        InputStandIn.Release("<Keyboard>/leftShift");
        Vector3 sprinted = body.position - start - walked;
        // The walk leg is subtracted out, and the projection is negated because A moves toward
        // -right. The range 5 to 7.5 sits above the walk's 3 to 5 over the same 30 frames.
        Assert.InRange(-Vector3.Dot(sprinted, right), 5f, 7.5f);
        Assert.True(Vector3.Dot(avatar.transform.forward, right) < -0.99f);

        // The apex must pass y 1.5, half a metre above the resting centre, and 60 frames later the
        // body must be back at about 1.
        TestScene.Hold("<Keyboard>/space", 5);
        Assert.True(body.position.y > 1.5f);
        UnityHost.Frames(60);
        Assert.InRange(body.position.y, 0.9f, 1.1f);

        // Off-plane drift is undone; after RecalibrerPlanDeDeplacement the new depth is kept.
        Vector3 normal = Vector3.Cross(right, Vector3.up);
        // normal = Cross(right, up) = (0.5, 0, 0.866) for right = (0.866, 0, -0.5). After walking,
        // sprinting and jumping, the depth along it must still be within 0.01 of the start.
        Assert.InRange(Vector3.Dot(body.position - start, normal), -0.01f, 0.01f);
        // A 2 m push written straight into body.position is gone one frame later, so the body is
        // pulled back to its plane each step.
        body.position += normal * 2f;
        UnityHost.Frame();
        Assert.InRange(Vector3.Dot(body.position - start, normal), -0.01f, 0.01f);
        body.position += normal * 2f;
        // After the same push, RecalibrerPlanDeDeplacement makes the current depth the plane. Two
        // frames later the offset is still 2.
        avatar.RecalibrerPlanDeDeplacement();
        UnityHost.Frames(2);
        Assert.InRange(Vector3.Dot(body.position - start, normal), 1.99f, 2.01f);
    }

    [Fact]
    public void ZeroGFromARuleAndFlyingFromAnActionMoveInThePlaneAndLeaveToStandard()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
            // The zone spans x 3 to 5 and y -0.5 to 2.5. The 1 m wide avatar starts overlapping it
            // once its centre passes x 2.5, which fires the approach rule. Floating out over y 2.5
            // fires the leave rule.
            ScrollerTopDownScene.Zone(role, new Vector3(4f, 1f, 0f), new Vector3(2f, 3f, 4f),
                new Rule { actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.ZeroG },
                new Rule { actor = RuleActor.Avatar, triggerKind = TriggerKind.SEloigne, avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.StandardG });
        });
        // In this test, pressing r gives the Attach entry's Flying and pressing x gives the Detach
        // entry's StandardG.
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f), role,
            ("Attach", TORLERIA_AvatarMovementModeChange.Flying), ("Detach", TORLERIA_AvatarMovementModeChange.StandardG));
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(5);

        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.ZeroG, 100));
        InputStandIn.Release("<Keyboard>/d");
        TestScene.Hold("<Keyboard>/w", 20);
        Assert.True(body.position.y > 1.5f);
        // Floating up and out of the zone: the leave rule sets StandardG back.
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.StandardG, 200));
        UnityHost.Frames(60);
        Assert.InRange(body.position.y, 0.9f, 1.1f);
        // With an identity camera, world x is the plane and z is its depth. Returning to StandardG
        // must leave z where it was.
        Assert.InRange(body.position.z, -0.01f, 0.01f);

        float x = body.position.x;
        // A single frame of r is enough for the mode to read Flying within the same hold.
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.Flying, avatar.CurrentMovementMode);
        // Arrow keys drive Flying. Forty frames up and forty left must lift the body over 3 and
        // move it more than 2 left of x, still on z 0.
        TestScene.Hold("<Keyboard>/upArrow", 40);
        TestScene.Hold("<Keyboard>/leftArrow", 40);
        Assert.True(body.position.y > 3f);
        Assert.True(body.position.x < x - 2f);
        Assert.InRange(body.position.z, -0.01f, 0.01f);
        TestScene.Hold("<Keyboard>/x", 1);
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);
        UnityHost.Frames(60);
        Assert.InRange(body.position.y, 0.9f, 1.1f);
    }

    [Fact]
    public void SwimsInAWaterVolumeStrokesAndJumpsOutAtTheSurface()
    {
        UnityHost.Build(() =>
        {
            // The ground top is at y -2.5 and the water spans y -2 to 2. The body dropped from y 4
            // falls into the volume and has room to sink below it.
            TestScene.Box("Ground", new Vector3(0f, -3f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
            TestScene.Water(new Vector3(0f, 0f, 0f), new Vector3(20f, 4f, 20f));
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 4f, 0f), role);
        var body = avatar.GetComponent<Rigidbody>();
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));

        // Sinking is capped, Move swims along the plane.
        InputStandIn.Set("<Keyboard>/d", 1f);
        UnityHost.Frames(50);
        InputStandIn.Release("<Keyboard>/d");
        // After 50 frames the sink speed sits at the -4 cap, and swimming along the plane gives an
        // x speed of 5.
        Assert.InRange(avatar.GetVelocity().y, -4.01f, -3.99f);
        Assert.InRange(avatar.GetVelocity().x, 4.99f, 5.01f);

        // A stroke from the depths, then a jump in the surface zone leaves the water back to standard.
        Assert.True(body.position.y < 0.5f);
        // The body starts below 0.5, at least 1.5 under the water top at 2. One frame of space
        // then gives an upward speed between 5.8 and 5.9.
        TestScene.Hold("<Keyboard>/space", 1);
        UnityHost.Frame();
        Assert.InRange(avatar.GetVelocity().y, 5.8f, 5.9f);
        int frame = 0;
        // Space is pressed on frames 0, 10, 20 and so on, until the centre passes y 1.3, close to
        // the water top at 2.
        Assert.True(UnityHost.RunUntil(() =>
        {
            if (frame++ % 10 == 0) TestScene.Hold("<Keyboard>/space", 1);
            return body.position.y > 1.3f;
        }, 200));
        // This press near the top must switch to StandardG and carry the body above y 2, out of
        // the volume.
        TestScene.Hold("<Keyboard>/space", 1);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.StandardG, 100));
        Assert.True(body.position.y > 2f);
    }

    /// <summary>
    /// The ladder is 0.2 thick and 4 tall, centred at y 2, so Bottom sits at y 0 and Top at y 4.
    /// LookRotation(-sign(x), 0, 0) turns it toward the origin: at x 3 it faces -x, at x -3 it
    /// faces +x.
    /// </summary>
    static TORLERIA_Ladder Ladder(float x, TORLERIA_LadderEntryProfile profile)
    {
        // Faces the avatar from x, bottom at the ground, top 4 m up.
        var go = TestScene.Box("Ladder", new Vector3(x, 2f, 0f), new Vector3(0.2f, 4f, 1f), rotation: Quaternion.LookRotation(new Vector3(-Mathf.Sign(x), 0f, 0f))).gameObject;
        var ladder = go.AddComponent<TORLERIA_Ladder>();
        var bottom = new GameObject("Bottom").transform;
        var top = new GameObject("Top").transform;
        bottom.SetParent(go.transform, false);
        top.SetParent(go.transform, false);
        bottom.localPosition = new Vector3(0f, -2f, 0f);
        top.localPosition = new Vector3(0f, 2f, 0f);
        UnityHost.Set(ladder, "bottom", bottom);
        UnityHost.Set(ladder, "top", top);
        UnityHost.Set(ladder, "entryProfile", profile);
        UnityHost.Set(ladder, "avatarDistance", 0.7f);
        return ladder;
    }

    [Fact]
    public void ClimbsALadderByContactAndByActionAndLeavesAtTheTopOrByJump()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f), role,
            ("Attach", TORLERIA_AvatarMovementModeChange.Ladder));
        // Names Climb, one of the role's states, which the test later reads back from the manager
        // while on the ladder.
        UnityHost.Set(avatar, "ladderAvatarStateName", "Climb");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        UnityHost.Build(() =>
        {
            // The contact ladder lies to the right and the action ladder to the left, so each half
            // of the test meets only one of them.
            Ladder(3f, TORLERIA_LadderEntryProfile.AuContact);
            // By action: the access zone makes the ladder Reacting, which offers the avatar's Attach input.
            var ladder = Ladder(-3f, TORLERIA_LadderEntryProfile.ParAction);
            // PlayerActions[0] is the Attach entry mapped to Ladder, the only pair passed to
            // Build.
            UnityHost.Set(ladder.gameObject.AddComponent<TORLERIA_InteractiveState>(), "reactingInteractionInput", manager.PlayerActions[0].input);
            ladder.gameObject.AddComponent<TORLERIA_RuleExecutor>();
            UnityHost.Set(ladder.GetComponent<TORLERIA_Rules>(), "rules", new System.Collections.Generic.List<Rule>
            {
                new Rule { triggerRole = role, actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, targetState = InteractiveElementStates.Reacting }
            });
            // The access box spans x -2.75 to -1.25. worldPositionStays true keeps that world
            // placement once it is parented under the ladder.
            var access = TestScene.Box("Box", new Vector3(-2f, 1f, 0f), new Vector3(1.5f, 2f, 2f), true).gameObject;
            access.transform.SetParent(ladder.transform, true);
            access.AddComponent<TORLERIA_LadderAccessTrigger>();
        });
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(5);

        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Ladder, 100));
        InputStandIn.Release("<Keyboard>/d");
        Assert.Equal("Climb", manager.CurrentPlayerStateName);
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.StandardG, 200));
        InputStandIn.Release("<Keyboard>/w");
        // The climb ends at the Top marker's height of 4, within 0.1, with the mode and the
        // manager state both restored.
        Assert.InRange(body.position.y, 3.9f, 4.1f);
        Assert.Equal("Explore", manager.CurrentPlayerStateName);
        UnityHost.Frames(60);

        InputStandIn.Set("<Keyboard>/a", 1f);
        // At x -1.5 the avatar box covers -2 to -1, which overlaps the access box. The approach
        // rule then sets the ladder Reacting.
        Assert.True(UnityHost.RunUntil(() => body.position.x < -1.5f, 200));
        InputStandIn.Release("<Keyboard>/a");
        UnityHost.Frame();
        // Being in the access zone does not change the mode on its own; the r press that follows
        // does.
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.Ladder, avatar.CurrentMovementMode);
        TestScene.Hold("<Keyboard>/w", 20);
        float y = body.position.y;
        Assert.True(y > 1.5f);
        // The jump from a ladder facing +x must leave the body higher three frames later and
        // moving left faster than 3.
        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);
        UnityHost.Frames(3);
        Assert.True(body.position.y > y);
        Assert.True(avatar.GetVelocity().x < -3f);
    }

    [Fact]
    public void ClimbingIntoWaterLeavesTheLadderThroughItsExit()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
            // The water covers y 2.5 to 5.5 around the upper part of the contact ladder, so
            // climbing takes the body into it.
            Ladder(3f, TORLERIA_LadderEntryProfile.AuContact);
            TestScene.Water(new Vector3(3f, 4f, 0f), new Vector3(4f, 3f, 4f));
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f), role);
        UnityHost.Set(avatar, "ladderAvatarStateName", "Climb");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();

        // Grabbed by contact, the ladder is climbed up into the water.
        InputStandIn.Set("<Keyboard>/d", 1f);
        // D walks into the contact ladder, then W climbs it. Both stay held for the rest of the
        // test.
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => manager.CurrentPlayerStateName == "Climb", 100));
        // Leaving through the ladder exit must also clear CurrentLadder and restore Explore, not
        // only change the mode.
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 200));
        Assert.Null(avatar.CurrentLadder);
        Assert.Equal("Explore", manager.CurrentPlayerStateName);
    }

    [Fact]
    public void CrawlsASpiderGWallByContactAndJumpsOffAlongItsNormal()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
            // The wall's face is at x 2.5, so a touching avatar centre sits at 2, the range
            // checked after climbing.
            ScrollerTopDownScene.Surface(new Vector3(3f, 5f, 0f), new Vector3(1f, 10f, 4f), TORLERIA_SpiderGEntryProfile.AuContact);
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f), role);
        UnityHost.Set(avatar, "spiderGAvatarStateName", "Spider");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(5);

        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 100));
        Assert.Equal("Spider", manager.CurrentPlayerStateName);
        // y is taken as SpiderG begins. Thirty more frames of D must lift the body more than 2 m.
        float y = body.position.y;
        UnityHost.Frames(30);
        InputStandIn.Release("<Keyboard>/d");
        // Input toward the screen right climbs the wall, the body stays on it.
        Assert.True(body.position.y > y + 2f);
        Assert.InRange(body.position.x, 2f, 2.1f);

        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);
        Assert.Equal("Explore", manager.CurrentPlayerStateName);
        UnityHost.Frames(3);
        // Left of 1.9 after three frames means the jump pushed the body along the wall's -x
        // normal.
        Assert.True(body.position.x < 1.9f);
    }

    [Fact]
    public void ClimbsOutOfTheWaterOnASpiderGWallAndJumpsOffIt()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -3f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
            TestScene.Water(new Vector3(0f, 0f, 0f), new Vector3(20f, 4f, 20f));
            // The wall spans y -3 to 9 and starts inside the water, whose top is at 2. It can be
            // touched while swimming and climbed out past y 4.
            ScrollerTopDownScene.Surface(new Vector3(3f, 3f, 0f), new Vector3(1f, 12f, 4f), TORLERIA_SpiderGEntryProfile.AuContact);
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 0f, 0f), role);
        UnityHost.Set(avatar, "spiderGAvatarStateName", "Spider");
        var body = avatar.GetComponent<Rigidbody>();
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));

        // Entered from swimming, the wall is climbed out of the water; the jump still pushes off it.
        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 100));
        Assert.True(UnityHost.RunUntil(() => body.position.y > 4f, 200));
        InputStandIn.Release("<Keyboard>/d");
        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);
        UnityHost.Frame();
        // An x speed below -3 one frame after the jump shows the push-off along the normal even
        // after entering from Swimming.
        Assert.True(avatar.GetVelocity().x < -3f);
    }

    [Fact]
    public void EntersSpiderGFromTheGroundAndByActionOnTheAimedSurface()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            // This floor's top is at y 0.01, just above the plain ground's top at 0 that surrounds
            // it.
            ScrollerTopDownScene.Surface(new Vector3(10f, -0.5f, 0f), new Vector3(4f, 1.02f, 4f), TORLERIA_SpiderGEntryProfile.AuContact);
            // The camera at z -10 looks along +z, so its aim passes the avatar's area toward the
            // back wall.
            ScrollerTopDownScene.Camera(Quaternion.identity).position = new Vector3(0f, 1f, -10f);
        });
        // Hovering just over the contact floor: the ground check enters before any collision.
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(10f, 1.06f, 0f), role,
            ("Attach", TORLERIA_AvatarMovementModeChange.SpiderG));
        // The spawn height of 1.06 puts the box bottom at 0.06, 0.05 above the floor's top.
        UnityHost.Set(avatar, "spiderGAvatarStateName", "Spider");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        var body = avatar.GetComponent<Rigidbody>();
        // By action: a zone makes the back wall Reacting; the camera's aim ray must reach the wall.
        UnityHost.Build(() =>
        {
            // The zone covers (0, 1, 0), where the body is moved later, and the back wall is
            // parented under it.
            var zone = ScrollerTopDownScene.Zone(role, new Vector3(0f, 1f, 0f), new Vector3(4f, 4f, 4f),
                new Rule { actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, targetState = InteractiveElementStates.Reacting });
            UnityHost.Set(zone.AddComponent<TORLERIA_InteractiveState>(), "reactingInteractionInput", manager.PlayerActions[0].input);
            // The back wall's near face is at z 3, and it covers x -10 to 10 and y 0 to 10.
            ScrollerTopDownScene.Surface(new Vector3(0f, 5f, 3.5f), new Vector3(20f, 10f, 1f), TORLERIA_SpiderGEntryProfile.ParAction).transform.SetParent(zone.transform, true);
        });
        // One frame after setup, with no input, the avatar is already in SpiderG on the contact
        // floor at x 10.
        UnityHost.Frame();
        Assert.Equal(TORLERIA_MovementMode.SpiderG, avatar.CurrentMovementMode);
        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);

        // The body is moved by hand, then the plane is recalibrated through the new spot. Thirty
        // frames let it settle inside the zone.
        body.position = new Vector3(0f, 1f, 0f);
        avatar.RecalibrerPlanDeDeplacement();
        UnityHost.Frames(30);
        // Facing along the plane (the spawn faced the wall, which leaves no heading on it).
        TestScene.Hold("<Keyboard>/d", 5);
        Assert.Equal(TORLERIA_MovementMode.StandardG, avatar.CurrentMovementMode);
        // Build mapped Attach to SpiderG. Entry must pick the ParAction back wall that the camera
        // aims at.
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.SpiderG, avatar.CurrentMovementMode);
        TestScene.Hold("<Keyboard>/d", 20);
        Assert.True(body.position.x > 1.2f);
    }
}

public class Scroller3DRuleTests : ScrollerTopDownTest
{
    [Fact]
    public void TogglesAndTheModeTableDisableActions()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f));
        // With both toggles off, holding shift and space with D leaves the speed at the walk value
        // of 7 and the body at its resting height.
        UnityHost.Set(avatar, "allowJump", false);
        UnityHost.Set(avatar, "allowStandardGSprint", false);
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(5);
        InputStandIn.Set("<Keyboard>/leftShift", 1f);
        InputStandIn.Set("<Keyboard>/space", 1f);
        TestScene.Hold("<Keyboard>/d", 10);
        Assert.InRange(avatar.GetVelocity().x, 6.9f, 7.1f);
        Assert.InRange(body.position.y, 0.99f, 1.01f);
        InputStandIn.Release("<Keyboard>/space");
        InputStandIn.Release("<Keyboard>/leftShift");

        // Flying implements Steer, not Move: D stays still, the arrow (Steer) flies.
        Assert.True(avatar.TrySetMovementMode(TORLERIA_MovementMode.Flying));
        UnityHost.Frames(40);
        float x = body.position.x;
        TestScene.Hold("<Keyboard>/d", 10);
        // Move input (D) must leave x within 0.01. Steer (right arrow) must move it more than 0.1.
        Assert.InRange(body.position.x - x, -0.01f, 0.01f);
        TestScene.Hold("<Keyboard>/rightArrow", 10);
        Assert.True(body.position.x - x > 0.1f);
        // Entry needing context is refused without it.
        Assert.False(avatar.TrySetMovementMode(TORLERIA_MovementMode.Swimming));
        Assert.False(avatar.TrySetMovementMode(TORLERIA_MovementMode.Ladder));
        Assert.Equal(TORLERIA_MovementMode.Flying, avatar.CurrentMovementMode);
    }
}

public class TopDown3DJobTests : ScrollerTopDownTest
{
    [Fact]
    public void WalksAndSprintsInEightDirectionsOnTheSlopeTurningTowardMovement()
    {
        Transform reference = null;
        UnityHost.Build(() =>
        {
            // An 8 degree slope rising toward +z.
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f), rotation: Quaternion.Euler(-8f, 0f, 0f));
            reference = new GameObject("Reference").transform;
            reference.rotation = Quaternion.Euler(0f, 90f, 0f);
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DTopDownController>(new Vector3(0f, 1.2f, 0f));
        // The public field is set after Build, and this scene has no camera, so the reference
        // alone gives the input axes.
        avatar.movementReference = reference;
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(10);

        // W + A relative to a reference turned to +x: forward (+x) and left (+z, uphill).
        InputStandIn.Set("<Keyboard>/w", 1f);
        InputStandIn.Set("<Keyboard>/a", 1f);
        UnityHost.Frames(40);
        Vector3 velocity = avatar.GetVelocity();
        // W + A together still give a speed of 7, not 7·√2 ≈ 9.9, so diagonal input is not summed
        // per axis.
        Assert.InRange(velocity.magnitude, 6.9f, 7.1f);
        Assert.True(velocity.y > 0.3f);
        Vector3 flat = Vector3.ProjectOnPlane(velocity, Vector3.up).normalized;
        // The flat direction must lie within about 11.5 degrees of (1, 0, 1)/√2, and the body must
        // face that same way.
        Assert.True(Vector3.Dot(flat, new Vector3(1f, 0f, 1f).normalized) > 0.98f);
        Assert.True(Vector3.Dot(avatar.transform.forward, flat) > 0.98f);

        InputStandIn.Set("<Keyboard>/leftShift", 1f);
        UnityHost.Frames(2);
        // Sprint gives about 10.5, 1.5 times the walk speed, within two frames.
        Assert.InRange(avatar.GetVelocity().magnitude, 10.4f, 10.6f);
    }

    [Fact]
    public void SwimsDashesHoldsItsDepthAndClimbsOutOntoTheBank()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -3f, 0f), new Vector3(40f, 1f, 40f));
            ScrollerTopDownScene.Camera(Quaternion.Euler(90f, 0f, 0f));
            TestScene.Water(Vector3.zero, new Vector3(40f, 4f, 40f));
            // The bank spans z 8 to 12 with its top at y 3. It is on layer 8 to match the
            // swimmingExitLayers mask set below, 1 << 8 = 256.
            TestScene.Box("Box", new Vector3(0f, 1.5f, 10f), new Vector3(40f, 3f, 4f)).gameObject.layer = 8;
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DTopDownController>(new Vector3(0f, 3.5f, 0f), role);
        UnityHost.Set(avatar, "swimmingExitLayers", (LayerMask)(1 << 8));
        UnityHost.Set(avatar, "swimmingExitCinematicStateName", "Climb");
        UnityHost.Set(avatar, "swimmingExitTargetStateName", "Land");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        var body = avatar.GetComponent<Rigidbody>();
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));

        // Depth is held at the volume top less the immersion depth; Move swims toward screen right.
        InputStandIn.Set("<Keyboard>/d", 1f);
        UnityHost.Frames(40);
        // A held depth of 1.5 is the water top at 2 minus an immersion of 0.5.
        Assert.InRange(body.position.y, 1.49f, 1.51f);
        Assert.InRange(avatar.GetVelocity().x, 4.99f, 5.01f);

        // A dash lasts 0.2 s; another press within the 0.5 s cooldown is dropped.
        TestScene.Hold("<Keyboard>/leftAlt", 1);
        // The dash speed of 10 is twice the swim speed of 5.
        Assert.InRange(avatar.GetVelocity().x, 9.99f, 10.01f);
        UnityHost.Frames(12);
        Assert.InRange(avatar.GetVelocity().x, 4.99f, 5.01f);
        TestScene.Hold("<Keyboard>/leftAlt", 1);
        Assert.InRange(avatar.GetVelocity().x, 4.99f, 5.01f);
        // Twelve plus fifteen frames after the first dash, the cooldown has run out, so this press
        // dashes again.
        UnityHost.Frames(15);
        TestScene.Hold("<Keyboard>/leftAlt", 1);
        Assert.InRange(avatar.GetVelocity().x, 9.99f, 10.01f);
        InputStandIn.Release("<Keyboard>/d");

        // Swimming into the bank: the cinematic state while the body slides up, then the target state on it.
        InputStandIn.Set("<Keyboard>/w", 1f);
        // Under the downward camera, W swims toward +z until the bank near z 8 starts the climb.
        Assert.True(UnityHost.RunUntil(() => manager.CurrentPlayerStateName == "Climb", 200));
        InputStandIn.Release("<Keyboard>/w");
        // While the body slides up it is kinematic and the mode is still Swimming. The switch to
        // Standard comes within 20 frames.
        Assert.True(body.isKinematic);
        Assert.Equal(TORLERIA_MovementMode.Swimming, avatar.CurrentMovementMode);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Standard, 20));
        Assert.Equal("Land", manager.CurrentPlayerStateName);
        // y 4 is the bank top at 3 plus the half-height of 1. z past 8.5 lies over the bank, which
        // starts at z 8.
        Assert.InRange(body.position.y, 3.99f, 4.01f);
        Assert.True(body.position.z > 8.5f);
        UnityHost.Frames(20);
        Assert.InRange(body.position.y, 3.9f, 4.1f);
    }

    [Fact]
    public void AttachesToAFreshSurfaceMovesOnItAndDetachesUntilTheContactGoesStale()
    {
        UnityHost.Build(() =>
        {
            // Plain ground on both sides of a ParAction floor, and a contact wall further right.
            TestScene.Box("Box", new Vector3(-27f, -0.5f, 0f), new Vector3(50f, 1f, 50f));
            // The left ground covers x -52 to -2, the right ground 2 to 52, and the ParAction
            // floor -2 to 2, all topping at y 0. The contact wall's face is at x 7.5.
            TestScene.Box("Box", new Vector3(27f, -0.5f, 0f), new Vector3(50f, 1f, 50f));
            ScrollerTopDownScene.Surface(new Vector3(0f, -0.5f, 0f), new Vector3(4f, 1f, 50f), TORLERIA_SpiderGEntryProfile.ParAction);
            ScrollerTopDownScene.Surface(new Vector3(8f, 5f, 0f), new Vector3(1f, 10f, 10f), TORLERIA_SpiderGEntryProfile.AuContact);
            ScrollerTopDownScene.Camera(Quaternion.Euler(90f, 0f, 0f));
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DTopDownController>(new Vector3(0f, 1f, 0f), role);
        UnityHost.Set(avatar, "spiderGAvatarStateName", "Spider");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(5);

        // Build got no action pairs here, yet r still attaches the avatar to the floor under it.
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.SpiderG, avatar.CurrentMovementMode);
        Assert.Equal("Spider", manager.CurrentPlayerStateName);
        // W crawls toward screen up (+z), on the surface.
        TestScene.Hold("<Keyboard>/w", 30);
        Assert.True(body.position.z > 2f);
        // On the floor, the centre sits between 0.4 and 0.5, below the standing height of 1.
        Assert.InRange(body.position.y, 0.4f, 0.5f);

        TestScene.Hold("<Keyboard>/x", 1);
        Assert.Equal(TORLERIA_MovementMode.Standard, avatar.CurrentMovementMode);
        Assert.Equal("Explore", manager.CurrentPlayerStateName);
        UnityHost.Frames(10);
        // Still standing on it: the surface stays blocked.
        TestScene.Hold("<Keyboard>/r", 1);
        // Ten frames after detaching, the body still stands on the same floor, so r is refused.
        Assert.Equal(TORLERIA_MovementMode.Standard, avatar.CurrentMovementMode);

        // Off it, its contact goes stale and lifts the block.
        TestScene.Hold("<Keyboard>/a", 40);
        // Forty frames left take the body past x -2 onto plain ground. Thirty back to the right
        // stop it between -1 and 1.5, on the floor again.
        TestScene.Hold("<Keyboard>/d", 30);
        Assert.InRange(body.position.x, -1f, 1.5f);
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.SpiderG, avatar.CurrentMovementMode);
        TestScene.Hold("<Keyboard>/x", 1);

        // The contact wall is entered on touch.
        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 200));
        InputStandIn.Release("<Keyboard>/d");
        // The mode changes on touch. A centre past 6.9 means the box reached the face at 7.5.
        Assert.True(body.position.x > 6.9f);

        // Detached, it stays off the wall it still touches, walks away, and attaches again when it comes back.
        TestScene.Hold("<Keyboard>/x", 1);
        // For ten single frames the mode must stay Standard, even though the body still touches
        // the contact wall.
        for (int i = 0; i < 10; i++)
        {
            UnityHost.Frame();
            Assert.Equal(TORLERIA_MovementMode.Standard, avatar.CurrentMovementMode);
        }
        // Thirty frames of A take the centre under x 5, off the wall. Walking back then re-enters
        // SpiderG on touch.
        TestScene.Hold("<Keyboard>/a", 30);
        Assert.Equal(TORLERIA_MovementMode.Standard, avatar.CurrentMovementMode);
        Assert.True(body.position.x < 5f);
        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 200));
        InputStandIn.Release("<Keyboard>/d");
    }
}

public class TopDown3DRuleTests : ScrollerTopDownTest
{
    [Fact]
    public void DashIsDisabledByItsToggleAndStaleCandidatesAreNotAttached()
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.Euler(90f, 0f, 0f));
            // The ParAction wall's face is at x 2.5. The water at z 20 plays no part until the
            // body is moved there.
            ScrollerTopDownScene.Surface(new Vector3(3f, 5f, 0f), new Vector3(1f, 10f, 10f), TORLERIA_SpiderGEntryProfile.ParAction);
            TestScene.Water(new Vector3(0f, 0f, 20f), new Vector3(10f, 4f, 10f));
        });
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DTopDownController>(new Vector3(0f, 1f, 0f), role);
        UnityHost.Set(avatar, "allowSwimmingDash", false);
        UnityHost.Set(avatar, "spiderGAvatarStateName", "Spider");
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(5);

        // The wall stays a candidate while touched only: stepped away from, Attach is refused.
        TestScene.Hold("<Keyboard>/d", 40);
        // Five frames of A and five idle frames leave the body off the wall it walked into, so r
        // is refused.
        TestScene.Hold("<Keyboard>/a", 5);
        UnityHost.Frames(5);
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.Standard, avatar.CurrentMovementMode);
        // Walking back into the wall makes it a candidate again, and r attaches.
        TestScene.Hold("<Keyboard>/d", 20);
        TestScene.Hold("<Keyboard>/r", 1);
        Assert.Equal(TORLERIA_MovementMode.SpiderG, avatar.CurrentMovementMode);
        TestScene.Hold("<Keyboard>/x", 1);

        body.position = new Vector3(0f, 1f, 20f);
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 10));
        InputStandIn.Set("<Keyboard>/d", 1f);
        UnityHost.Frames(3);
        // With allowSwimmingDash false, left Alt leaves the speed at the swim value of 5 instead
        // of the dash value of 10.
        TestScene.Hold("<Keyboard>/leftAlt", 1);
        Assert.InRange(avatar.GetVelocity().x, 4.99f, 5.01f);
    }

    [Fact]
    public void NoClimbOutWithoutABankTopOrTheAvatarStates()
    {
        UnityHost.Build(() =>
        {
            ScrollerTopDownScene.Camera(Quaternion.Euler(90f, 0f, 0f));
            TestScene.Water(Vector3.zero, new Vector3(40f, 4f, 40f));
            // There is no ground here. The tall bank covers z 3 to 7 up to y 15, and the low bank
            // covers z -7 to -3 up to y 3. Both are on layer 8, and the water top is at 2.
            TestScene.Box("Box", new Vector3(0f, 5f, 5f), new Vector3(40f, 20f, 4f)).gameObject.layer = 8;
            TestScene.Box("Box", new Vector3(0f, 1.5f, -5f), new Vector3(40f, 3f, 4f)).gameObject.layer = 8;
        });
        // Spawned at y 1.5, the depth held in a volume topping at 2, so two frames are enough to
        // read Swimming.
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DTopDownController>(new Vector3(0f, 1.5f, 0f), role);
        UnityHost.Set(avatar, "swimmingExitLayers", (LayerMask)(1 << 8));
        UnityHost.Set(avatar, "swimmingExitCinematicStateName", "Climb");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        var body = avatar.GetComponent<Rigidbody>();
        UnityHost.Frames(2);
        Assert.Equal(TORLERIA_MovementMode.Swimming, avatar.CurrentMovementMode);

        // A bank taller than the search height: nothing to stand on.
        UnityHost.Set(avatar, "swimmingExitTargetStateName", "Land");
        TestScene.Hold("<Keyboard>/w", 60);
        Assert.True(body.position.z > 2f);
        // A low bank, but no target state configured: a warning, and the swimmer stays.
        UnityHost.Set(avatar, "swimmingExitTargetStateName", "");
        // One hundred frames of S bring the body to the low bank, whose face is at z -3.
        TestScene.Hold("<Keyboard>/s", 100);
        Assert.True(body.position.z < -2f);
        Assert.Equal(TORLERIA_MovementMode.Swimming, avatar.CurrentMovementMode);
        Assert.Equal("Explore", manager.CurrentPlayerStateName);
        Assert.False(body.isKinematic);
    }

    /// <summary>
    /// Runs twice: once leaving the climb by setting Standard directly, once by letting the climb
    /// reach the pool on the bank.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnInterruptedClimbOutGivesTheBodyItsCollidersBack(bool forcedToStandard)
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -3f, 0f), new Vector3(40f, 1f, 40f));
            ScrollerTopDownScene.Camera(Quaternion.Euler(90f, 0f, 0f));
            TestScene.Water(Vector3.zero, new Vector3(40f, 4f, 40f));
            TestScene.Box("Box", new Vector3(0f, 1.5f, 10f), new Vector3(40f, 3f, 4f)).gameObject.layer = 8;
            // A pool on the bank, which the climb reaches.
            TestScene.Water(new Vector3(0f, 4f, 10f), new Vector3(40f, 2f, 4f));
        });
        // The pool covers y 3 to 5 over z 8 to 12, right on the bank top at 3, so a climb onto the
        // bank enters it.
        var avatar = ScrollerTopDownScene.Build<TORLERIA_3DTopDownController>(new Vector3(0f, 3.5f, 0f), role);
        // A second box, created with the same flag as the zones, is parented to the avatar beside
        // the BoxCollider checked at the end.
        TestScene.Box("Sensor", new Vector3(0f, 3.5f, 0f), new Vector3(1f, 2f, 1f), true).transform.SetParent(avatar.transform, true);
        UnityHost.Set(avatar, "swimmingExitLayers", (LayerMask)(1 << 8));
        UnityHost.Set(avatar, "swimmingExitCinematicStateName", "Climb");
        UnityHost.Set(avatar, "swimmingExitTargetStateName", "Land");
        var manager = avatar.GetComponent<TORLERIA_AvatarManager>();
        var body = avatar.GetComponent<Rigidbody>();
        var box = avatar.GetComponent<BoxCollider>();
        Assert.True(UnityHost.RunUntil(() => avatar.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => manager.CurrentPlayerStateName == "Climb", 200));
        // Forced to Standard as the climb starts, or climbed into the pool, which cancels the climb; the bank starts another.
        if (forcedToStandard) Assert.True(avatar.TrySetMovementMode(TORLERIA_MovementMode.Standard));
        // Sixty frames let the interrupted climb end and any new one from the bank run. After
        // that, the collider and body must be back to normal.
        UnityHost.Frames(60);
        InputStandIn.Release("<Keyboard>/w");
        Assert.True(box.enabled);
        Assert.False(body.isKinematic);
    }
}
