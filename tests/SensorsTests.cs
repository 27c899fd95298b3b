// Sensors (proximity, gaze caster, directional gaze, cursor hover, vision), patrols and the spawner.
using System.Collections.Generic;
using TORLERIA;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Each test builds one guard with Guard, runs frames and compares the ordered event log; xUnit
/// makes a fresh instance per test, so log and agent start empty each time.
/// </summary>
public class PatrolTests : EngineTest
{
    /// <summary>
    /// Holds waypoint names (w0, w1, ...) and the words started, completed and stopped in the order
    /// their events fire, so a whole run is checked as one joined string.
    /// </summary>
    readonly List<string> log = new List<string>();
    TORLERIA_PatrolAgent agent;

    // A guard at (gx, 0, 0) on a path whose waypoints stand at the given x; every event is logged.
    TORLERIA_PatrolAgent Guard<TMotor>(float gx, TORLERIA_PatrolTraversalMode mode, params float[] xs) where TMotor : TORLERIA_PatrolMotor
    {
        UnityHost.Build(() =>
        {
            var path = new GameObject("Path").AddComponent<TORLERIA_PatrolPath>();
            UnityHost.Set(path, "traversalMode", mode);
            for (int i = 0; i < xs.Length; i++)
            {
                var w = new GameObject("W" + i).AddComponent<TORLERIA_PatrolWaypoint>();
                w.transform.SetParent(path.transform, false);
                w.transform.position = new Vector3(xs[i], 0f, 0f);
                // Copied into a local because the lambda would otherwise capture the single
                // for-loop variable i and log the final count for every waypoint.
                string name = "w" + i;
                UnityHost.Get<UnityEvent>(w, "onReached").AddListener(() => log.Add(name));
            }
            var go = new GameObject("Guard");
            go.transform.position = new Vector3(gx, 0f, 0f);
            var motor = go.AddComponent<TMotor>();
            // A kinematic body is not moved by gravity or collisions, so only the motor displaces
            // the guard; a guard without a Rigidbody skips this.
            if (go.TryGetComponent(out Rigidbody body)) body.isKinematic = true;
            agent = go.AddComponent<TORLERIA_PatrolAgent>();
            UnityHost.Set(agent, "path", path);
            UnityHost.Set(agent, "motor", motor);
            UnityHost.Set(agent, "playOnStart", true);
            // Each tuple pairs an agent event field with the word its listener logs.
            foreach (var (field, e) in new[] { ("onPatrolStarted", "started"), ("onPathCompleted", "completed"), ("onPatrolStopped", "stopped") })
                UnityHost.Get<UnityEvent>(agent, field).AddListener(() => log.Add(e));
        });
        return agent;
    }

    [Fact]
    public void NavMeshGuardWalksTheLoopFromItsClosestWaypoint()
    {
        // From x = 3.9 the waypoints lie 3.9, 1.9 and 0.1 away, so the patrol opens at w2 and then
        // loops w0, w1, w2; five entries are started plus four arrivals.
        Guard<TORLERIA_NavMeshPatrolMotor>(3.9f, TORLERIA_PatrolTraversalMode.Loop, 0f, 2f, 4f);
        Assert.True(UnityHost.RunUntil(() => log.Count == 5, 400));
        Assert.Equal("started w2 w0 w1 w2", string.Join(" ", log));
        Assert.Equal(TORLERIA_PatrolAgentState.Moving, agent.State);
        // Having just reached w2 a second time and turned back toward w0, the guard still stands
        // between x = 2 and x = 4.
        Assert.InRange(agent.transform.position.x, 2f, 4f);
    }

    [Theory]
    [InlineData(TORLERIA_PatrolMovementMode.DirectToWaypoint, TORLERIA_PatrolSpeedMode.Constant)]
    [InlineData(TORLERIA_PatrolMovementMode.ForwardSteering, TORLERIA_PatrolSpeedMode.Accelerated)]
    public void RigidbodyGuardRunsAPingPongPath(TORLERIA_PatrolMovementMode movement, TORLERIA_PatrolSpeedMode speed)
    {
        // Starting on w0, ping-pong gives w0 w1 w2 w1 w0; both movement and speed combinations
        // must give this order and end within 0.1 of the origin.
        Guard<TORLERIA_RigidbodyPatrolMotor>(0f, TORLERIA_PatrolTraversalMode.PingPong, 0f, 2f, 4f);
        var motor = agent.GetComponent<TORLERIA_RigidbodyPatrolMotor>();
        UnityHost.Set(motor, "movementMode", movement);
        UnityHost.Set(motor, "speedMode", speed);
        Assert.True(UnityHost.RunUntil(() => log.Count == 6, 800));
        Assert.Equal("started w0 w1 w2 w1 w0", string.Join(" ", log));
        Assert.InRange(agent.transform.position.magnitude, 0f, 0.1f);
    }

