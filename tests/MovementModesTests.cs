// Third person and the 3D movement modes, on avatars built as a scene holds them.
using System.Collections.Generic;
using TORLERIA;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

static class ModesScene
{
    /// <summary>A 1x2x1 avatar with its feet at the given point: body, collider, input, mover and T, a camera child
    /// (orbit camera and visual for the third person, pitch pivot for the FPV). With managed, an avatar manager
    /// whose role holds the states "Marche", "Echelle" and "Araignee" (all on the Exploration map), the
    /// controller's ladder and SpiderG states naming the last two.</summary>
    public static T Avatar<T>(Vector3 feet, bool managed = false, System.Action<GameObject> extra = null) where T : TORLERIA_3DWalkerController
    {
        // Filled inside the build callback, which is why it starts as null.
        T controller = null;
        UnityHost.Build(() =>
        {
            var avatar = new GameObject("Avatar");
            // The 1x2x1 box is centred on the transform, so raising it by one puts its bottom on
            // the feet point: Vector3.zero stands it on the ground boxes' top face at y 0.
            avatar.transform.position = feet + Vector3.up;
            avatar.AddComponent<Rigidbody>();
            avatar.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            // The returned actions asset is the one the state set is bound to.
            var actions = TestScene.Input(avatar);
            if (managed)
            {
                var set = ScriptableObject.CreateInstance<TORLERIA_AvatarStateSet>();
                UnityHost.Set(set, "states", new List<PlayerStateConfiguration>
                {
                    new PlayerStateConfiguration { stateName = "Marche", linkedActionMapName = "Exploration" },
                    new PlayerStateConfiguration { stateName = "Echelle", linkedActionMapName = "Exploration" },
                    new PlayerStateConfiguration { stateName = "Araignee", linkedActionMapName = "Exploration" },
                });
                set.AssignInputActions(actions);
                var role = ScriptableObject.CreateInstance<TORLERIA_AvatarRole>();
                role.AssignStateSet(set);
                UnityHost.Set(avatar.AddComponent<TORLERIA_AvatarManager>(), "avatarRole", role);
            }
            // Runs before the controller is added, so any components it puts on the avatar are
            // already there when AddComponent<T> runs.
            extra?.Invoke(avatar);
            controller = avatar.AddComponent<T>();
            // These match the Echelle and Araignee states of the managed set, which the ladder and
            // spider tests read back through CurrentPlayerStateName.
            UnityHost.Set(controller, "ladderAvatarStateName", "Echelle");
            UnityHost.Set(controller, "spiderGAvatarStateName", "Araignee");
            var rig = Scenes.Child(avatar, "CameraRig");
            // Puts the camera pivot 0.8 above the body centre.
            rig.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            if (controller is TORLERIA_ThirdPersonController)
            {
                rig.AddComponent<TORLERIA_ThirdPersonCameraController>();
                Scenes.Child(avatar, "Visual").AddComponent<TORLERIA_TurnControllerVisual>();
            }
            else
                rig.AddComponent<TORLERIA_FPVCameraController>();
        });
        // One frame runs before the avatar is returned, so every test starts from an avatar that
        // has updated once.
        UnityHost.Frame();
        return controller;
    }
}

public class ModesThirdPersonTests : EngineTest
{
    [Fact]
    public void ThirdPersonWalksRunsJumpsAndOrbitsTheCamera()
    {
        // Centre -0.5 and height 1 put the top face at y 0, under the avatar's feet.
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero);
        var camera = player.CameraController.transform;
        var visual = player.VisualTurner.transform;
        UnityHost.Frames(5);
        Assert.True(player.IsGrounded());

        // The orbit camera turns a quarter right: W now walks along +x and the visual turns to face it.
        InputStandIn.Set("<Mouse>/delta", new Vector2(900f, 0f));
        UnityHost.Frame();
        // One 900 delta turns the orbit a quarter, to within one decimal place.
        Assert.Equal(90f, camera.eulerAngles.y, 1);
        Vector3 start = player.transform.position;
        TestScene.Hold("<Keyboard>/w", 30);
        Vector3 walked = player.transform.position - start;
        // Needs more than 2 m along x in the 30 frames and less than 0.2 m of drift on z.
        Assert.True(walked.x > 2f && Mathf.Abs(walked.z) < 0.2f, walked.ToString());
        Assert.True(Vector3.Angle(visual.forward, Vector3.right) < 2f, visual.forward.ToString());

        // Sprint runs faster than the walk.
        start = player.transform.position;
        InputStandIn.Set("<Keyboard>/leftShift", 1f);
        TestScene.Hold("<Keyboard>/w", 30);
        InputStandIn.Release("<Keyboard>/leftShift");
        // Same 30 frames and same heading, so more than 1.3 times the walked x distance shows the
        // sprint.
        Assert.True((player.transform.position - start).x > walked.x * 1.3f);

