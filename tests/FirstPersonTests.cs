using System.Collections.Generic;
using TORLERIA;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The first-person avatar as the game's scene holds it; call inside UnityHost.Build.</summary>
public static class FirstPersonRig
{
    public static TORLERIA_FPVController Avatar(Vector3 position)
    {
        var player = new GameObject("Player") { tag = "Player" };
        player.transform.position = position;
        player.AddComponent<Rigidbody>();
        // The body is 2 high, so with its feet on a surface its centre rests 1 above that
        // surface's top.
        player.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        player.AddComponent<TORLERIA_Mover>();
        player.AddComponent<TORLERIA_CeilingDetector>();
        TestScene.Input(player);
        player.AddComponent<TORLERIA_PlayerInputReader>();
        var controller = player.AddComponent<TORLERIA_FPVController>();

        // The yaw pivot sits 0.7 above the body centre, with the pitch pivot and the Cinemachine
        // camera nested under it; the look controller on the pitch pivot gets all three through
        // private fields.
        var yaw = new GameObject("CameraRig").transform;
        yaw.SetParent(player.transform, false);
        yaw.localPosition = new Vector3(0f, 0.7f, 0f);
        var pitch = new GameObject("PitchPivot").transform;
        pitch.SetParent(yaw, false);
        var vcam = new GameObject("CinemachineCamera").AddComponent<CinemachineCamera>();
        vcam.transform.SetParent(pitch, false);
        var look = pitch.gameObject.AddComponent<TORLERIA_FPVCameraController>();
        UnityHost.Set(look, "yawPivot", yaw);
        UnityHost.Set(look, "pitchPivot", pitch);
        UnityHost.Set(look, "cinemachineCamera", vcam);
        UnityHost.Set(controller, "fpvCameraController", look);
        return controller;
    }
}

public abstract class FirstPersonTest : EngineTest
{
    protected TORLERIA_FPVController player;
    protected Transform yaw, pitch;
    /// <summary>
    /// Filled by the handlers that BuildLevel adds, one "jump" or "land" per event.
    /// </summary>
    protected readonly List<string> events = new List<string>();

    /// <summary>Ground top at y 0 from z -5 to 5; a lower box, top at y -3, from z 5 to 25.</summary>
    protected void BuildLevel(System.Action extra = null)
    {
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(10f, 1f, 10f));
            TestScene.Box("Lower", new Vector3(0f, -3.5f, 15f), new Vector3(10f, 1f, 20f));
            // Extra pieces are built before the avatar, so they already exist when it spawns.
            extra?.Invoke();
            // At y 1 the 2-high body starts resting on the ground's top at y 0.
            player = FirstPersonRig.Avatar(new Vector3(0f, 1f, 0f));
        });
        pitch = player.GetComponentInChildren<TORLERIA_FPVCameraController>().transform;
        // The rig nests the pitch pivot directly under the yaw pivot, so its parent is the yaw
        // pivot.
        yaw = pitch.parent;
        // The avatar settles for two frames before the handlers are added, so that first touchdown
        // is not recorded.
        UnityHost.Frames(2);
        player.OnJump += v => events.Add("jump");
        player.OnLand += v => events.Add("land");
    }

    /// <summary>Holds W (and Shift) for frames, then lets go; returns the distance walked along z.</summary>
    protected float Walk(int frames, bool sprint = false)
    {
        if (sprint) InputStandIn.Set("<Keyboard>/leftShift", 1f);
        InputStandIn.Set("<Keyboard>/w", 1f);
        float z = player.transform.position.z;
        UnityHost.Frames(frames);
        InputStandIn.Release("<Keyboard>/w");
        // Shift is released even when it was not pressed. The two following frames still count
        // toward the returned distance.
        InputStandIn.Release("<Keyboard>/leftShift");
        UnityHost.Frames(2);
        return player.transform.position.z - z;
    }
}