    [Theory]
    [InlineData(TORLERIA_PatrolTraversalMode.Once, new[] { 0f, 2f, 4f }, "started w0 w1 w2 completed stopped")]
    [InlineData(TORLERIA_PatrolTraversalMode.Loop, new[] { 0f }, "started w0 completed stopped")]
    public void PathEndsCompleteAndStop(TORLERIA_PatrolTraversalMode mode, float[] xs, string expected)
    {
        // Once ends after its last waypoint, and a loop of a single waypoint is expected to
        // complete and stop as well; after 300 frames the motor must also have given up control.
        Guard<TORLERIA_RigidbodyPatrolMotor>(0f, mode, xs);
        UnityHost.Frames(300);
        Assert.Equal(expected, string.Join(" ", log));
        Assert.Equal(TORLERIA_PatrolAgentState.Stopped, agent.State);
        Assert.False(agent.GetComponent<TORLERIA_PatrolMotor>().HasControl);
    }

    [Fact]
    public void RandomPathNeverPicksTheWaypointItStandsOn()
    {
        Guard<TORLERIA_RigidbodyPatrolMotor>(0f, TORLERIA_PatrolTraversalMode.Random, 0f, 1f, 2f);
        // A higher top speed lets twelve arrivals fit inside the run budget.
        UnityHost.Set(agent.GetComponent<TORLERIA_RigidbodyPatrolMotor>(), "maximumSpeed", 20f);
        Assert.True(UnityHost.RunUntil(() => log.Count == 13, 2000));
        // Starting at 2 skips log[0], which is started, so only consecutive arrivals are compared.
        for (int i = 2; i < log.Count; i++) Assert.NotEqual(log[i - 1], log[i]);
        // The twelve arrivals must still visit all three waypoints.
        Assert.Equal(3, new HashSet<string>(log.GetRange(1, 12)).Count);
    }

    [Fact]
    public void WaypointsWaitTheirOwnTimeOrTheAgentDefault()
    {
        // The guard starts on w0, so it arrives at once and begins the 0.5 default wait; W1 is
        // then given its own wait of 1.
        Guard<TORLERIA_RigidbodyPatrolMotor>(0f, TORLERIA_PatrolTraversalMode.Loop, 0f, 0.5f);
        UnityHost.Set(agent, "defaultWaitTime", 0.5f);
        var second = Scenes.Find("W1").GetComponent<TORLERIA_PatrolWaypoint>();
        UnityHost.Set(second, "overrideWaitTime", true);
        UnityHost.Set(second, "waitTime", 1f);
        UnityHost.Frame();
        Assert.Equal(TORLERIA_PatrolAgentState.Waiting, agent.State);
        UnityHost.Frames(20);
        // Twenty frames in, the wait at w0 has not ended and the guard has not moved.
        Assert.Equal(new Vector3(0f, 0f, 0f), agent.transform.position);
        Assert.True(UnityHost.RunUntil(() => log.Count == 3, 100));
        // Forty-five frames after reaching w1 the guard is expected to be still waiting, since W1
        // waits 1 instead of the 0.5 default.
        UnityHost.Frames(45);
        Assert.Equal(TORLERIA_PatrolAgentState.Waiting, agent.State);
        Assert.True(UnityHost.RunUntil(() => log.Count == 4, 100));
        Assert.Equal("started w0 w1 w0", string.Join(" ", log));
    }

    [Fact]
    public void PauseHoldsPlayResumesStopEndsAndRestartStartsOver()
    {
        Guard<TORLERIA_NavMeshPatrolMotor>(0f, TORLERIA_PatrolTraversalMode.Loop, 0f, 4f);
        UnityHost.Frames(10);
        // Paused ten frames in, while the guard is between w0 and w1 at x = 4.
        agent.Pause();
        Vector3 held = agent.transform.position;
        UnityHost.Frames(10);
        Assert.Equal(TORLERIA_PatrolAgentState.Paused, agent.State);
        Assert.Equal(held, agent.transform.position);
        agent.Play();
        UnityHost.Frames(5);
        Assert.Equal(TORLERIA_PatrolAgentState.Moving, agent.State);
        // Resuming continues toward w1, so x grows past the held value.
        Assert.True(agent.transform.position.x > held.x);
        agent.Stop();
        // A second Stop must do nothing more: the expected log holds a single stopped.
        agent.Stop();
        held = agent.transform.position;
        UnityHost.Frames(5);
        Assert.Equal(held, agent.transform.position);
        Assert.Null(agent.CurrentWaypoint);
        // Restart is expected to log started and select W0 at once, before any frame runs.
        agent.Restart();
        Assert.Equal("started w0 stopped started", string.Join(" ", log));
        Assert.Equal("W0", agent.CurrentWaypoint.name);
    }