        // Jump leaves the ground and lands again.
        UnityHost.Frames(20);
        var events = new List<string>();
        // The handlers are added after the runs, so the list holds only this jump's events.
        player.OnJump += v => events.Add("jump");
        player.OnLand += v => events.Add("land");
        float groundY = player.transform.position.y;
        TestScene.Hold("<Keyboard>/space", 5);
        UnityHost.Frames(5);
        Assert.True(player.transform.position.y > groundY + 0.5f);
        UnityHost.Frames(80);
        // List equality checks both the count and the order: one jump, then one land, within 85
        // frames of the press.
        Assert.Equal(new[] { "jump", "land" }, events);
        Assert.Equal(groundY, player.transform.position.y, 1);
        Assert.True(player.IsGrounded());
    }

    [Fact]
    public void OrbitPitchIsClampedAndTheVisualCanFaceTheCamera()
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(10f, 1f, 10f));
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero);
        var camera = player.CameraController.transform;
        InputStandIn.Set("<Mouse>/delta", new Vector2(0f, -5000f));
        UnityHost.Frame();
        // A huge downward delta stops at 60; the upward one reads 300, which is -60 in Unity's 0
        // to 360 readout, so pitch stays within ±60.
        Assert.Equal(60f, camera.localEulerAngles.x, 1);
        InputStandIn.Set("<Mouse>/delta", new Vector2(0f, 5000f));
        UnityHost.Frame();
        Assert.Equal(300f, camera.localEulerAngles.x, 1);

        // Standing still, the visual keeps its facing, unless the mode faces the camera.
        InputStandIn.Set("<Mouse>/delta", new Vector2(-900f, 0f));
        UnityHost.Frames(10);
        // Exact equality: with no move input, the visual must not have turned at all.
        Assert.Equal(Vector3.forward, player.VisualTurner.transform.forward);
        UnityHost.Set(player, "thirdPersonMode", TORLERIA_ThirdPersonMode.CameraDirection);
        UnityHost.Frames(10);
        // After the mode switch the visual turns to the camera's -x within 10 frames, with no
        // input.
        Assert.True(Vector3.Angle(player.VisualTurner.transform.forward, -Vector3.right) < 1f, player.VisualTurner.transform.forward.ToString());
    }
}

public class ModesSwitchTests : EngineTest
{
    /// <summary>
    /// Shared by both controllers; the ground is 100 m wide, so the run never reaches an edge.
    /// </summary>
    void SwitchesToZeroGAndBack<T>() where T : TORLERIA_3DWalkerController, IVE3_MovementController
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        var player = ModesScene.Avatar<T>(Vector3.zero);
        var body = player.GetComponent<Rigidbody>();
        var changes = new List<(TORLERIA_3DMovementMode, TORLERIA_3DMovementMode)>();
        player.MovementModeChanged += (a, b) => changes.Add((a, b));
        InputStandIn.Set("<Keyboard>/w", 1f);
        UnityHost.Frames(20);
        Vector3 walking = body.linearVelocity;
        // Twenty frames of W must build up more than 3 m/s of walking speed before the switch.
        Assert.True(walking.magnitude > 3f);

        Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.ZeroG));
        Assert.Equal(TORLERIA_MovementMode.ZeroG, player.CurrentMovementMode);
        // The event carries the (old, new) pair.
        Assert.Equal((TORLERIA_3DMovementMode.StandardG, TORLERIA_3DMovementMode.ZeroG), changes[0]);
        // ZeroG frees the rotation constraints and turns gravity off, and the momentum read back
        // must match the walking velocity to within 0.1.
        Assert.Equal(RigidbodyConstraints.None, body.constraints);
        Assert.False(body.useGravity);
        Assert.True((walking - player.GetMomentum()).magnitude < 0.1f, "velocity handed over");
        InputStandIn.Release("<Keyboard>/w");
        UnityHost.Frames(5);
        Assert.True(player.transform.position.y > 0.99f, "no gravity in ZeroG");

        Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.StandardG));
        Assert.Equal((TORLERIA_3DMovementMode.ZeroG, TORLERIA_3DMovementMode.StandardG), changes[1]);
        // StandardG freezes rotation again.
        Assert.Equal(RigidbodyConstraints.FreezeRotation, body.constraints);
        // Modes that need a ladder or a surface are refused without one.
        Assert.False(player.TrySetMovementMode(TORLERIA_MovementMode.Ladder));
        Assert.False(player.TrySetMovementMode(TORLERIA_MovementMode.SpiderG));
        // Refused switches raise no event, so only the two successful changes are recorded.
        Assert.Equal(2, changes.Count);
    }

    [Fact]
    public void ARuleAndAnActionSwitchTheMode()
    {
        var player = ModesScene.Avatar<TORLERIA_FPVController>(Vector3.zero, true);
        var manager = player.GetComponent<TORLERIA_AvatarManager>();
        TORLERIA_RuleExecutor executor = null;
        // The executor's object is the rule holder: the rules list is read from it just below.
        UnityHost.Build(() => executor = new GameObject("Zone").AddComponent<TORLERIA_RuleExecutor>());
        executor.GetComponent<TORLERIA_Rules>().RulesList.Add(new Rule
            { triggerRole = manager.AvatarRole, actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.ZeroG });
        // An empty third argument, with the manager as the avatar that triggers it.
        Assert.True(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SApproche, "", manager));
        Assert.Equal(TORLERIA_MovementMode.ZeroG, player.CurrentMovementMode);

        // An avatar action on a key brings it back.
        var input = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        // Binds the action to the asset's Detach action; the test expects holding X to drive it.
        UnityHost.Set(input, "action", InputActionReference.Create(player.GetComponent<PlayerInput>().actions.FindAction("Detach")));
        manager.PlayerActions.Add(new PlayerAction { input = input, avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.StandardG });
        TestScene.Hold("<Keyboard>/x", 2);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
    }

    [Fact] public void ThirdPersonSwitchesToZeroGAndBack() => SwitchesToZeroGAndBack<TORLERIA_ThirdPersonController>();
    [Fact] public void FirstPersonSwitchesToZeroGAndBack() => SwitchesToZeroGAndBack<TORLERIA_FPVController>();

    [Fact]
    public void CapabilitiesTableMatchesTheActionRules()
    {
        var caps = new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.ZeroG,
            TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Ascend);
        // Supports needs every bit asked for: Move|Ascend is fully held, Move|Jump lacks Jump.
        Assert.True(caps.Supports(TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Ascend));
        Assert.False(caps.Supports(TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Jump));
        // The empty flag set is reported as unsupported even though it has no missing bits.
        Assert.False(caps.Supports(TORLERIA_MovementAction.None));

        var tpv = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero);
        // The second avatar stands 5 m along x so the two 1 m wide bodies do not touch.
        foreach (IVE3_MovementController c in new IVE3_MovementController[] { tpv, ModesScene.Avatar<TORLERIA_FPVController>(new Vector3(5f, 0f, 0f)) })
        {
            // FindIn on the avatar's object returns the controller itself.
            Assert.Same(c, TORLERIA_MovementControllerUtility.FindIn(((Component)c).gameObject));
            foreach (var mode in c.ImplementedMovementModes)
                foreach (TORLERIA_MovementAction action in System.Enum.GetValues(typeof(TORLERIA_MovementAction)))
                    Assert.Equal(mode.Supports(action), c.SupportsMovementAction(mode.Mode, action));
        }
        // Swimming on the third person needs a volume.
        Assert.False(tpv.CanEnterMovementMode(TORLERIA_MovementMode.Swimming));
        // A null object gives null.
        Assert.Null(TORLERIA_MovementControllerUtility.FindIn(null));
    }
}