public class FirstPersonJobTests : FirstPersonTest
{
    [Fact]
    public void WalksLooksJumpsSprintsAndFallsToTheLowerBox()
    {
        BuildLevel();
        Assert.True(player.IsGrounded());
        Assert.Equal(1f, player.transform.position.y, 2);

        float walked = Walk(10);
        Assert.InRange(walked, 1f, 1.6f);
        Assert.Equal(1f, player.transform.position.y, 2);
        float sprinted = Walk(10, sprint: true);
        // Sprinting must cover 1.3 to 1.7 times the walking distance over the same 10 frames.
        Assert.InRange(sprinted / walked, 1.3f, 1.7f);

        // A delta of -900 turns the yaw by -90 degrees, which localEulerAngles reads back as 270.
        InputStandIn.Set("<Mouse>/delta", new Vector2(-900f, 0f));
        UnityHost.Frame();
        Assert.Equal(270f, yaw.localEulerAngles.y, 1);
        Assert.Equal(pitch, player.movementReference);
        // This upward delta would turn far past the limit, so pitch stops at -85 degrees, read
        // back as 275.
        InputStandIn.Set("<Mouse>/delta", new Vector2(0f, 5000f));
        UnityHost.Frame();
        Assert.Equal(360f - 85f, pitch.localEulerAngles.x, 1);
        float x = player.transform.position.x;
        Walk(5);
        // At yaw -90 the avatar faces -x, so W moves it toward smaller x.
        Assert.True(player.transform.position.x < x - 0.5f, "W walks where the yaw pivot faces");
        // Turns the yaw back to 0 so that W leads along +z again, toward the lower box.
        InputStandIn.Set("<Mouse>/delta", new Vector2(900f, 0f));
        UnityHost.Frame();

        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(new[] { "jump" }, events);
        Assert.False(player.IsGrounded());
        float top = 0f;
        for (int i = 0; i < 100 && !player.IsGrounded(); i++)
        {
            UnityHost.Frame();
            top = Mathf.Max(top, player.transform.position.y);
        }
        Assert.Equal(new[] { "jump", "land" }, events);
        // The peak height of the body centre is checked first; it must then settle back to about
        // 1.
        Assert.InRange(top, 2.5f, 4f);
        Assert.InRange(player.transform.position.y, 0.99f, 1.11f);

        InputStandIn.Set("<Keyboard>/w", 1f);
        // The ground ends at z 5. Past z 8 the avatar is over the lower box, whose top is at y -3,
        // so it comes to rest near y -2 and lands a second time.
        for (int i = 0; i < 200 && player.transform.position.z < 8f; i++) UnityHost.Frame();
        InputStandIn.Release("<Keyboard>/w");
        UnityHost.Frames(60);
        Assert.True(player.IsGrounded());
        Assert.InRange(player.transform.position.y, -2.01f, -1.89f);
        Assert.Equal(new[] { "jump", "land", "land" }, events);
    }

    [Fact]
    public void LockPlayerStopsMoveLookAndJumpUntilUnlocked()
    {
        BuildLevel();
        // While locked, the mouse delta, the jump and the walk below must leave position, both
        // pivots and the event list unchanged.
        player.LockPlayer();
        InputStandIn.Set("<Mouse>/delta", new Vector2(300f, 300f));
        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(0f, Walk(10), 3);
        Assert.Equal(Quaternion.identity, yaw.localRotation);
        Assert.Equal(Quaternion.identity, pitch.localRotation);
        Assert.Empty(events);

        player.UnlockPlayer();
        // The delta is set again so that the unlocked frames have mouse input to turn the pivots.
        InputStandIn.Set("<Mouse>/delta", new Vector2(300f, 300f));
        TestScene.Hold("<Keyboard>/space", 2);
        Assert.Equal(new[] { "jump" }, events);
        Assert.NotEqual(Quaternion.identity, yaw.localRotation);
        Assert.NotEqual(Quaternion.identity, pitch.localRotation);
    }