    [Fact]
    public void APauseOrStopMadeOnReachingAWaypointHolds()
    {
        Guard<TORLERIA_RigidbodyPatrolMotor>(0f, TORLERIA_PatrolTraversalMode.Loop, 0f, 2f);
        var reached = UnityHost.Get<UnityEvent>(Scenes.Find("W1").GetComponent<TORLERIA_PatrolWaypoint>(), "onReached");
        // Added after the logging listener from Guard, so w1 is logged before the pause takes
        // effect.
        reached.AddListener(agent.Pause);
        // Three entries are started, w0 and w1: the pause happens on the first arrival at w1.
        Assert.True(UnityHost.RunUntil(() => log.Count == 3, 400));
        Vector3 held = agent.transform.position;
        UnityHost.Frames(10);
        Assert.Equal((TORLERIA_PatrolAgentState.Paused, held), (agent.State, agent.transform.position));
        // On the next arrival at W1 both Pause and Stop run, in that order, and the agent must end
        // Stopped and still, with stopped logged once.
        reached.AddListener(agent.Stop);
        agent.Play();
        Assert.True(UnityHost.RunUntil(() => log.Count == 6, 800));
        held = agent.transform.position;
        UnityHost.Frames(10);
        Assert.Equal("started w0 w1 w0 w1 stopped", string.Join(" ", log));
        Assert.Equal((TORLERIA_PatrolAgentState.Stopped, held), (agent.State, agent.transform.position));
    }

    [Fact]
    public void NavMeshGuardOffTheMeshDoesNotStart()
    {
        Guard<TORLERIA_NavMeshPatrolMotor>(0f, TORLERIA_PatrolTraversalMode.Loop, 0f, 4f);
        // With the agent reported off the mesh, play-on-start must not begin: no event, state
        // Stopped, position still the origin.
        agent.GetComponent<NavMeshAgent>().isOnNavMesh = false;
        UnityHost.Frames(20);
        Assert.Empty(log);
        Assert.Equal(TORLERIA_PatrolAgentState.Stopped, agent.State);
        Assert.Equal(Vector3.zero, agent.transform.position);
    }
}

/// <summary>
/// Each test builds a gun with Build, calls Spawn directly and checks the spawned object's
/// placement, motion and lifetime.
/// </summary>
public class SpawnerTests : EngineTest
{
    TORLERIA_Spawner spawner;
    Transform point;

    // A spawner on a muzzle, its spawn point 1 m ahead and turned to face +x, firing the given prefab.
    void Build(GameObject prefab, float speed)
    {
        UnityHost.Build(() =>
        {
            spawner = new GameObject("Gun").AddComponent<TORLERIA_Spawner>();
            point = Scenes.Child(spawner.gameObject, "Muzzle").transform;
            point.localPosition = new Vector3(0f, 0f, 1f);
            // A 90 degree yaw turns the muzzle's forward from +z to world +x.
            point.localRotation = Quaternion.Euler(0f, 90f, 0f);
            UnityHost.Set(spawner, "prefab", UnityHost.Prefab(prefab));
            UnityHost.Set(spawner, "spawnPoint", point);
            UnityHost.Set(spawner, "speed", speed);
        });
        UnityHost.Frame();
    }

    [Fact]
    public void SpawnFiresABodyFromItsPointThenHoldsTheCooldownAndDestroysAfterTheLifetime()
    {
        var bullet = new GameObject("Bullet");
        bullet.AddComponent<Rigidbody>();
        Build(bullet, 10f);
        GameObject shot = spawner.Spawn();
        // The gun sits at the origin, so the muzzle's local (0, 0, 1) is also the world spawn
        // position.
        Assert.Equal(new Vector3(0f, 0f, 1f), shot.transform.position);
        Assert.True(Vector3.Distance(Vector3.right, shot.transform.forward) < 1e-4f);
        Assert.Null(shot.transform.parent);
        var body = shot.GetComponent<Rigidbody>();
        Assert.False(body.useGravity);
        // Gravity is off and the velocity is speed 10 along the muzzle's forward, +x.
        Assert.True(Vector3.Distance(new Vector3(10f, 0f, 0f), body.linearVelocity) < 1e-3f);
        // A second shot right away falls inside the cooldown and yields null; 13 frames later a
        // shot is allowed again.
        Assert.Null(spawner.Spawn());
        UnityHost.Frames(13);
        Assert.NotNull(spawner.Spawn());
        Assert.True(shot.transform.position.x > 2f);
        // The shot must survive 198 frames in all (13 plus 185) and be gone by 201, which brackets
        // its lifetime.
        UnityHost.Frames(185);
        Assert.True(shot != null);
        UnityHost.Frames(3);
        Assert.True(shot == null);
    }