public class ModesFreeTests : EngineTest
{
    void FloatsInZeroG<T>() where T : TORLERIA_3DWalkerController, IVE3_MovementController
    {
        // The centre starts at y 6 with no ground below, so the switch right after the build is
        // what stops the fall.
        var player = ModesScene.Avatar<T>(new Vector3(0f, 5f, 0f));
        var body = player.GetComponent<Rigidbody>();
        Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.ZeroG));
        Vector3 start = player.transform.position;
        TestScene.Hold("<Keyboard>/w", 10);
        // Ten frames of W push the body forward faster than 1 m/s.
        Assert.True(body.linearVelocity.z > 1f, body.linearVelocity.ToString());
        // Above the speed limit, speed bleeds off at the deceleration rate down to the limit.
        body.linearVelocity = new Vector3(0f, 0f, 10f);
        UnityHost.Frames(25);
        // From 10 to 8 in 25 frames is a loss of 2 m/s, 0.08 per frame.
        Assert.Equal(8f, body.linearVelocity.z, 1);
        UnityHost.Frames(50);
        // It settles at the limit to two decimals, so the limit is no more than 8.
        Assert.Equal(player.ZeroGravityMaxSpeed, body.linearVelocity.z, 2);
        TestScene.Hold("<Keyboard>/space", 10);
        Assert.True(body.linearVelocity.y > 1f);
        // Crouch is held for 40 frames so it first cancels the upward speed left by the ascend,
        // then drives the body down faster than 1 m/s.
        TestScene.Hold("<Keyboard>/leftCtrl", 40);
        Assert.True(body.linearVelocity.y < -1f);
        // Released, the drift goes on above the stabilisation threshold.
        UnityHost.Frames(5);
        Assert.True(body.linearVelocity.magnitude > 1f);
        body.linearVelocity = new Vector3(0.3f, 0f, 0f);
        UnityHost.Frames(10);
        // 0.3 m/s snaps to exactly zero within 10 frames; with the drift above, the threshold lies
        // between 0.3 and 1 for these frames.
        Assert.Equal(Vector3.zero, body.linearVelocity);
        // The forward push and the drift together carry the body more than 5 m along z.
        Assert.True(player.transform.position.z > start.z + 5f);
    }

    [Fact] public void ThirdPersonFloatsInZeroG() => FloatsInZeroG<TORLERIA_ThirdPersonController>();
    [Fact] public void FirstPersonFloatsInZeroG() => FloatsInZeroG<TORLERIA_FPVController>();

    [Fact]
    public void ZeroGRollingTurnsTheBody()
    {
        var fpv = ModesScene.Avatar<TORLERIA_FPVController>(new Vector3(0f, 5f, 0f));
        // The two avatars stand 10 m apart and both float from the start.
        var tpv = ModesScene.Avatar<TORLERIA_ThirdPersonController>(new Vector3(10f, 5f, 0f));
        fpv.TrySetMovementMode(TORLERIA_MovementMode.ZeroG);
        tpv.TrySetMovementMode(TORLERIA_MovementMode.ZeroG);
        // E held for 60 frames rolls both bodies past 10°.
        TestScene.Hold("<Keyboard>/e", 60);
        Assert.True(Vector3.Angle(fpv.transform.up, Vector3.up) > 10f, "FPV rolls");
        Assert.True(Vector3.Angle(tpv.transform.up, Vector3.up) > 10f, "third person rolls with its camera");
        // The third person's forward stays within 5° of +z, so the roll turns about the forward
        // axis.
        Assert.True(Vector3.Angle(tpv.transform.forward, Vector3.forward) < 5f);
    }

    [Fact]
    public void ThirdPersonFliesWithThrottleSteerRudderAndBooster()
    {
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(new Vector3(0f, 20f, 0f));
        var body = player.GetComponent<Rigidbody>();
        Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.Flying));
        // Fifty frames of W set the throttle to 0.5, and it keeps that value after release.
        TestScene.Hold("<Keyboard>/w", 50);
        Assert.Equal(0.5f, player.FlyingThrottle, 2);
        UnityHost.Frames(100);
        // With no input, 100 frames settle at 10 m/s along z for a throttle of 0.5.
        Assert.Equal(10f, body.linearVelocity.z, 1);
        InputStandIn.Set("<Keyboard>/f", 1f);
        UnityHost.Frames(100);
        // The booster takes the same throttle to 15, one and a half times cruise.
        Assert.Equal(15f, body.linearVelocity.z, 1);
        InputStandIn.Release("<Keyboard>/f");
        // Rudder yaws right, Steer pitches and rolls.
        TestScene.Hold("<Keyboard>/d", 20);
        // Twenty frames of D yaw to 22°, rounded to whole degrees.
        Assert.Equal(22f, player.transform.eulerAngles.y, 0);
        TestScene.Hold("<Keyboard>/upArrow", 10);
        // Up arrow pitches the nose down, and right arrow then drops the right side.
        Assert.True(player.transform.forward.y < -0.2f);
        TestScene.Hold("<Keyboard>/rightArrow", 10);
        Assert.True(player.transform.right.y < -0.2f);
        TestScene.Hold("<Keyboard>/s", 100);
        // A long S hold brings the throttle down to exactly 0, not below.
        Assert.Equal(0f, player.FlyingThrottle);
    }

    [Fact]
    public void FirstPersonFliesWithMoveAscendAndBooster()
    {
        var player = ModesScene.Avatar<TORLERIA_FPVController>(new Vector3(0f, 20f, 0f));
        var body = player.GetComponent<Rigidbody>();
        Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.Flying));
        InputStandIn.Set("<Keyboard>/w", 1f);
        UnityHost.Frames(100);
        // Cruise is read after 100 frames of W, with no fixed expected value.
        float cruise = body.linearVelocity.z;
        InputStandIn.Set("<Keyboard>/f", 1f);
        UnityHost.Frames(100);
        // The booster must raise it by more than 20%.
        Assert.True(body.linearVelocity.z > cruise * 1.2f);
        InputStandIn.Release("<Keyboard>/f");
        InputStandIn.Release("<Keyboard>/w");
        TestScene.Hold("<Keyboard>/space", 30);
        // Thirty frames of jump give more than 1 m/s of climb once W is released.
        Assert.True(body.linearVelocity.y > 1f);
    }
}