    [Fact]
    public void RotateToMouseFacesTheHitOrTheRayEnd()
    {
        RotateToMouse turret = null;
        UnityHost.Build(() =>
        {
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            // The turret is a child of a turned player, so its aim is a world rotation.
            var holder = new GameObject("Player");
            // The holder is turned 90 degrees, so a correct aim must be a world rotation, not one
            // local to the turret.
            holder.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            turret = new GameObject("Turret").AddComponent<RotateToMouse>();
            turret.transform.SetParent(holder.transform, false);
            turret.transform.position = new Vector3(0f, -2f, 0f);
            turret.cam = cam;
            turret.maximumLength = 20f;
            TestScene.Box("Wall", new Vector3(4f, 0f, 10f), new Vector3(2f, 10f, 1f));
        });
        InputStandIn.Set("<Mouse>/position", new Vector2(960f, 540f));
        UnityHost.Frame();
        Vector3 ahead = new Vector3(0f, 2f, 20.3f).normalized;
        // The ray through the screen centre misses the wall, so the turret faces the ray's far
        // end: about 20 ahead of it and 2 above it.
        Assert.True(Vector3.Angle(turret.transform.forward, ahead) < 0.5f);

        // The ray through x 1344 runs 384/540 of tan 30 (0.41) across per unit ahead, and meets the wall's face z 9.5 at x 3.9.
        InputStandIn.Set("<Mouse>/position", new Vector2(1344f, 540f));
        UnityHost.Frame();
        Assert.True(Vector3.Angle(turret.transform.forward, new Vector3(3.9f, 2f, 9.5f)) < 0.5f);
    }
}

public class FirstPersonGroundTests : FirstPersonTest
{
    [Fact]
    public void NothingBelowIsNoGroundAndTheAvatarFalls()
    {
        // With no collider below, the avatar has nothing to stand on.
        UnityHost.Build(() => player = FirstPersonRig.Avatar(new Vector3(0f, 10f, 0f)));
        UnityHost.Frames(10);
        Assert.False(player.IsGrounded());
        Assert.True(player.transform.position.y < 9.5f);
    }

    [Fact]
    public void WalkingDownAStepShallowerThanTheExtendedRangeStaysGrounded()
    {
        BuildLevel();
        // The step's top is at y -0.3 and it spans z 5 to 9, so leaving the ground at z 5 means a
        // 0.3 drop.
        UnityHost.Build(() => TestScene.Box("Step", new Vector3(0f, -0.4f, 7f), new Vector3(10f, 0.2f, 4f)));
        player.transform.position = new Vector3(0f, 1f, 0f);
        UnityHost.Frames(2);
        // Clears any events from rebuilding the scene and moving the avatar back to the start.
        events.Clear();
        InputStandIn.Set("<Keyboard>/w", 1f);
        for (int i = 0; i < 200 && player.transform.position.z < 7f; i++)
        {
            UnityHost.Frame();
            // The avatar must stay grounded on every frame, and no land event may occur.
            Assert.True(player.IsGrounded());
        }
        Assert.Empty(events);
    }

    [Fact]
    public void GentleSlopesHoldTheAvatarAndSteepOnesSlide()
    {
        // The ramp is tilted 30 degrees about x, so its surface drops toward +z.
        BuildLevel(() => TestScene.Box("Ramp", new Vector3(20f, 0f, 0f), new Vector3(4f, 1f, 10f), rotation: Quaternion.Euler(30f, 0f, 0f)));
        player.transform.position = new Vector3(20f, 2f, 0f);
        UnityHost.Frames(5);
        Assert.True(player.IsGrounded());
        Assert.False(player.IsSliding());
        // It comes down onto the ramp and rests there on its uphill edge, without sliding.
        Assert.Equal(1.9f, player.transform.position.y, 2);
        Assert.Equal(-0.06f, player.transform.position.z, 2);

        // A limit of 20 degrees is now below the ramp's 30, so the same surface makes it slide.
        player.slopeLimit = 20f;
        UnityHost.Frames(5);
        Assert.True(player.IsSliding());
        Assert.True(player.transform.position.z > 0f, "slides downhill");
    }

    [Fact]
    public void CeilingEndsTheJump()
    {
        // The ceiling's underside is at y 2.7, 0.7 above the top of the resting body, which is
        // well below the free jump's peak.
        BuildLevel(() => TestScene.Box("Ceiling", new Vector3(0f, 2.8f, 0f), new Vector3(10f, 0.2f, 10f)));
        InputStandIn.Set("<Keyboard>/space", 1f);
        int frames = 0;
        // Space stays held; the loop stops once the jump and the landing are both recorded, or
        // after 60 frames.
        for (; frames < 60 && events.Count < 2; frames++) UnityHost.Frame();
        Assert.Equal(new[] { "jump", "land" }, events);
        Assert.InRange(frames, 1, 20);
    }
}