    [Fact]
    public void BodiesWithoutRigidbodyGetAMoverAndMayBeParented()
    {
        // A plain object with no Rigidbody is expected to get a TORLERIA_SpawnedMover to carry its
        // motion.
        Build(new GameObject("Spark"), 5f);
        UnityHost.Set(spawner, "parentToSpawnPoint", true);
        UnityHost.Set(spawner, "directionMode", TORLERIA_SpawnDirectionMode.WorldDirection);
        // Only y is nonzero, so the spark is expected to rise from (0, 0, 1) to (0, 1, 1) in 10
        // frames while keeping x and z.
        UnityHost.Set(spawner, "worldDirection", new Vector3(0f, 2f, 0f));
        GameObject spark = spawner.Spawn();
        Assert.Equal(point, spark.transform.parent);
        Assert.NotNull(spark.GetComponent<TORLERIA_SpawnedMover>());
        UnityHost.Frames(10);
        Assert.True(Vector3.Distance(new Vector3(0f, 1f, 1f), spark.transform.position) < 1e-3f);
    }

    [Fact]
    public void A2DBodyGetsAFlatVelocityAndLosesGravityUnlessAsked()
    {
        var ball = new GameObject("Ball");
        ball.AddComponent<Rigidbody2D>().gravityScale = 3f;
        Build(ball, 4f);
        UnityHost.Set(spawner, "directionMode", TORLERIA_SpawnDirectionMode.LocalDirection);
        // The muzzle's yaw leaves its local up equal to world up, so (0, 3, 0) points along +y;
        // the expected velocity (0, 4) shows that speed 4 sets the magnitude and the length 3 does
        // not.
        UnityHost.Set(spawner, "localDirection", new Vector3(0f, 3f, 0f));
        // A zero cooldown lets the second Spawn below succeed at once.
        UnityHost.Set(spawner, "cooldown", 0f);
        var body = spawner.Spawn().GetComponent<Rigidbody2D>();
        Assert.Equal(0f, body.gravityScale);
        Assert.True(Vector2.Distance(new Vector2(0f, 4f), body.linearVelocity) < 1e-3f);
        UnityHost.Set(spawner, "useGravity", true);
        // With useGravity set, the prefab's own gravityScale of 3 is kept instead of being zeroed.
        Assert.Equal(3f, spawner.Spawn().GetComponent<Rigidbody2D>().gravityScale);
    }
}

/// <summary>A locally controlled avatar with a body, and interactive elements whose rule triggers are logged as "Name:Kind".</summary>
public abstract class SensorsTest : EngineTest
{
    /// <summary>
    /// Filled by the executors of Element and, in some tests, by sensor events.
    /// </summary>
    protected readonly List<string> log = new List<string>();
    protected TORLERIA_AvatarManager avatar;

    protected string Log => string.Join(" ", log);

    /// <summary>
    /// Builds the local avatar with a collider and a kinematic body, since Unity reports trigger
    /// contacts only when one of the pair has a rigidbody; twoD picks the 2D physics types.
    /// </summary>
    protected void Avatar(bool twoD = false)
    {
        avatar = AvatarScene.Build();
        if (twoD) { avatar.gameObject.AddComponent<BoxCollider2D>(); avatar.gameObject.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic; }
        else { avatar.gameObject.AddComponent<BoxCollider>(); avatar.gameObject.AddComponent<Rigidbody>().isKinematic = true; }
    }

    /// <summary>
    /// Assigns a fresh configuration set to DeuxD to the game manager; the 2D tests below expect
    /// casts to meet 2D colliders after this.
    /// </summary>
    protected static void Use2D()
    {
        var config = ScriptableObject.CreateInstance<TORLERIA_GameConfiguration>();
        UnityHost.Set(config, "gameDimension", TORLERIA_GameDimension.DeuxD);
        TORLERIA_GameManager.instance.AssignConfiguration(config);
    }