public class ModesSwimmingTests : EngineTest
{
    [Fact]
    public void ThirdPersonSwimsInAWaterVolumeAndLeavesIt()
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        // The water spans x -10 to 10, y 0 to 4 and z 5 to 25, so walking along +z from z 0 meets
        // its near face at z 5.
        UnityHost.Build(() => TestScene.Water(new Vector3(0f, 2f, 15f), new Vector3(20f, 4f, 20f)));
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero, true,
            a =>
            {
                // The gravity controller sets the walker upright again after the swim.
                a.AddComponent<TORLERIA_GravityController>();
                // A second collider above the body, 1.5 above its centre, so the avatar touches
                // the water with two colliders.
                Scenes.Child(a, "Head").AddComponent<BoxCollider>().transform.localPosition = new Vector3(0f, 1.5f, 0f);
            });
        var body = player.GetComponent<Rigidbody>();
        var modes = new List<TORLERIA_3DMovementMode>();
        player.MovementModeChanged += (a, b) => modes.Add(b);

        InputStandIn.Set("<Keyboard>/w", 1f);
        // RunUntil allows up to 100 frames for the entry.
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));
        UnityHost.Frames(20);
        InputStandIn.Release("<Keyboard>/w");
        Assert.True(player.transform.position.z > 6f);
        // Deeper than z 6 inside the volume, with the centre still below 1.5.
        Assert.True(player.transform.position.y < 1.5f, "swimming holds under the surface");

        // Ascend rises to the surface line (top 4 - immersion 0.8) and holds there, the head out of the water.
        TestScene.Hold("<Keyboard>/space", 80);
        UnityHost.Frames(20);
        // Reads the Rigidbody position rather than the transform's.
        Assert.Equal(3.2f, body.position.y, 1);
        Assert.Equal(TORLERIA_MovementMode.Swimming, player.CurrentMovementMode);

        // A stroke (Jump) at the surface jumps out; re-entry waits until the volume is left.
        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        // Leaves swimming with more than 3 m/s upward.
        Assert.True(body.linearVelocity.y > 3f);
        UnityHost.Frames(60);
        // WaterCollider is read from the only water volume in the scene; 60 frames after the jump,
        // entry is still refused.
        Assert.False(player.EnterSwimmingVolume(GameObject.FindObjectOfType<TORLERIA_WaterVolume>().WaterCollider));

        // Walking out of the far side and back in swims again: one enter per avatar for its two colliders.
        InputStandIn.Set("<Keyboard>/w", 1f);
        // Past z 26 the whole 1 m deep body is beyond the far face at 25.
        Assert.True(UnityHost.RunUntil(() => player.transform.position.z > 26f, 300));
        InputStandIn.Release("<Keyboard>/w");
        InputStandIn.Set("<Keyboard>/s", 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));
        InputStandIn.Release("<Keyboard>/s");
        // Exactly three changes: the head collider adds no entry of its own.
        Assert.Equal(new[] { TORLERIA_3DMovementMode.Swimming, TORLERIA_3DMovementMode.StandardG, TORLERIA_3DMovementMode.Swimming }, modes);
    }
}