    /// <summary>
    /// Places a unit box collider (3D or 2D, trigger if asked) at the given spot with a rule
    /// executor that logs each trigger request, and returns its interactive state.
    /// </summary>
    protected TORLERIA_InteractiveState Element(string name, Vector3 at, bool trigger = false, bool twoD = false)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        if (twoD) go.AddComponent<BoxCollider2D>().isTrigger = trigger;
        else go.AddComponent<BoxCollider>().isTrigger = trigger;
        go.AddComponent<TORLERIA_RuleExecutor>().TriggerRequested += r => log.Add(name + ":" + r.TriggerKind);
        return go.AddComponent<TORLERIA_InteractiveState>();
    }
}

public class SensorsProximityTests : SensorsTest
{
    TORLERIA_InteractiveState door;

    /// <summary>
    /// Places the door's trigger at x = 5 with a proximity sensor and runs one frame before any
    /// walk.
    /// </summary>
    void Build(bool twoD)
    {
        UnityHost.Build(() =>
        {
            Avatar(twoD);
            door = Element("Door", new Vector3(5f, 0f, 0f), true, twoD);
            door.gameObject.AddComponent<TORLERIA_ProximitySensor>();
        });
        UnityHost.Frame();
    }

    /// <summary>
    /// Teleports the avatar along x and runs one frame so trigger entry and exit are processed.
    /// </summary>
    void Walk(float x)
    {
        avatar.transform.position = new Vector3(x, 0f, 0f);
        UnityHost.Frame();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LocalAvatarEnteringSetsTheElementAndLeavingClearsIt(bool twoD)
    {
        Build(twoD);
        // At x = 4.5 the avatar's unit box spans 4 to 5 and overlaps the door's 4.5 to 5.5; at 0
        // they are apart.
        Walk(4.5f);
        Assert.Same(door, avatar.ProximityInteractiveElement);
        Assert.Same(door, avatar.CurrentInteractiveElement);
        Walk(0f);
        Assert.Null(avatar.ProximityInteractiveElement);
        Assert.Equal("Door:SApproche Door:SEloigne", Log);
    }

    [Fact]
    public void OutsideGameplayEnteringIsIgnoredAndLeavingOnlyClears()
    {
        Build(false);
        // Outside gameplay the entry sets nothing; back in gameplay it registers, and leaving
        // under GameOver clears the element but logs no SEloigne.
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.GameOver);
        Walk(4.5f);
        Assert.Null(avatar.ProximityInteractiveElement);
        Walk(0f);
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Gameplay);
        Walk(4.5f);
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.GameOver);
        Walk(0f);
        Assert.Null(avatar.ProximityInteractiveElement);
        Assert.Equal("Door:SApproche", Log);
    }

    [Fact]
    public void RemoteAvatarsAreIgnored()
    {
        Build(false);
        // A remote avatar neither sets the element nor triggers rules.
        avatar.SetLocallyControlled(false);
        Walk(4.5f);
        Assert.Null(avatar.ProximityInteractiveElement);
        Assert.Empty(log);
    }
}

public class SensorsGazeCasterTests : SensorsTest
{
    TORLERIA_InteractiveState near, far;

    /// <summary>
    /// The eye sits at the origin looking along +z; Glass, a bare collider at z = 3, stands in
    /// front of Near at 5 and Far at 10 yet is not expected to block the look.
    /// </summary>
    public SensorsGazeCasterTests()
    {
        UnityHost.Build(() =>
        {
            Avatar();
            new GameObject("Eye").AddComponent<TORLERIA_GazeCasterSensor>();
            new GameObject("Glass").AddComponent<BoxCollider>().transform.position = new Vector3(0f, 0f, 3f);
            near = Element("Near", new Vector3(0f, 0f, 5f));
            far = Element("Far", new Vector3(0f, 0f, 10f));
        });
        UnityHost.Frame();
    }

    [Fact]
    public void TheNearestStateOnTheCentreRayIsLookedAtAndLosingTheAvatarLooksAwayOnce()
    {
        Assert.Same(near, avatar.GazeInteractiveElement);
        // At x = 3 Near's box spans 2.5 to 3.5, off the centre ray, so the ray reaches Far and
        // Near is looked away from first.
        near.transform.position = new Vector3(3f, 0f, 5f);
        UnityHost.Frame();
        Assert.Same(far, avatar.GazeInteractiveElement);
        avatar.SetLocallyControlled(false);
        // Three frames after losing control only one look-away is logged, so it is not repeated
        // each frame.
        UnityHost.Frames(3);
        Assert.Null(avatar.GazeInteractiveElement);
        Assert.Equal("Near:Regarde Near:DetourneLeRegard Far:Regarde Far:DetourneLeRegard", Log);
    }

    [Fact]
    public void OutsideGameplayTheLookIsDroppedAndMaskedLayersAreSeenThrough()
    {
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.GameOver);
        UnityHost.Frames(3);
        Assert.Null(avatar.GazeInteractiveElement);
        // Layer 2 is Unity's built-in Ignore Raycast layer; with Near on it, the ray passes on to
        // Far.
        near.gameObject.layer = 2;
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Gameplay);
        UnityHost.Frame();
        Assert.Same(far, avatar.GazeInteractiveElement);
        // The executor takes no rule outside gameplay, so only the element is dropped.
        Assert.Equal("Near:Regarde Far:Regarde", Log);
    }

    [Fact]
    public void In2DTheCentreRayMeets2DColliders()
    {
        // Panel carries a 2D collider at z = 7, and after Use2D it is the one looked at even
        // though Near's 3D box at z = 5 lies on the same ray.
        UnityHost.Build(() => Element("Panel", new Vector3(0f, 0f, 7f), twoD: true));
        Use2D();
        UnityHost.Frame();
        Assert.Equal("Panel", avatar.GazeInteractiveElement.name);
    }
}

public class SensorsDirectionalGazeTests : SensorsTest
{
    TORLERIA_DirectionalGazeSensor sensor;

    [Fact]
    public void TheAvatarLooksAheadPastItsOwnHierarchyUntilItLosesControl()
    {
        TORLERIA_InteractiveState lever = null;
        UnityHost.Build(() =>
        {
            Avatar();
            sensor = avatar.gameObject.AddComponent<TORLERIA_DirectionalGazeSensor>();
            // Badge is a child of the avatar 0.5 ahead with its own interactive state; the cast
            // must skip it and land on Lever at z = 1.
            var badge = Scenes.Child(avatar.gameObject, "Badge");
            badge.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            badge.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            badge.AddComponent<TORLERIA_InteractiveState>();
            lever = Element("Lever", new Vector3(0f, 0f, 1f));
        });
        UnityHost.Frame();
        Assert.Same(lever, avatar.GazeInteractiveElement);
        // Turned to face +x the avatar looks at nothing, which logs a look-away.
        avatar.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        UnityHost.Frame();
        Assert.Null(avatar.GazeInteractiveElement);
        avatar.transform.rotation = Quaternion.identity;
        UnityHost.Frame();
        // Losing local control drops the look once more.
        avatar.SetLocallyControlled(false);
        UnityHost.Frames(3);
        Assert.Null(avatar.GazeInteractiveElement);
        Assert.Equal("Lever:Regarde Lever:DetourneLeRegard Lever:Regarde Lever:DetourneLeRegard", Log);
    }

    [Fact]
    public void ASphereCastReachesWhatTheRayPassesBy()
    {
        UnityHost.Build(() =>
        {
            Avatar();
            sensor = avatar.gameObject.AddComponent<TORLERIA_DirectionalGazeSensor>();
            // Lever's unit box spans x = 0.1 to 1.1, so a ray along z at x = 0 misses it by 0.1
            // and only a sphere cast reaches it.
            Element("Lever", new Vector3(0.6f, 0f, 1f));
        });
        UnityHost.Frame();
        Assert.Null(avatar.GazeInteractiveElement);
        UnityHost.Set(sensor, "castType", TORLERIA_DirectionalGazeSensor.CastType.Spherecast);
        UnityHost.Frame();
        Assert.Equal("Lever", avatar.GazeInteractiveElement?.name);
    }

    /// <summary>The sign stands 0.1 off the line of sight: only the circle cast (radius 0.15) reaches it.</summary>
    [Theory]
    [InlineData(TORLERIA_DirectionalGazeSensor.CastType.Raycast, "Chest:Regarde")]
    [InlineData(TORLERIA_DirectionalGazeSensor.CastType.Spherecast, "Sign:Regarde Sign:DetourneLeRegard Chest:Regarde")]
    public void In2DItCastsAlongTheControllerFacing(TORLERIA_DirectionalGazeSensor.CastType cast, string log)
    {
        UnityHost.Build(() =>
        {
            Avatar(true);
            // The top-down controller supplies the facing; the expected logs imply it first faces
            // +x, toward Sign, before S turns it toward Chest at (0, -1).
            avatar.gameObject.AddComponent<TORLERIA_2DTopDownController>();
            sensor = avatar.gameObject.AddComponent<TORLERIA_DirectionalGazeSensor>();
            UnityHost.Set(sensor, "castType", cast);
            Element("Sign", new Vector3(1f, 0.6f, 0f), twoD: true);
            Element("Chest", new Vector3(0f, -1f, 0f), twoD: true);
        });
        Use2D();
        UnityHost.Frame();
        // Holding S for two frames turns the facing down, so both casts end on Chest; only the
        // circle cast saw Sign before.
        InputStandIn.Set("<Keyboard>/s", 1f);
        UnityHost.Frames(2);
        Assert.Equal(log, Log);
    }
}