public class ModesFirstPersonSwimmingTests : EngineTest
{
    [Fact]
    public void FirstPersonSwimsWithMoveAndStrokesWithJump()
    {
        var player = ModesScene.Avatar<TORLERIA_FPVController>(new Vector3(0f, 5f, 0f));
        var body = player.GetComponent<Rigidbody>();
        // Swimming is accepted here without any water volume in the scene.
        Assert.True(player.TrySetMovementMode(TORLERIA_MovementMode.Swimming));
        TestScene.Hold("<Keyboard>/w", 50);
        // Fifty frames of W give 5 m/s along z, with no sinking to two decimals.
        Assert.Equal(5f, body.linearVelocity.z, 1);
        Assert.Equal(0f, body.linearVelocity.y, 2);
        TestScene.Hold("<Keyboard>/space", 1);
        UnityHost.Frame();
        // A one-frame jump stroke, read a frame later, gives 6 m/s upward.
        Assert.Equal(6f, body.linearVelocity.y, 1);
    }
}

public class ModesLadderTests : EngineTest
{
    static TORLERIA_Ladder Ladder(TORLERIA_LadderEntryProfile profile, System.Action<GameObject> extra = null)
    {
        TORLERIA_Ladder ladder = null;
        UnityHost.Build(() =>
        {
            // Spans y 0 to 4 and z 2.9 to 3.1; turned to face -z, toward avatars coming from z 0.
            var box = TestScene.Box("Ladder", new Vector3(0f, 2f, 3f), new Vector3(1f, 4f, 0.2f));
            box.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
            ladder = box.gameObject.AddComponent<TORLERIA_Ladder>();
            var bottom = Scenes.Child(box.gameObject, "Bottom").transform;
            // Bottom and Top are set in world space on the ladder's plane at z 3, at floor level
            // and at the top of the box.
            bottom.position = new Vector3(0f, 0f, 3f);
            var top = Scenes.Child(box.gameObject, "Top").transform;
            top.position = new Vector3(0f, 4f, 3f);
            UnityHost.Set(ladder, "bottom", bottom);
            UnityHost.Set(ladder, "top", top);
            UnityHost.Set(ladder, "entryProfile", profile);
            extra?.Invoke(box.gameObject);
        });
        return ladder;
    }