public class SensorsCursorHoverTests : SensorsTest
{
    TORLERIA_InteractiveState screen;

    /// <summary>
    /// A camera at the origin looks along +z at Screen 5 ahead; no frame runs here, so the first
    /// Point also starts the scene.
    /// </summary>
    public SensorsCursorHoverTests()
    {
        UnityHost.Build(() =>
        {
            Avatar();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            new GameObject("Camera").AddComponent<Camera>();
            screen = Element("Screen", new Vector3(0f, 0f, 5f));
            screen.gameObject.AddComponent<TORLERIA_CursorHoverSensor>();
        });
    }

    void Point(float x, float y)
    {
        InputStandIn.Set("<Mouse>/position", new Vector2(x, y));
        UnityHost.Frame();
    }

    [Fact]
    public void PointingAtTheElementSetsTheCursorElementAndPointingAwayClearsIt()
    {
        // (960, 540) is expected to hit Screen and (0, 0) to miss it.
        Point(960f, 540f);
        Assert.Same(screen, avatar.CursorInteractiveElement);
        Point(0f, 0f);
        Assert.Null(avatar.CursorInteractiveElement);
        Assert.Equal("Screen:Survole Screen:NeSurvolePlus", Log);
    }

    [Fact]
    public void OutsideGameplayHoverIsIgnoredButLeavingStillClears()
    {
        Point(960f, 540f);
        // Under GameOver leaving still clears the element without logging NeSurvolePlus, and
        // pointing back in is ignored.
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.GameOver);
        Point(0f, 0f);
        Assert.Null(avatar.CursorInteractiveElement);
        Point(960f, 540f);
        Assert.Null(avatar.CursorInteractiveElement);
        Assert.Equal("Screen:Survole", Log);
    }
}

public class SensorsVisionTests : SensorsTest
{
    TORLERIA_VisionSensor guard;

    // A guard at the origin facing +z, seeing through a 10 x 4 x 10 volume ahead of it, walls on layer 8.
    public SensorsVisionTests()
    {
        UnityHost.Build(() =>
        {
            Avatar();
            guard = new GameObject("Guard").AddComponent<TORLERIA_VisionSensor>();
            var volume = Scenes.Child(guard.gameObject, "Volume").AddComponent<BoxCollider>();
            volume.transform.localPosition = new Vector3(0f, 0f, 5f);
            volume.size = new Vector3(10f, 4f, 10f);
            volume.isTrigger = true;
            UnityHost.Set(guard, "visionVolume", volume);
            UnityHost.Set(guard, "obstacleLayers", (LayerMask)(1 << 8));
            UnityHost.Set(guard, "useViewAngle", true);
            UnityHost.Get<UnityEvent>(guard, "onTargetDetected").AddListener(() => log.Add("detected"));
            UnityHost.Get<UnityEvent>(guard, "onTargetLost").AddListener(() => log.Add("lost"));
        });
        // Starts the avatar at z = -5, behind the guard and outside the volume, which spans z = 0
        // to 10.
        avatar.transform.position = new Vector3(0f, 0f, -5f);
    }

    [Fact]
    public void AnAvatarInSightIsDetectedAndLostOnceHiddenForItsDelay()
    {
        // z = 4 is inside the volume and straight ahead.
        avatar.transform.position = new Vector3(0f, 0f, 4f);
        UnityHost.Frames(2);
        Assert.Same(avatar, guard.CurrentTarget);
        // The wall at z = 2 on obstacle layer 8 blocks the line from guard to avatar.
        var wall = new GameObject("Wall");
        wall.layer = 8;
        wall.transform.position = new Vector3(0f, 0f, 2f);
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        // Eight hidden frames are not enough to lose the target but eighteen are, so the lose
        // delay falls between them.
        UnityHost.Frames(8);
        Assert.Equal("detected", Log);
        UnityHost.Frames(10);
        Assert.Null(guard.CurrentTarget);
        Assert.Equal("detected lost", Log);
    }