    void ClimbsByContact<T>() where T : TORLERIA_3DWalkerController, IVE3_LadderController
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        var ladder = Ladder(TORLERIA_LadderEntryProfile.AuContact);
        var player = ModesScene.Avatar<T>(Vector3.zero, true);
        var manager = player.GetComponent<TORLERIA_AvatarManager>();
        // The managed avatar starts in Marche.
        Assert.Equal("Marche", manager.CurrentPlayerStateName);

        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentLadder == ladder, 100));
        Assert.Equal("Echelle", manager.CurrentPlayerStateName);
        UnityHost.Frames(20);
        Assert.True(player.transform.position.y > 1.5f);
        // 2.45 is 0.45 in front of the face at z 2.9; the spider tests keep the same 0.45 gap from
        // their surfaces.
        Assert.True(Mathf.Abs(player.transform.position.z - 2.45f) < 0.1f, player.transform.position.ToString());
        InputStandIn.Release("<Keyboard>/w");

        // Jump leaves with the jump-off speed up and away from the ladder; the state comes back.
        TestScene.Hold("<Keyboard>/space", 1);
        UnityHost.Frame();
        Assert.Null(player.CurrentLadder);
        Assert.Equal(TORLERIA_3DMovementMode.StandardG, player.MovementMode);
        Assert.Equal("Marche", manager.CurrentPlayerStateName);
        var body = player.GetComponent<Rigidbody>();
        // Away from this ladder is -z, so the leave velocity must be more than 2 m/s upward and
        // more than 2 m/s toward -z.
        Assert.True(body.linearVelocity.y > 2f && body.linearVelocity.z < -2f, body.linearVelocity.ToString());
        // Sixty frames let the avatar land before the second climb.
        UnityHost.Frames(60);

        // Back on, it climbs out at the top.
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentLadder == ladder, 200));
        // Entry and exit each have up to 200 frames; the exit at the top leaves the centre above
        // 3.5, in Marche.
        Assert.True(UnityHost.RunUntil(() => player.CurrentLadder == null, 200));
        InputStandIn.Release("<Keyboard>/w");
        Assert.True(player.transform.position.y > 3.5f);
        Assert.Equal("Marche", manager.CurrentPlayerStateName);
    }

    [Fact]
    public void ThirdPersonEntersAnActionLadderFromItsAccessZone()
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero, true);
        var manager = player.GetComponent<TORLERIA_AvatarManager>();
        var attach = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        // The attach input is the asset's Attach action; the test expects holding R to drive it.
        UnityHost.Set(attach, "action", InputActionReference.Create(player.GetComponent<PlayerInput>().actions.FindAction("Attach")));
        // The action asks for the ladder mode on whatever interactive element the avatar is
        // currently near.
        manager.PlayerActions.Add(new PlayerAction { input = attach, avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.Ladder, targetSource = TORLERIA_AvatarRuleTargetSource.ProximityTarget });
        TORLERIA_InteractiveState state = null;
        var ladder = Ladder(TORLERIA_LadderEntryProfile.ParAction, go =>
        {
            state = go.AddComponent<TORLERIA_InteractiveState>();
            UnityHost.Set(state, "reactingInteractionInput", attach);
            go.AddComponent<TORLERIA_RuleExecutor>().GetComponent<TORLERIA_Rules>().RulesList.Add(new Rule
                { triggerRole = manager.AvatarRole, actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, targetState = InteractiveElementStates.Reacting });
            var access = Scenes.Child(go, "Access").AddComponent<BoxCollider>();
            access.isTrigger = true;
            // The trigger's 10 m depth runs along the ladder's facing, which after the turn is
            // world z.
            access.size = new Vector3(2f, 2f, 10f);
            access.gameObject.AddComponent<TORLERIA_LadderAccessTrigger>();
        });

        // Contact alone does not enter an action ladder; the access zone offers it and the action enters.
        InputStandIn.Set("<Keyboard>/w", 1f);
        UnityHost.Frames(40);
        InputStandIn.Release("<Keyboard>/w");
        Assert.Null(player.CurrentLadder);
        // The access zone has made the ladder's state the avatar's proximity element.
        Assert.Same(state, manager.ProximityInteractiveElement);
        TestScene.Hold("<Keyboard>/r", 2);
        Assert.Same(ladder, player.CurrentLadder);

        // Down past the bottom leaves the ladder.
        TestScene.Hold("<Keyboard>/s", 40);
        Assert.Null(player.CurrentLadder);
        Assert.Equal(TORLERIA_3DMovementMode.StandardG, player.MovementMode);
        UnityHost.Frames(30);
        TestScene.Hold("<Keyboard>/r", 2);
        Assert.Same(ladder, player.CurrentLadder);
        // Crouch drops off with the climb velocity (none here); from behind a front-only ladder refuses the action entry.
        TestScene.Hold("<Keyboard>/leftCtrl", 2);
        Assert.Null(player.CurrentLadder);
        UnityHost.Frames(30);
        // Puts the centre at z 4, past the back face at z 3.1.
        player.transform.position = new Vector3(0f, 1f, 4f);
        Assert.False(player.TryEnterLadder(ladder));
        // From behind, both the direct entry and the contact entry are refused.
        Assert.False(player.TryEnterLadderFromContact(ladder));
        UnityHost.Set(ladder, "accessMode", TORLERIA_LadderAccessMode.BothSides);
        // With both sides allowed, the direct entry succeeds from the same spot and keeps the
        // avatar on the back side.
        Assert.True(player.TryEnterLadder(ladder));
        UnityHost.Frames(20);
        Assert.True(player.transform.position.z > 3.3f, "behind the ladder");
    }

    [Fact]
    public void ThirdPersonClimbingIntoWaterLeavesTheLadderThroughItsExit()
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        // The water spans y 2.5 to 5.5 and z 1 to 5, so the climb reaches it partway up the
        // ladder.
        var ladder = Ladder(TORLERIA_LadderEntryProfile.AuContact, go => TestScene.Water(new Vector3(0f, 4f, 3f), new Vector3(4f, 3f, 4f)));
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero, true);
        var manager = player.GetComponent<TORLERIA_AvatarManager>();
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentLadder == ladder, 100));
        Assert.True(UnityHost.RunUntil(() => player.MovementMode == TORLERIA_3DMovementMode.Swimming, 200));
        InputStandIn.Release("<Keyboard>/w");
        // Swimming replaces the ladder and the state returns to Marche, not Echelle.
        Assert.Null(player.CurrentLadder);
        Assert.Equal("Marche", manager.CurrentPlayerStateName);
    }

    [Fact] public void ThirdPersonClimbsALadderByContact() => ClimbsByContact<TORLERIA_ThirdPersonController>();
    [Fact] public void FirstPersonClimbsALadderByContact() => ClimbsByContact<TORLERIA_FPVController>();
}

public class ModesJetpackTests : EngineTest
{
    void ThrustsUpCapped<T>() where T : TORLERIA_3DWalkerController, IVE3_MovementController
    {
        // Centre at y 11 with no ground, so the avatar falls until the jetpack pushes.
        var player = ModesScene.Avatar<T>(new Vector3(0f, 10f, 0f));
        var body = player.GetComponent<Rigidbody>();
        var input = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        UnityHost.Set(input, "action", InputActionReference.Create(player.GetComponent<PlayerInput>().actions.FindAction("Booster")));
        // The settings, and the two jetpack methods below, are fetched by name through reflection,
        // so a rename only shows up as a failure when the test runs.
        var settings = (TORLERIA_JetpackModifierSettings)typeof(T).GetProperty("JetpackSettings").GetValue(player);
        // Binds the jetpack to the Booster action, which F drives in these tests.
        UnityHost.Set(settings, "input", input);

        UnityHost.Frames(10);
        Assert.True(body.linearVelocity.y < -1f, "falls");
        InputStandIn.Set("<Keyboard>/f", 1f);
        UnityHost.Frames(100);
        // A hundred frames of thrust settle exactly at the StandardG cap, to one decimal.
        Assert.Equal(settings.StandardGMaximumSpeed, body.linearVelocity.y, 1);

        // Switched off, it thrusts no more; on again, it thrusts; in ZeroG it pushes along up.
        typeof(T).GetMethod("DesactiverJetpack").Invoke(player, null);
        UnityHost.Frames(30);
        Assert.True(body.linearVelocity.y < 0f);
        typeof(T).GetMethod("ActiverJetpack").Invoke(player, null);
        float falling = body.linearVelocity.y;
        UnityHost.Frames(60);
        // On again, with F still held, the vertical speed must rise by more than 3 in 60 frames.
        Assert.True(body.linearVelocity.y > falling + 3f);
        player.TrySetMovementMode(TORLERIA_MovementMode.ZeroG);
        // ZeroG is entered with the jetpack still on; starting from zero velocity isolates its
        // push.
        body.linearVelocity = Vector3.zero;
        UnityHost.Frames(100);
        InputStandIn.Release("<Keyboard>/f");
        Assert.True(Vector3.Angle(body.linearVelocity, player.transform.up) < 5f);
        // The push runs along the body's up within 5°, above 5 m/s and never past the ZeroG cap.
        Assert.True(body.linearVelocity.magnitude > 5f && body.linearVelocity.magnitude <= settings.ZeroGMaximumSpeed + 0.01f);
    }

    [Fact] public void ThirdPersonJetpackThrustsUp() => ThrustsUpCapped<TORLERIA_ThirdPersonController>();
    [Fact] public void FirstPersonJetpackThrustsUp() => ThrustsUpCapped<TORLERIA_FPVController>();
}

public class ModesGravityTests : EngineTest
{
    [Fact]
    public void AvatarTurnsToANewGravityAndSnapsOnDemand()
    {
        TORLERIA_GravityController gravity = null;
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(new Vector3(0f, 10f, 0f), false,
            a => gravity = a.AddComponent<TORLERIA_GravityController>());
        // The vector has length 3; only its direction shows in the checks, as the body's up turns
        // to -x.
        gravity.SetRuntimeGravityDirection(Vector3.right * 3f);
        Vector3 start = player.transform.position;
        UnityHost.Frames(40);
        Assert.True(Vector3.Angle(player.transform.up, -Vector3.right) < 1f, player.transform.up.ToString());
        // The body falls more than 1 m along +x in 40 frames.
        Assert.True(player.transform.position.x > start.x + 1f, "falls along the new gravity");

        gravity.SetAlignToGravity(false);
        gravity.SetRuntimeGravityDirection(Vector3.forward);
        // With frame-by-frame alignment off and no frame run, this call alone turns the body: up
        // to -z and forward to the argument's +y.
        gravity.AlignImmediatelyToGravity(Vector3.up);
        Assert.True(Vector3.Angle(player.transform.up, -Vector3.forward) < 0.01f);
        Assert.True(Vector3.Angle(player.transform.forward, Vector3.up) < 0.01f);
    }
}

public class ModesSpiderGTests : EngineTest
{
    static TORLERIA_SpiderGSurface Surface(string name, Vector3 center, Vector3 size, TORLERIA_SpiderGEntryProfile profile)
    {
        TORLERIA_SpiderGSurface surface = null;
        UnityHost.Build(() =>
        {
            var box = TestScene.Box(name, center, size);
            surface = box.gameObject.AddComponent<TORLERIA_SpiderGSurface>();
            // The box's own collider is the surface collider.
            UnityHost.Set(surface, "surfaceCollider", box);
            UnityHost.Set(surface, "entryProfile", profile);
        });
        return surface;
    }

    void CrawlsUpAWallAndOverItsEdge<T>() where T : TORLERIA_3DWalkerController, IVE3_SpiderGController
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        // The wall spans y 0 to 4 and z 3 to 7, so its front face is at z 3 and its top face at y
        // 4.
        var wall = Surface("Wall", new Vector3(0f, 2f, 5f), new Vector3(4f, 4f, 4f), TORLERIA_SpiderGEntryProfile.AuContact);
        var player = ModesScene.Avatar<T>(Vector3.zero, true);
        var manager = player.GetComponent<TORLERIA_AvatarManager>();
        var body = player.GetComponent<Rigidbody>();