    [Fact]
    public void AnAvatarStillInsideIsSeenAgainWhenTheSensorIsReEnabled()
    {
        avatar.transform.position = new Vector3(0f, 0f, 4f);
        UnityHost.Frames(2);
        // Disabling and re-enabling with the avatar still inside is expected to detect again
        // without a lost in between.
        guard.enabled = false;
        UnityHost.Frames(2);
        guard.enabled = true;
        UnityHost.Frames(2);
        Assert.Same(avatar, guard.CurrentTarget);
        Assert.Equal("detected detected", Log);
    }

    [Fact]
    public void ADestroyedTargetIsLost()
    {
        avatar.transform.position = new Vector3(0f, 0f, 4f);
        UnityHost.Frames(2);
        Object.Destroy(avatar.gameObject);
        UnityHost.Frames(10);
        Assert.Equal("detected lost", Log);
        // ReferenceEquals checks that the field itself is null, not merely a destroyed object that
        // Unity's overloaded == would also report as null.
        Assert.True(ReferenceEquals(guard.CurrentTarget, null));
    }

    [Fact]
    public void TheNearestAvatarInTheConeIsTargetedAndKeptWhileSeen()
    {
        TORLERIA_AvatarManager other = null;
        UnityHost.Build(() =>
        {
            // A second avatar in the same role, straight ahead at z = 8.
            other = AvatarScene.Avatar(avatar.AvatarRole);
            other.gameObject.AddComponent<BoxCollider>();
            other.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            other.transform.position = new Vector3(0f, 0f, 8f);
        });
        // At (4, 0, 1) the first avatar is inside the volume but about 76 degrees off forward,
        // expected outside the view angle, so only the farther one at z = 8 is eligible.
        avatar.transform.position = new Vector3(4f, 0f, 1f);
        UnityHost.Frames(5);
        Assert.Same(other, guard.CurrentTarget);
        // With the angle check off the nearer avatar, about 4.1 away, becomes eligible, but the
        // current target is kept while still seen.
        UnityHost.Set(guard, "useViewAngle", false);
        UnityHost.Frames(10);
        Assert.Same(other, guard.CurrentTarget);
        // At z = 20 the other avatar leaves the volume, so it is lost and the first avatar is
        // detected.
        other.transform.position = new Vector3(0f, 0f, 20f);
        UnityHost.Frames(20);
        Assert.Same(avatar, guard.CurrentTarget);
        Assert.Equal("detected lost detected", Log);
    }
}

/// <summary>
/// A 3D side-scroller avatar walks into a wall marked as a SpiderG surface; once it clings, the
/// gaze caster must look through that wall.
/// </summary>
public class SensorsGazeSpiderGTests : SensorsTest
{
    [Fact]
    public void TheGazeLooksThroughTheWallTheAvatarClingsTo()
    {
        TORLERIA_InteractiveState wall = null, safe = null;
        UnityHost.Build(() =>
        {
            TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            ScrollerTopDownScene.Camera(Quaternion.identity);
            var eye = new GameObject("Eye");
            // The eye stands at height 4 looking along +x, level with Wall and Safe.
            eye.transform.SetPositionAndRotation(new Vector3(0f, 4f, 0f), Quaternion.Euler(0f, 90f, 0f));
            eye.AddComponent<TORLERIA_GazeCasterSensor>();
            wall = Element("Wall", new Vector3(3f, 5f, 0f));
            // Wall's box spans x = 2.5 to 3.5 and y = 0 to 10, so it hides Safe at (6, 4) until
            // the avatar clings to it.
            wall.GetComponent<BoxCollider>().size = new Vector3(1f, 10f, 4f);
            UnityHost.Set(wall.gameObject.AddComponent<TORLERIA_SpiderGSurface>(), "surfaceCollider", wall.GetComponent<Collider>());
            safe = Element("Safe", new Vector3(6f, 4f, 0f));
        });
        var controller = ScrollerTopDownScene.Build<TORLERIA_3DSideScrollerController>(new Vector3(0f, 1f, 0f), ScrollerTopDownScene.NewRole());
        UnityHost.Set(controller, "spiderGAvatarStateName", "Spider");
        avatar = controller.GetComponent<TORLERIA_AvatarManager>();
        UnityHost.Frames(5);
        Assert.Same(wall, avatar.GazeInteractiveElement);
        // Holding D is expected to walk the avatar into the wall until the controller reports
        // SpiderG mode.
        InputStandIn.Set("<Keyboard>/d", 1f);
        Assert.True(UnityHost.RunUntil(() => controller.CurrentMovementMode == TORLERIA_MovementMode.SpiderG, 100));
        UnityHost.Frame();
        Assert.Same(safe, avatar.GazeInteractiveElement);
        Assert.Equal("Wall:Regarde Safe:Regarde", Log);
    }
}