        // Walking into the wall attaches by contact, up along the wall's normal.
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => player.CurrentSpiderGSurface == wall, 100));
        Assert.Equal("Araignee", manager.CurrentPlayerStateName);
        // While attached, the body is kinematic.
        Assert.True(body.isKinematic);
        UnityHost.Frames(10);
        // 2.55 is 0.45 off the front face at z 3.
        Assert.Equal(2.55f, player.transform.position.z, 2);
        Assert.True(player.transform.position.y > 1f, "climbs");
        // Accepts either orientation: the body's up along the wall's outward normal -z, or its
        // forward still pointing into the wall.
        Assert.True(Vector3.Angle(player.transform.up, -Vector3.forward) < 5f || Vector3.Angle(player.transform.forward, Vector3.forward) < 5f);

        // Up and round the top edge onto the top face.
        Assert.True(UnityHost.RunUntil(() => player.transform.position.y > 4.2f && player.transform.position.z > 3.5f, 200));
        InputStandIn.Release("<Keyboard>/w");
        UnityHost.Frames(20);
        Assert.Equal(TORLERIA_3DMovementMode.SpiderG, player.MovementMode);
        // 4.45 is the top face at 4 plus the same 0.45 gap.
        Assert.Equal(4.45f, player.transform.position.y, 1);

        // Jump detaches with the impulse along the top face's normal; the state comes back.
        TestScene.Hold("<Keyboard>/space", 1);
        UnityHost.Frame();
        Assert.Equal(TORLERIA_3DMovementMode.StandardG, player.MovementMode);
        Assert.Equal("Marche", manager.CurrentPlayerStateName);
        Assert.False(body.isKinematic);
        // The jump must leave more than 3 m/s upward along the top face's normal.
        Assert.True(body.linearVelocity.y > 3f, body.linearVelocity.ToString());
        // The surface just left is blocked for the re-entry delay.
        Assert.False(player.TryEnterSpiderGFromContact(wall, new Vector3(0f, 4f, 5f), Vector3.up));
    }

    [Fact] public void ThirdPersonCrawlsUpAWallAndOverItsEdge() => CrawlsUpAWallAndOverItsEdge<TORLERIA_ThirdPersonController>();
    [Fact] public void FirstPersonCrawlsUpAWallAndOverItsEdge() => CrawlsUpAWallAndOverItsEdge<TORLERIA_FPVController>();

    [Fact]
    public void AWideProbeLeavesTheFloorAtItsEdgeNotAtTheWorldOrigin()
    {
        // The probe sphere is wider than its height above the face, so past the edge it starts inside the box.
        var floor = Surface("Floor", new Vector3(10f, -0.5f, 10f), new Vector3(4f, 1f, 4f), TORLERIA_SpiderGEntryProfile.AuContact);
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(new Vector3(10f, 0f, 10f));
        UnityHost.Set(player, "spiderGSurfaceProbeDistance", 0.3f);
        UnityHost.Set(player, "spiderGSurfaceProbeRadius", 0.4f);
        // There is no avatar manager; the ground check attaches within three frames.
        UnityHost.Frames(3);
        Assert.Same(floor, player.CurrentSpiderGSurface);
        // An identity camera makes W move along +z.
        player.CameraController.transform.rotation = Quaternion.identity;
        TestScene.Hold("<Keyboard>/w", 20);
        // Past 11.9 the avatar has gone within 0.1 of the far edge at z 12.
        Assert.True(player.transform.position.z > 11.9f, player.transform.position.ToString());
    }

    [Fact]
    public void EntryFollowsTheSurfaceProfile()
    {
        // The ground check attaches to a contact surface underfoot (no avatar manager: no state needed).
        var floor = Surface("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f), TORLERIA_SpiderGEntryProfile.AuContact);
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(Vector3.zero);
        UnityHost.Frames(3);
        // The floor's top is at y 0 under the avatar at the origin.
        Assert.Same(floor, player.CurrentSpiderGSurface);
        TestScene.Hold("<Keyboard>/space", 1);
        // A one-frame jump detaches from it.
        Assert.Null(player.CurrentSpiderGSurface);

        // An action surface is entered only by the aim ray, a contact surface only by contact.
        var target = Surface("Target", new Vector3(0f, 2f, 8f), new Vector3(4f, 4f, 1f), TORLERIA_SpiderGEntryProfile.ParAction);
        Assert.False(player.TryEnterSpiderGFromContact(target, new Vector3(0f, 1f, 7.5f), -Vector3.forward));
        // The floor is a contact surface, so the aimed entry refuses it.
        Assert.False(player.TryEnterSpiderG(floor));
        // An identity camera aims the ray along +z at the target.
        player.CameraController.transform.rotation = Quaternion.identity;
        Assert.True(player.CanAttachToSpiderG(target));
        Assert.True(player.TryEnterSpiderG(target));
        UnityHost.Frames(10);
        Assert.Same(target, player.CurrentSpiderGSurface);
        // About 7 m of travel: 7.05 is 0.45 in front of the face at 7.5.
        Assert.Equal(7.05f, player.transform.position.z, 1);
    }
}

public class ModesGroundTests : EngineTest
{
    [Fact]
    public void AGroundedAvatarRestsOnTheFloorAfterALedgeWaterAndAGravityTurn()
    {
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        // The ledge's top is at y 0.3 and it spans z -2 to 2, so the avatar starts on it and steps
        // off at z 2.
        TestScene.Box("Ledge", new Vector3(0f, 0.15f, 0f), new Vector3(4f, 0.3f, 4f));
        UnityHost.Build(() => TestScene.Water(new Vector3(0f, 2f, 15f), new Vector3(20f, 4f, 20f)));
        TORLERIA_GravityController gravity = null;
        // Feet at 0.3 put the avatar on the ledge.
        var player = ModesScene.Avatar<TORLERIA_ThirdPersonController>(new Vector3(0f, 0.3f, 0f), true, a => gravity = a.AddComponent<TORLERIA_GravityController>());
        // With the 2 m body centred on the transform, the feet are 1 below the centre.
        float Feet() => player.transform.position.y - 1f;

        // Off a 0.3 m ledge, within the extended sensor range: the feet come down onto the floor.
        InputStandIn.Set("<Keyboard>/w", 1f);
        Assert.True(UnityHost.RunUntil(() => player.transform.position.z > 3.5f, 100));
        UnityHost.Frames(5);
        // The feet must end within 0.02 of the floor top at y 0.
        Assert.Equal(0f, Feet(), 0.02f);

        // Through the water and out onto the floor beyond it.
        Assert.True(UnityHost.RunUntil(() => player.CurrentMovementMode == TORLERIA_MovementMode.Swimming, 100));
        // The water ends at z 25, so past 27 the avatar is back on the floor.
        Assert.True(UnityHost.RunUntil(() => player.transform.position.z > 27f, 600));
        UnityHost.Frames(10);
        InputStandIn.Release("<Keyboard>/w");
        Assert.Equal(TORLERIA_MovementMode.StandardG, player.CurrentMovementMode);
        Assert.Equal(0f, Feet(), 0.02f);

        // Gravity turned aside and back to down.
        gravity.SetRuntimeGravityDirection(Vector3.right);
        UnityHost.Frames(20);
        gravity.SetRuntimeGravityDirection(Vector3.down);
        UnityHost.Frames(100);
        // Twenty frames of sideways gravity, then 100 frames of downward gravity, must still leave
        // the feet within 0.02 of y 0.
        Assert.Equal(0f, Feet(), 0.02f);
    }
}
