// The avatar manager, player states and actions, rules, interactive elements, UI and game states.
using System.Collections.Generic;
using TORLERIA;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Builds a locally controlled avatar as a scene holds it (call inside UnityHost.Build): a game
/// manager, a UI manager (states "Jeu", "Dialogue", "Carte"; prompt image and text), and an avatar
/// (PlayerInput on TORLERIA_InputActions, default map Exploration) whose role's states are
/// "Exploration" (map Exploration, UI Jeu, Gameplay), "PeutInteragir" (map PeutInteragir) and
/// "Discussion" (UI Dialogue).
/// </summary>
public static class AvatarScene
{
    /// <summary>
    /// The game manager and UI manager are created first, then the avatar. The Exploration state
    /// asks the UI for "Jeu" and the game manager for Gameplay, and the first control test sees
    /// both applied even when gameState is Loading.
    /// </summary>
    public static TORLERIA_AvatarManager Build(TORLERIA_GameState gameState = TORLERIA_GameState.Gameplay)
    {
        GameManager(gameState);
        UIManager("Jeu", "Dialogue", "Carte");
        return Avatar(Role(new TORLERIA_InputActions().asset,
            State("Exploration", "Exploration", "Jeu", PlayerStateGameStateChange.Gameplay),
            State("PeutInteragir", "PeutInteragir"),
            State("Discussion", "", "Dialogue")));
    }

    /// <summary>
    /// Fills one state entry. The defaults leave uiStateName empty and gameStateChange at
    /// AucunChangement, and Discussion is built with an empty map name.
    /// </summary>
    public static PlayerStateConfiguration State(string name, string map, string uiState = "", PlayerStateGameStateChange game = PlayerStateGameStateChange.AucunChangement) =>
        new PlayerStateConfiguration { stateName = name, linkedActionMapName = map, uiStateName = uiState, gameStateChange = game };

    /// <summary>
    /// The states list is written straight into the state set's serialized field. Only then are the
    /// input actions assigned and the set attached to a role named "Joueur". The avatar and the
    /// Input helper read the actions back through role.StateSet.InputActions.
    /// </summary>
    public static TORLERIA_AvatarRole Role(InputActionAsset actions, params PlayerStateConfiguration[] states)
    {
        var set = ScriptableObject.CreateInstance<TORLERIA_AvatarStateSet>();
        UnityHost.Set(set, "states", new List<PlayerStateConfiguration>(states));
        set.AssignInputActions(actions);
        var role = ScriptableObject.CreateInstance<TORLERIA_AvatarRole>();
        role.Initialize("Joueur");
        role.AssignStateSet(set);
        return role;
    }

    /// <summary>
    /// The PlayerInput is added before the avatar manager, and the role is set afterwards through
    /// its serialized field. defaultMap gives PlayerInput its starting map, which the avatar uses
    /// to choose its first state, as the initial-state test shows.
    /// </summary>
    public static TORLERIA_AvatarManager Avatar(TORLERIA_AvatarRole role, string defaultMap = "Exploration")
    {
        var go = new GameObject("Avatar");
        TestScene.Input(go, role.StateSet.InputActions, defaultMap);
        var avatar = go.AddComponent<TORLERIA_AvatarManager>();
        UnityHost.Set(avatar, "avatarRole", role);
        return avatar;
    }

    /// <summary>An interaction input on the avatar's action (e.g. "Agir"), with a keyboard icon and its pressed icon.</summary>
    public static TORLERIA_InteractionInput Input(TORLERIA_AvatarManager avatar, string action, string text = "")
    {
        // Each interaction input gets a single icon entry, with a plain and a pressed sprite and
        // its device left at the default. The prompt tests compare the shown image against GetIcon
        // rather than against these sprites.
        var input = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        // FindAction looks the name up across all maps of the role's asset. In the tests below, F
        // performs "Booster" and E performs "Agir".
        UnityHost.Set(input, "action", InputActionReference.Create(avatar.AvatarRole.StateSet.InputActions.FindAction(action)));
        UnityHost.Set(input, "displayText", text);
        UnityHost.Set(input, "inputIcons", new List<TORLERIA_InteractionInputIcon> { new TORLERIA_InteractionInputIcon { buttonIcon = new Sprite(), pressedButtonIcon = new Sprite() } });
        return input;
    }

    /// <summary>
    /// Each name becomes a UI state whose primary root is a child object of that name, so tests can
    /// find the roots with Scenes.Find and check activeSelf. The prompt's image and text sit on the
    /// children "Icone" and "Libelle".
    /// </summary>
    public static TORLERIA_UIManager UIManager(params string[] stateNames)
    {
        var go = new GameObject("UI");
        var states = new List<TORLERIA_UIStateConfiguration>();
        foreach (string stateName in stateNames)
            states.Add(new TORLERIA_UIStateConfiguration { stateName = stateName, primaryRoot = Scenes.Child(go, stateName), onEnterState = new UnityEvent(), onExitState = new UnityEvent() });
        var ui = go.AddComponent<TORLERIA_UIManager>();
        UnityHost.Set(ui, "uiStates", states);
        UnityHost.Set(ui, "interactionInputImage", Scenes.Child(go, "Icone").AddComponent<UnityEngine.UI.Image>());
        UnityHost.Set(ui, "interactionInputText", Scenes.Child(go, "Libelle").AddComponent<TMPro.TextMeshProUGUI>());
        return ui;
    }

    /// <summary>
    /// Only the starting state is set; the game state tests build the manager with Gameplay and
    /// check pausing, scene loading and duplicate removal against it.
    /// </summary>
    public static TORLERIA_GameManager GameManager(TORLERIA_GameState initial = TORLERIA_GameState.Gameplay)
    {
        var game = new GameObject("Game").AddComponent<TORLERIA_GameManager>();
        UnityHost.Set(game, "initialGameState", initial);
        return game;
    }
}

public class AvatarControlTests : EngineTest
{
    /// <summary>
    /// Listeners and the rule are attached inside the Build callback. The avatar's first state
    /// entry has therefore already been counted once Build returns.
    /// </summary>
    [Fact]
    public void EnablingALocalAvatarEntersTheStateOfItsMapAndReleasingControlUndoesIt()
    {
        TORLERIA_AvatarManager avatar = null;
        var changes = new List<string>();
        int ruleFeedbacks = 0;
        Transform head = null;
        UnityHost.Build(() =>
        {
            // The game starts in Loading. The Gameplay change of the Exploration state is what
            // produces the Gameplay asserted below.
            avatar = AvatarScene.Build(TORLERIA_GameState.Loading);
            avatar.PlayerStateChanged += (from, to) => changes.Add(to.stateName);
            var rules = avatar.gameObject.AddComponent<TORLERIA_AvatarRules>();
            var feedbacks = new UnityEvent();
            feedbacks.AddListener(() => ruleFeedbacks++);
            // This rule is added after the avatar within the same build, yet it still runs for the
            // first Exploration entry, giving exactly one feedback.
            rules.Rules.Add(new TORLERIA_AvatarRule { avatarStateName = "Exploration", feedbacks = feedbacks });
            // A child transform resolves to its avatar through the registry, both by
            // FindForTransform and by ResolveLocalAvatar.
            head = Scenes.Child(avatar.gameObject, "Head").transform;
        });

        Assert.Equal(new[] { "Exploration" }, changes);
        Assert.Equal(1, ruleFeedbacks);
        Assert.Equal("Exploration", avatar.CurrentActionMap.name);
        Assert.Equal("Jeu", TORLERIA_UIManager.instance.CurrentStateName);
        Assert.Equal(TORLERIA_GameState.Gameplay, TORLERIA_GameManager.instance.CurrentGameState);
        Assert.Same(avatar, TORLERIA_AvatarRegistry.PrimaryLocalAvatar);
        Assert.Same(avatar, TORLERIA_AvatarRegistry.FindForTransform(head));
        Assert.Same(avatar, TORLERIA_AvatarRegistry.ResolveLocalAvatar(head));

        var performed = new List<string>();
        avatar.InputActionPerformed += a => performed.Add(a.name);
        // With F held, the next frame performs Booster, and it is the only action reported.
        InputStandIn.Set("<Keyboard>/f", 1f);
        UnityHost.Frame();
        Assert.Equal(new[] { "Booster" }, performed);

        // Local control is released. After a release frame, pressing F again performs nothing
        // more. PlayerInput is disabled, and the registry no longer gives this avatar as primary
        // or for its child.
        avatar.SetLocallyControlled(false);
        InputStandIn.Release("<Keyboard>/f");
        UnityHost.Frame();
        InputStandIn.Set("<Keyboard>/f", 1f);
        UnityHost.Frame();
        Assert.Single(performed);
        Assert.False(avatar.MyPlayerInput.enabled);
        Assert.Null(TORLERIA_AvatarRegistry.PrimaryLocalAvatar);
        Assert.Null(TORLERIA_AvatarRegistry.ResolveLocalAvatar(head));
    }

    /// <summary>
    /// The first state comes from three sources in order of preference: an initial state set in the
    /// state set, then the state whose map is PlayerInput's default map, then the first state in
    /// the list.
    /// </summary>
    [Fact]
    public void TheInitialStateWinsOverTheMapAndTheFirstStateIsTheLastResort()
    {
        TORLERIA_AvatarManager withInitial = null, withoutMap = null;
        UnityHost.Build(() =>
        {
            withInitial = AvatarScene.Build();
            // Set inside the build with an empty first argument, so it is in place when the avatar
            // picks its first state. It overrides Exploration, the state matching the default map.
            withInitial.AvatarRole.StateSet.SetInitialState("", "Discussion");
            var role = AvatarScene.Role(new TORLERIA_InputActions().asset, AvatarScene.State("Premier", "Exploration"), AvatarScene.State("Second", ""));
            // The default map PeutInteragir matches no state of this role. The avatar therefore
            // takes the first state, Premier, and switches PlayerInput to that state's Exploration
            // map.
            withoutMap = AvatarScene.Avatar(role, "PeutInteragir");
        });

        Assert.Equal("Discussion", withInitial.CurrentPlayerStateName);
        Assert.Equal("Premier", withoutMap.CurrentPlayerStateName);
        Assert.Equal("Exploration", withoutMap.CurrentActionMap.name);
    }
}

public class AvatarStateSwitchTests : EngineTest
{
    TORLERIA_AvatarManager avatar;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test here starts from a freshly built
    /// avatar in Exploration.
    /// </summary>
    public AvatarStateSwitchTests() => UnityHost.Build(() => avatar = AvatarScene.Build());

    [Fact]
    public void SwitchesByIdOrNameQueueANestedSwitchAndReturnFromDiscussion()
    {
        // Index 2 is Discussion, the third state given to AvatarScene.Build; switching by its id
        // works like switching by name.
        string discussionId = avatar.PlayerStates[2].stateId;
        avatar.SwitchPlayerState(discussionId);
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
        Assert.Equal("Dialogue", TORLERIA_UIManager.instance.CurrentStateName);
        // Only the Dialogue root is active: the UI switch deactivates the previous state's root.
        Assert.True(Scenes.Find("Dialogue").activeSelf);
        Assert.False(Scenes.Find("Jeu").activeSelf);
        avatar.ReturnToStateBeforeDiscussion();
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);

        // Entering PeutInteragir asks for Discussion: it runs once the first switch is over.
        var seen = new List<string>();
        // The listener asks for Discussion while the PeutInteragir notification is running. The
        // assertion inside checks that CurrentPlayerState already equals the new state in every
        // notification, nested request included.
        avatar.PlayerStateChanged += (from, to) =>
        {
            seen.Add(to.stateName);
            if (to.stateName == "PeutInteragir" && seen.Count == 1) avatar.SwitchPlayerState("Discussion");
            Assert.Equal(to, avatar.CurrentPlayerState);
        };
        avatar.SwitchPlayerState("PeutInteragir");
        Assert.Equal(new[] { "PeutInteragir", "Discussion" }, seen);
        // The return from Discussion goes back to the state it was entered from, PeutInteragir,
        // together with that state's action map.
        avatar.ReturnToStateBeforeDiscussion();
        Assert.Equal("PeutInteragir", avatar.CurrentPlayerStateName);
        Assert.Equal("PeutInteragir", avatar.CurrentActionMap.name);

        // A second return made outside Discussion, followed by a switch to an unknown name, leaves
        // the avatar in PeutInteragir.
        avatar.ReturnToStateBeforeDiscussion();
        avatar.SwitchPlayerState("Inconnu");
        Assert.Equal("PeutInteragir", avatar.CurrentPlayerStateName);
    }

    [Fact]
    public void AMapSwitchedElsewhereIsFollowedInUpdate()
    {
        // Entering PeutInteragir asks for Discussion: it runs once the map's transition is over.
        var seen = new List<string>();
        // Here the state change starts from PlayerInput switching its map directly. The avatar
        // follows in its next frame, and the nested request for Discussion runs after that.
        avatar.PlayerStateChanged += (from, to) => { seen.Add(to.stateName); if (to.stateName == "PeutInteragir") avatar.SwitchPlayerState("Discussion"); };
        avatar.MyPlayerInput.SwitchCurrentActionMap("PeutInteragir");
        UnityHost.Frame();
        Assert.Equal(new[] { "PeutInteragir", "Discussion" }, seen);
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
    }
}

public class AvatarActionTests : EngineTest
{
    TORLERIA_AvatarManager avatar;

    public AvatarActionTests() => UnityHost.Build(() => avatar = AvatarScene.Build());

    /// <summary>
    /// Builds a state change with a target state and a return state. An empty return name is used
    /// by actions that do not switch back.
    /// </summary>
    static PlayerActionStateChange Change(PlayerActionStateTarget target, string state, string back) =>
        new PlayerActionStateChange { target = target, targetStateName = state, returnStateName = back };

    // An element that turns Reacting, and puts the avatar in PeutInteragir, when it approaches.
    TORLERIA_InteractiveState Door(TORLERIA_InteractionInput input)
    {
        // The door is built in its own UnityHost.Build, after the avatar. Its rule goes on the
        // TORLERIA_Rules component, which GetComponent finds right after TORLERIA_RuleExecutor is
        // added.
        TORLERIA_InteractiveState door = null;
        UnityHost.Build(() =>
        {
            var go = new GameObject("Porte");
            door = go.AddComponent<TORLERIA_InteractiveState>();
            UnityHost.Set(door, "reactingInteractionInput", input);
            go.AddComponent<TORLERIA_RuleExecutor>();
            // An approach by the avatar's role sets the door Reacting and the avatar
            // PeutInteragir, as the prompt test asserts. reactingInteractionInput is the input the
            // Reacting door offers.
            go.GetComponent<TORLERIA_Rules>().AddRule(new Rule { triggerRole = avatar.AvatarRole, triggerKind = TriggerKind.SApproche, avatarStateName = "PeutInteragir", targetState = InteractiveElementStates.Reacting });
        });
        return door;
    }

    [Fact]
    public void APressRunsTheFirstEligibleActionWhichReturnsAfterItsDelay()
    {
        var booster = AvatarScene.Input(avatar, "Booster");
        // The first action on Booster changes the avatar, UI and game manager at once and returns
        // after 0.1 s. Its 1 s cooldown lets the second action on the same input run on the next
        // press.
        avatar.PlayerActions.Add(new PlayerAction
        {
            input = booster, exitMode = PlayerInputTransitionExitMode.ApresDelai, exitDelay = 0.1f, cooldown = 1f,
            stateChanges =
            {
                Change(PlayerActionStateTarget.Avatar, "Discussion", "Exploration"),
                Change(PlayerActionStateTarget.UIManager, "Carte", "Dialogue"),
                new PlayerActionStateChange { target = PlayerActionStateTarget.GameManager, targetGameState = TORLERIA_GameState.Pause, returnGameState = TORLERIA_GameState.Gameplay },
            },
        });
        avatar.PlayerActions.Add(new PlayerAction { input = booster, stateChanges = { Change(PlayerActionStateTarget.Avatar, "PeutInteragir", "") } });

        // Holding F runs only the first action: the avatar goes to Discussion, the UI to Carte,
        // and the game to Pause, which sets the time scale to 0.
        InputStandIn.Set("<Keyboard>/f", 1f);
        UnityHost.Frame();
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
        Assert.Equal("Carte", TORLERIA_UIManager.instance.CurrentStateName);
        Assert.Equal(0f, Time.timeScale);

        // The exit waits in real time although the game is paused; the UI return is skipped since the avatar's return left "Carte".
        UnityHost.Frames(6);
        // Six frames later the 0.1 s delay has passed despite the time scale of 0, and every
        // return has run.
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);
        Assert.Equal("Jeu", TORLERIA_UIManager.instance.CurrentStateName);
        Assert.Equal(TORLERIA_GameState.Gameplay, TORLERIA_GameManager.instance.CurrentGameState);

        // During the first action's cooldown the next one on the same input runs.
        InputStandIn.Release("<Keyboard>/f");
        // A release frame comes before TestScene.Press, so the press counts as a new one.
        UnityHost.Frame();
        TestScene.Press("<Keyboard>/f");
        Assert.Equal("PeutInteragir", avatar.CurrentPlayerStateName);
    }

    [Fact]
    public void ADirectionalActionChangesTheHitElementAndTheMovementModeLeavesItsImpactAndExitsOnRelease()
    {
        // The target sits 3 units along z from the avatar at the origin, with a 3D collider that
        // the directional cast reaches within maxDistance 10.
        TORLERIA_InteractiveState target = null;
        UnityHost.Build(() =>
        {
            var wall = new GameObject("Cible");
            wall.transform.position = new Vector3(0f, 0f, 3f);
            wall.AddComponent<BoxCollider>();
            target = wall.AddComponent<TORLERIA_InteractiveState>();
        });
        int feedbacks = 0, exits = 0;
        // AuRelachement keeps the action active while the mouse button is held. Feedbacks run on
        // the press, and onExitState runs only on release.
        var action = new PlayerAction
        {
            input = AvatarScene.Input(avatar, "TirerAvecOrbe"), exitMode = PlayerInputTransitionExitMode.AuRelachement,
            targetSource = TORLERIA_AvatarRuleTargetSource.DirectionalAction, targetState = InteractiveElementStates.Completed, maxDistance = 10f,
            avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.ZeroG,
            instantiateAtImpact = true, impactPrefab = UnityHost.Prefab(new GameObject("Impact")), impactSurfaceOffset = 0.05f,
            stateChanges = { Change(PlayerActionStateTarget.Avatar, "Discussion", "Exploration") },
        };
        action.feedbacks.AddListener(() => feedbacks++);
        action.onExitState.AddListener(() => exits++);
        avatar.PlayerActions.Add(action);
        // The walker controller is what receives the ZeroG movement mode change.
        var walker = avatar.gameObject.AddComponent<TORLERIA_3DWalkerController>();

        InputStandIn.Set("<Mouse>/leftButton", 1f);
        UnityHost.Frame();
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
        Assert.Equal(InteractiveElementStates.Completed, target.CurrentState);
        Assert.Equal(1, feedbacks);
        Assert.Equal(TORLERIA_3DMovementMode.ZeroG, walker.MovementMode);
        // The impact lands on the target's near face at z 2.5 (centre 3, a 1-unit box), pulled
        // back toward the avatar by impactSurfaceOffset: 3 − 0.5 − 0.05 = 2.45.
        Assert.Equal(new Vector3(0f, 0f, 2.45f), Scenes.Find("Impact(Clone)").transform.position);
        Assert.Equal(0, exits);

        InputStandIn.Release("<Mouse>/leftButton");
        UnityHost.Frame();
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);
        Assert.Equal(1, exits);
    }

    [Fact]
    public void AReactingElementOffersItsPromptAndItsInputActsOnIt()
    {
        var agir = AvatarScene.Input(avatar, "Agir", "Ouvrir");
        TORLERIA_InteractiveState door = Door(agir);
        avatar.PlayerActions.Add(new PlayerAction
        {
            input = agir, targetSource = TORLERIA_AvatarRuleTargetSource.ProximityTarget, targetState = InteractiveElementStates.Completed,
            stateChanges = { Change(PlayerActionStateTarget.Avatar, "Exploration", "") },
        });
        // The door is set as the proximity element, so the action's ProximityTarget source reaches
        // it.
        avatar.SetProximityInteractiveElement(door);

        // The approach trigger reports success. After one frame the avatar is in PeutInteragir
        // with the door as its contextual element, and the UI shows the input's text "Ouvrir" and
        // its keyboard icon.
        Assert.True(door.GetComponent<TORLERIA_RuleExecutor>().TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SApproche, "", avatar));
        UnityHost.Frame();
        var text = Scenes.Find("Libelle").GetComponent<TMPro.TMP_Text>();
        var icon = Scenes.Find("Icone").GetComponent<UnityEngine.UI.Image>();
        Assert.Equal("PeutInteragir", avatar.CurrentPlayerStateName);
        Assert.Same(door, avatar.ContextualInteractiveElement);
        Assert.Equal("Ouvrir", text.text);
        Assert.Same(agir.GetIcon(TORLERIA_InputDevice.KeyboardMouse, false), icon.sprite);

        // E performs Agir: the action sets the door Completed and moves the avatar back to
        // Exploration, which clears the contextual element. The prompt empties one frame later.
        InputStandIn.Set("<Keyboard>/e", 1f);
        UnityHost.Frame();
        Assert.Equal(InteractiveElementStates.Completed, door.CurrentState);
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);
        Assert.Null(avatar.ContextualInteractiveElement);
        UnityHost.Frame();
        Assert.Equal("", text.text);
        Assert.False(icon.gameObject.activeSelf);
    }

    [Fact]
    public void ALadderEntryWithNoLadderInReachIsRefusedAndConsumesThePress()
    {
        var agir = AvatarScene.Input(avatar, "Agir");
        TORLERIA_InteractiveState door = Door(agir);
        // The first action asks for the Ladder movement mode on a gaze target that is never set,
        // so it is refused. The press is still used up, so the second action on the same input
        // never switches to Discussion.
        avatar.PlayerActions.Add(new PlayerAction { input = agir, targetSource = TORLERIA_AvatarRuleTargetSource.GazeTarget, avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.Ladder, targetState = InteractiveElementStates.Completed });
        avatar.PlayerActions.Add(new PlayerAction { input = agir, stateChanges = { Change(PlayerActionStateTarget.Avatar, "Discussion", "") } });
        // The approach leaves the door Reacting and the avatar in PeutInteragir, which are the
        // states asserted after the press.
        door.GetComponent<TORLERIA_RuleExecutor>().TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SApproche, "", avatar);

        TestScene.Press("<Keyboard>/e");
        Assert.Equal(InteractiveElementStates.Reacting, door.CurrentState);
        Assert.Equal("PeutInteragir", avatar.CurrentPlayerStateName);
    }

    [Fact]
    public void ASupplementalMapStaysEnabledUntilItsLastOwnerLeaves()
    {
        TORLERIA_AvatarManager solo = null;
        // This role has a single state whose map is Exploration. No state owns the map holding
        // Agir, so that map can be kept open as a supplemental one.
        UnityHost.Build(() => solo = AvatarScene.Avatar(AvatarScene.Role(new TORLERIA_InputActions().asset, AvatarScene.State("Exploration", "Exploration"))));
        var agir = AvatarScene.Input(solo, "Agir");
        // Registration changes the enabled flag of the avatar's own instance of the action, which
        // ResolvePlayerInputAction returns.
        InputAction action = solo.ResolvePlayerInputAction(agir.Action);
        var first = new GameObject("Jetpack");
        var second = new GameObject("Zone");

        // Two owners register the same map. It stays enabled until both have unregistered, and the
        // state's current map stays enabled alongside it.
        solo.RegisterSupplementalActionMap(first, agir);
        solo.RegisterSupplementalActionMap(second, agir);
        Assert.True(action.enabled);
        Assert.True(solo.CurrentActionMap.enabled);
        solo.UnregisterSupplementalActionMap(first);
        Assert.True(action.enabled);
        solo.UnregisterSupplementalActionMap(second);
        Assert.False(action.enabled);

        // A map linked to a state is the state machine's, never a supplemental one.
        avatar.RegisterSupplementalActionMap(first, AvatarScene.Input(avatar, "Agir"));
        // On the shared avatar, Agir's map PeutInteragir is linked to a state. Registering it as
        // supplemental therefore leaves it disabled while the avatar is in Exploration.
        Assert.False(avatar.MyPlayerInput.actions.FindActionMap("PeutInteragir").enabled);
    }
}

public class AvatarRulesTests : EngineTest
{
    /// <summary>
    /// Only elements with z above 0 get a 3D collider at that distance along z, so only they can be
    /// hit by a directional cast. The others are reached as proximity, gaze or cursor targets.
    /// </summary>
    static TORLERIA_InteractiveState Element(string name, float z = 0f)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(0f, 0f, z);
        if (z > 0f) go.AddComponent<BoxCollider>();
        return go.AddComponent<TORLERIA_InteractiveState>();
    }

    [Fact]
    public void EnteringAStateFiresItsRulesOnTheirTargets()
    {
        TORLERIA_AvatarManager avatar = null;
        TORLERIA_InteractiveState near = null, looked = null, hovered = null, ahead = null;
        int fired = 0, others = 0;
        UnityHost.Build(() =>
        {
            avatar = AvatarScene.Build();
            near = Element("Proche"); looked = Element("Regarde"); hovered = Element("Survole"); ahead = Element("Devant", 3f);
            var rules = avatar.gameObject.AddComponent<TORLERIA_AvatarRules>().Rules;
            // Five rules: Discussion by name on the proximity target, a space-padded name on the
            // gaze target with no state set, the Discussion id on the cursor target, a directional
            // rule, and one for Exploration.
            rules.Add(new TORLERIA_AvatarRule { avatarStateName = "Discussion", targetSource = TORLERIA_AvatarRuleTargetSource.ProximityTarget, targetState = InteractiveElementStates.Completed });
            rules.Add(new TORLERIA_AvatarRule { avatarStateName = " Discussion ", targetSource = TORLERIA_AvatarRuleTargetSource.GazeTarget });
            rules.Add(new TORLERIA_AvatarRule { avatarStateId = avatar.PlayerStates[2].stateId, targetSource = TORLERIA_AvatarRuleTargetSource.CursorTarget, targetState = InteractiveElementStates.None });
            rules.Add(new TORLERIA_AvatarRule { avatarStateName = "Discussion", targetSource = TORLERIA_AvatarRuleTargetSource.DirectionalAction, targetState = InteractiveElementStates.Completed });
            rules.Add(new TORLERIA_AvatarRule { avatarStateName = "Exploration" });
            rules[0].feedbacks.AddListener(() => fired++);
            rules[4].feedbacks.AddListener(() => others++);
        });
        avatar.SetProximityInteractiveElement(near);
        avatar.SetGazeInteractiveElement(looked);
        avatar.SetCursorInteractiveElement(hovered);

        // Entering Discussion runs the first four rules on their targets. The padded name still
        // matches, and its unset target state gives Reacting. The id rule sets None, and the cast
        // hits the element at z 3. The Exploration rule has run once in all.
        avatar.SwitchPlayerState("Discussion");
        Assert.Equal(1, fired);
        Assert.Equal(1, others);
        Assert.Equal(InteractiveElementStates.Completed, near.CurrentState);
        Assert.Equal(InteractiveElementStates.Reacting, looked.CurrentState);
        Assert.Equal(InteractiveElementStates.None, hovered.CurrentState);
        Assert.Equal(InteractiveElementStates.Completed, ahead.CurrentState);
        // The avatar's current interactive element is the proximity target.
        Assert.Same(near, avatar.CurrentInteractiveElement);

        // Outside gameplay no rule runs.
        TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Pause);
        // With the game paused, leaving Discussion and entering it again runs no rule.
        avatar.SwitchPlayerState("PeutInteragir");
        avatar.SwitchPlayerState("Discussion");
        Assert.Equal(1, fired);
    }

    [Fact]
    public void InA2DGameADirectionalRuleCastsAlongTheAvatarsFacing()
    {
        TORLERIA_AvatarManager avatar = null;
        TORLERIA_InteractiveState ahead = null;
        UnityHost.Build(() =>
        {
            avatar = AvatarScene.Build();
            // A 1×1 2D box three units along x, where the 3D test above placed its target along z.
            ahead = TestScene.Box2D("Devant", new Vector2(3f, 0f), new Vector2(1f, 1f)).gameObject.AddComponent<TORLERIA_InteractiveState>();
            avatar.gameObject.AddComponent<TORLERIA_AvatarRules>().Rules.Add(new TORLERIA_AvatarRule { avatarStateName = "Discussion", targetSource = TORLERIA_AvatarRuleTargetSource.DirectionalAction, targetState = InteractiveElementStates.Completed });
        });
        // The configuration is switched to 2D after the build; the directional rule then finds the
        // 2D box three units along x.
        var config = ScriptableObject.CreateInstance<TORLERIA_GameConfiguration>();
        UnityHost.Set(config, "gameDimension", TORLERIA_GameDimension.DeuxD);
        TORLERIA_GameManager.instance.AssignConfiguration(config);

        avatar.SwitchPlayerState("Discussion");
        Assert.Equal(InteractiveElementStates.Completed, ahead.CurrentState);
    }
}

public class InteractiveStateTests : EngineTest
{
    [Fact]
    public void RequestsChangeTheStateAndReactingAndCompletedReturnAfterTheirDelay()
    {
        TORLERIA_InteractiveState element = null;
        var changes = new List<InteractiveElementStates>();
        UnityHost.Build(() =>
        {
            element = new GameObject("Levier").AddComponent<TORLERIA_InteractiveState>();
            // Reacting returns to Completed after 0.1 s, and Completed returns to Idle at once
            // because its delay is 0.
            UnityHost.Set(element, "autoReturnFromReacting", true);
            UnityHost.Set(element, "reactingReturnDelay", 0.1f);
            UnityHost.Set(element, "reactingReturnState", InteractiveElementStates.Completed);
            UnityHost.Set(element, "autoReturnFromCompleted", true);
            UnityHost.Set(element, "completedReturnDelay", 0f);
            UnityHost.Set(element, "completedReturnState", InteractiveElementStates.Idle);
            element.StateChanged += changes.Add;
        });
        // The first frame enters Idle, which is the only change so far.
        UnityHost.Frame();
        Assert.Equal(new[] { InteractiveElementStates.Idle }, changes);

        element.PasserEnReacting();
        // After four frames the 0.1 s delay has not yet run out. Two more frames and Reacting has
        // gone to Completed and straight on to Idle.
        UnityHost.Frames(4);
        Assert.Equal(InteractiveElementStates.Reacting, element.CurrentState);
        UnityHost.Frames(2);
        Assert.Equal(new[] { InteractiveElementStates.Idle, InteractiveElementStates.Reacting, InteractiveElementStates.Completed, InteractiveElementStates.Idle }, changes);

        // A listener takes the change over; a change before the delay cancels the return.
        element.StateChangeRequested += request => { if (request.RequestedState == InteractiveElementStates.None) request.MarkHandled(); };
        // The listener marks the None request handled, so no change is made. The Reacting request
        // and the Idle after it are changes 5 and 6, and that Idle cancels Reacting's pending
        // return.
        element.PasserEnNone();
        element.RequestStateChange(InteractiveElementStates.Reacting);
        element.PasserEnIdle();
        UnityHost.Frames(10);
        Assert.Equal(InteractiveElementStates.Idle, element.CurrentState);
        Assert.Equal(6, changes.Count);

        // A zero-delay return to a state with its own timed return: a later change cancels that one too.
        UnityHost.Set(element, "reactingReturnDelay", 0f);
        UnityHost.Set(element, "completedReturnDelay", 0.1f);
        element.PasserEnReacting();
        Assert.Equal(InteractiveElementStates.Completed, element.CurrentState);
        element.ApplyState(InteractiveElementStates.None);
        UnityHost.Frames(10);
        Assert.Equal(InteractiveElementStates.None, element.CurrentState);
    }

    [Fact]
    public void TheAvatarSendsANamedStateOnceToEachOfItsTargets()
    {
        TORLERIA_AvatarManager avatar = null;
        TORLERIA_InteractiveState element = null;
        int requests = 0;
        UnityHost.Build(() =>
        {
            avatar = AvatarScene.Build();
            element = new GameObject("Levier").AddComponent<TORLERIA_InteractiveState>();
        });
        element.StateChangeRequested += request => requests++;
        // The element is both the gaze target and the cursor target. Over the two calls, one with
        // a lower-case name, it receives a single request and ends Completed.
        avatar.SetGazeInteractiveElement(element);
        avatar.SetCursorInteractiveElement(element);
        avatar.PasserLElementInteractifA("completed");
        avatar.PasserLElementInteractifA("Completed");
        Assert.Equal(InteractiveElementStates.Completed, element.CurrentState);
        Assert.Equal(1, requests);
    }
}

public class InteractiveFeedbackTests : EngineTest
{
    [Fact]
    public void EachStateChangesItsResourcesThenInvokesItsEvent()
    {
        TORLERIA_InteractiveState element = null;
        TORLERIA_InteractiveFeedbacks feedbacks = null;
        // One resource starting at 50. Each state's resource feedbacks change it before that
        // state's event reads it.
        var resource = new TORLERIA_ObjectResource { resourceId = "energie", current = 50f };
        TORLERIA_ResourceFeedback Feedback(TORLERIA_ResourceModificationMode mode, float amount = 0f) =>
            new TORLERIA_ResourceFeedback { resourceId = "energie", modificationMode = mode, amount = amount };
        UnityHost.Build(() =>
        {
            var go = new GameObject("Batterie");
            UnityHost.Set(go.AddComponent<TORLERIA_ObjectResources>(), "resources", new List<TORLERIA_ObjectResource> { resource });
            var child = Scenes.Child(go, "Voyant");
            // The resource sits on the parent, and the feedbacks on the child still change it.
            element = child.AddComponent<TORLERIA_InteractiveState>();
            feedbacks = child.AddComponent<TORLERIA_InteractiveFeedbacks>();
            UnityHost.Set(feedbacks, "reactingResourceFeedbacks", new List<TORLERIA_ResourceFeedback> { Feedback(TORLERIA_ResourceModificationMode.Add, 30f), Feedback(TORLERIA_ResourceModificationMode.Remove, 5f) });
            UnityHost.Set(feedbacks, "completedResourceFeedbacks", new List<TORLERIA_ResourceFeedback> { Feedback(TORLERIA_ResourceModificationMode.Fill) });
            UnityHost.Set(feedbacks, "noneResourceFeedbacks", new List<TORLERIA_ResourceFeedback> { Feedback(TORLERIA_ResourceModificationMode.Empty) });
            UnityHost.Set(feedbacks, "idleResourceFeedbacks", new List<TORLERIA_ResourceFeedback> { Feedback(TORLERIA_ResourceModificationMode.Set, 20f) });
        });
        var seen = new List<float>();
        feedbacks.reactingFeedbacks.AddListener(() => seen.Add(resource.current));
        feedbacks.completedFeedbacks.AddListener(() => seen.Add(resource.current));
        feedbacks.noneFeedbacks.AddListener(() => seen.Add(resource.current));
        feedbacks.idleFeedbacks.AddListener(() => seen.Add(resource.current));

        // Traced: the first frame enters Idle, where Set 20 gives 20. Reacting adds 30 and removes
        // 5, giving 45. Completed fills to 100, None empties to 0, and Idle sets 20 again.
        UnityHost.Frame();
        element.PasserEnReacting();
        element.PasserEnCompleted();
        element.PasserEnNone();
        element.PasserEnIdle();
        Assert.Equal(new[] { 20f, 45f, 100f, 0f, 20f }, seen);

        // With the feedback component disabled, a change to Reacting adds nothing to seen.
        feedbacks.enabled = false;
        element.PasserEnReacting();
        Assert.Equal(5, seen.Count);
    }

    [Fact]
    public void FeedbackActionsDisableChildRenderersAndOwnColliders()
    {
        GameObject crate = null, child = null;
        UnityHost.Build(() =>
        {
            crate = new GameObject("Caisse");
            crate.AddComponent<MeshRenderer>();
            crate.AddComponent<BoxCollider>();
            crate.AddComponent<BoxCollider2D>();
            child = Scenes.Child(crate, "Couvercle");
            child.AddComponent<MeshRenderer>();
            child.AddComponent<BoxCollider>();
            crate.AddComponent<TORLERIA_FeedbackActions>();
        });
        var actions = crate.GetComponent<TORLERIA_FeedbackActions>();
        // DisableChildMeshRenderers turns off the child's renderer and leaves the crate's own on.
        // DisableParentColliders turns off the crate's own 3D and 2D colliders and leaves the
        // child's collider on.
        actions.DisableChildMeshRenderers();
        actions.DisableParentColliders();
        Assert.True(crate.GetComponent<MeshRenderer>().enabled);
        Assert.False(child.GetComponent<MeshRenderer>().enabled);
        Assert.False(crate.GetComponent<BoxCollider>().enabled);
        Assert.False(crate.GetComponent<BoxCollider2D>().enabled);
        Assert.True(child.GetComponent<BoxCollider>().enabled);
    }
}

public class RulesTests : EngineTest
{
    TORLERIA_AvatarManager avatar;
    TORLERIA_InteractiveState element;
    TORLERIA_RuleExecutor executor;
    TORLERIA_Rules rules;

    public RulesTests()
    {
        UnityHost.Build(() =>
        {
            avatar = AvatarScene.Build();
            var go = new GameObject("Borne");
            element = go.AddComponent<TORLERIA_InteractiveState>();
            executor = go.AddComponent<TORLERIA_RuleExecutor>();
            rules = go.GetComponent<TORLERIA_Rules>();
        });
    }

    /// <summary>
    /// Rules here belong to the avatar's role. The action name only counts for AppuieSur triggers.
    /// </summary>
    Rule Add(TriggerKind kind, string avatarState, InteractiveElementStates state, string action = "")
    {
        var rule = new Rule { triggerRole = avatar.AvatarRole, triggerKind = kind, avatarStateName = avatarState, targetState = state, inputActionName = action };
        rules.AddRule(rule);
        return rule;
    }

    [Fact]
    public void AnApproachAppliesItsRuleAndTheExitRuleSwitchesBackOnlyFromThePairedState()
    {
        var walker = avatar.gameObject.AddComponent<TORLERIA_3DWalkerController>();
        var modes = new List<TORLERIA_MovementMode>();
        // The executor reports each movement mode it applies to the avatar, as the general
        // TORLERIA_MovementMode.
        executor.AvatarMovementModeApplied += (a, mode) => modes.Add(mode);
        Add(TriggerKind.SApproche, "Discussion", InteractiveElementStates.Reacting).avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.ZeroG;
        Add(TriggerKind.SEloigne, "Exploration", InteractiveElementStates.Idle).avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.StandardG;

        // The approach sets the element Reacting, the avatar Discussion, and the walker ZeroG.
        Assert.True(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SApproche, "", avatar));
        Assert.Equal(InteractiveElementStates.Reacting, element.CurrentState);
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
        Assert.Equal(TORLERIA_3DMovementMode.ZeroG, walker.MovementMode);

        // This time the avatar leaves from PeutInteragir instead of Discussion. The element and
        // the movement mode still change, but the avatar stays in PeutInteragir because the state
        // switch applies only from the paired Discussion state.
        avatar.SwitchPlayerState("PeutInteragir");
        Assert.True(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SEloigne, "", avatar));
        Assert.Equal(InteractiveElementStates.Idle, element.CurrentState);
        Assert.Equal("PeutInteragir", avatar.CurrentPlayerStateName);
        Assert.Equal(TORLERIA_3DMovementMode.StandardG, walker.MovementMode);
        Assert.Equal(new[] { TORLERIA_MovementMode.ZeroG, TORLERIA_MovementMode.StandardG }, modes);

        // Leaving from Discussion does switch the avatar to Exploration.
        avatar.SwitchPlayerState("Discussion");
        executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SEloigne, "", avatar);
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);
    }

    [Fact]
    public void OnlyTheRuleOfThatRoleActorTriggerAndActionApplies()
    {
        // The action name is padded with spaces, and later it still matches "Agir".
        Add(TriggerKind.AppuieSur, "Discussion", InteractiveElementStates.Completed, " Agir ");
        var other = ScriptableObject.CreateInstance<TORLERIA_AvatarRole>();
        other.Initialize("Autre");
        rules.AddRule(new Rule { triggerRole = other, triggerKind = TriggerKind.Regarde, targetState = InteractiveElementStates.Reacting });

        // Each refused call differs in one thing: a Regarde trigger that only another role has a
        // rule for, the Curseur actor, the action Sauter, or no avatar passed.
        Assert.False(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.Regarde, "", avatar));
        Assert.False(executor.TryExecuteTrigger(RuleActor.Curseur, TriggerKind.AppuieSur, "Agir", avatar));
        Assert.False(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.AppuieSur, "Sauter", avatar));
        Assert.False(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.AppuieSur, "Agir"));
        Assert.Equal(InteractiveElementStates.Idle, element.CurrentState);

        // While the game is paused, a matching trigger is refused as well.
        TORLERIA_GameManager.instance.PauseGame();
        Assert.False(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.AppuieSur, "Agir", avatar));
        TORLERIA_GameManager.instance.UnpauseGame();

        TORLERIA_RuleTriggerRequest seen = null;
        // A listener that marks the request handled makes the call succeed without the rule
        // touching the element, and the request carries the calling avatar.
        executor.TriggerRequested += request => { seen = request; if (request.InputActionName == "Prendre") request.MarkHandled(); };
        Assert.True(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.AppuieSur, "Prendre", avatar));
        Assert.Same(avatar, seen.SourceAvatar);
        Assert.Equal(InteractiveElementStates.Idle, element.CurrentState);

        // With nothing handling it, the Agir press applies the rule: the element becomes Completed
        // and the avatar goes to Discussion.
        Assert.True(executor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.AppuieSur, "Agir", avatar));
        Assert.Equal(InteractiveElementStates.Completed, element.CurrentState);
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
    }

    [Fact]
    public void TheRuleListDropsDuplicatesAndFillsLabelsAndLegacyTargets()
    {
        // Once its action name is cleared (not an AppuieSur rule), the first rule has the second's key.
        var first = new Rule { triggerRole = avatar.AvatarRole, triggerKind = TriggerKind.SEloigne, inputActionName = "Agir", autosaveOnApproach = true };
        // The second rule's target state is held in a legacy target entry added to its private
        // targets list. SanitizeRules moves that Completed onto targetState.
        var second = new Rule { triggerRole = avatar.AvatarRole, triggerKind = TriggerKind.SEloigne, targetState = InteractiveElementStates.Reacting };
        var legacy = System.Activator.CreateInstance(typeof(Rule).Assembly.GetType("TORLERIA.LegacyRuleTarget"));
        legacy.GetType().GetField("targetState").SetValue(legacy, InteractiveElementStates.Completed);
        ((System.Collections.IList)UnityHost.Get<object>(second, "targets")).Add(legacy);
        // The null entry and the first rule, once it shares the second's key, are removed, leaving
        // only the second rule.
        UnityHost.Set(rules, "rules", new List<Rule> { first, null, second });

        // The first call changes the list and returns true; the second finds nothing left to
        // change and returns false.
        Assert.True(rules.SanitizeRules());
        Assert.Equal(new[] { second }, rules.RulesList);
        Assert.Equal("s'eloigne de", second.triggerLabel);
        Assert.Equal(InteractiveElementStates.Completed, second.targetState);
        Assert.Equal("", first.inputActionName);
        Assert.False(first.autosaveOnApproach);
        Assert.False(rules.SanitizeRules());
    }
}

public class UIStatesTests : EngineTest
{
    TORLERIA_UIManager ui;

    /// <summary>
    /// The Animator on the UI object carries the FadeOut flag checked in the scene test.
    /// </summary>
    public UIStatesTests() => UnityHost.Build(() => (ui = AvatarScene.UIManager("Jeu", "Dialogue")).gameObject.AddComponent<Animator>());

    [Fact]
    public void SwitchingTogglesTheRootsAndFiresExitThenEnterAndAnotherManagerIsDropped()
    {
        var log = new List<string>();
        foreach (var state in ui.UIStates)
        {
            string name = state.stateName;
            state.onEnterState.AddListener(() => log.Add("+" + name));
            state.onExitState.AddListener(() => log.Add("-" + name));
        }
        // The switch is made by id, then by a lower-case name that still finds Jeu. The unknown
        // name changes nothing, so the log holds one exit and one enter per real switch, exit
        // first.
        ui.SwitchUIState(ui.UIStates[1].stateId);
        Assert.False(Scenes.Find("Jeu").activeSelf);
        Assert.True(Scenes.Find("Dialogue").activeSelf);
        ui.SwitchUIState("jeu");
        ui.SwitchUIState("Inconnu");
        Assert.Equal(new[] { "-Jeu", "+Dialogue", "-Dialogue", "+Jeu" }, log);
        Assert.False(Scenes.Find("Dialogue").activeSelf);

        GameObject second = null;
        // A second UI manager is destroyed with its object within a frame, and the first one stays
        // the instance. == is used because a destroyed Unity object equals null only through
        // UnityEngine.Object's operator.
        UnityHost.Build(() => second = AvatarScene.UIManager("Autre").gameObject);
        UnityHost.Frame();
        Assert.True(second == null);
        Assert.Same(ui, TORLERIA_UIManager.instance);
    }

    [Fact]
    public void ThePromptShowsTheDeviceIconPressedForAMomentThenClears()
    {
        TORLERIA_AvatarManager avatar = null;
        UnityHost.Build(() => { avatar = AvatarScene.Build(); new GameObject("Devices").AddComponent<TORLERIA_DeviceManager>(); });
        var agir = AvatarScene.Input(avatar, "Agir", "Ouvrir");
        var pad = new TORLERIA_InteractionInputIcon { inputDevice = TORLERIA_InputDevice.GenericGamepad, buttonIcon = new Sprite() };
        UnityHost.Get<List<TORLERIA_InteractionInputIcon>>(agir, "inputIcons").Add(pad);
        var icon = Scenes.Find("Icone").GetComponent<UnityEngine.UI.Image>();
        var text = Scenes.Find("Libelle").GetComponent<TMPro.TMP_Text>();

        ui.SetInteractionInput(agir);
        Assert.Equal("Ouvrir", text.text);
        Assert.Same(agir.GetIcon(TORLERIA_InputDevice.KeyboardMouse, false), icon.sprite);
        // The pressed icon shows only for a moment; seven frames later the plain icon is back.
        ui.PressInteractionInput(agir);
        Assert.Same(agir.GetIcon(TORLERIA_InputDevice.KeyboardMouse, true), icon.sprite);
        UnityHost.Frames(7);
        Assert.Same(agir.GetIcon(TORLERIA_InputDevice.KeyboardMouse, false), icon.sprite);

        // A gamepad press switches the prompt to the gamepad icon within two frames, through the
        // device manager built with the avatar.
        InputStandIn.Set("<Gamepad>/buttonSouth", 1f);
        UnityHost.Frames(2);
        Assert.Same(pad.buttonIcon, icon.sprite);

        // Clearing hides both the icon object and the text object.
        ui.ClearInteractionInput();
        Assert.False(icon.gameObject.activeSelf);
        Assert.False(text.gameObject.activeSelf);
    }

    [Fact]
    public void LoadsOnlyScenesOfTheBuildListQuitsAndFades()
    {
        // Bureau is the only registered scene. The first frame sets the animator's FadeOut flag,
        // and FadeIn clears it.
        UnityHost.RegisterScene("Bureau", () => new GameObject("Bureau"));
        UnityHost.Frame();
        var animator = ui.GetComponent<Animator>();
        Assert.True(animator.GetBool("FadeOut"));
        ui.FadeIn();
        Assert.False(animator.GetBool("FadeOut"));

        // The unregistered name is ignored and the space-padded registered one loads. The UI
        // manager is still alive after the load.
        ui.LoadScene("Absente");
        ui.LoadScene(" Bureau ");
        UnityHost.Frame();
        Assert.Equal("Bureau", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.True(ui != null);
        ui.QuitGame();
        Assert.True(UnityHost.QuitRequested);
    }
}

public class GameStatesTests : EngineTest
{
    TORLERIA_GameManager game;

    public GameStatesTests() => UnityHost.Build(() => game = AvatarScene.GameManager());

    [Fact]
    public void PauseStopsTimeAndFreesTheCursorThenRestoresBoth()
    {
        var changes = new List<TORLERIA_GameState>();
        game.GameStateChanged += (from, to) => changes.Add(to);
        // The pause must restore a time scale of 0.5 and a locked, hidden cursor.
        Time.timeScale = 0.5f;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        game.TogglePause();
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // Pausing again while paused changes nothing, so the toggle restores the 0.5 time scale
        // and the cursor settings from before the first pause.
        game.PauseGame();
        game.TogglePause();
        Assert.Equal(0.5f, Time.timeScale);
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // Unpausing when not paused adds no change, and after GameOver the pause request adds none
        // either. The change list holds only Pause, Gameplay and GameOver, and the time scale ends
        // at 1.
        game.UnpauseGame();
        game.SwitchGameState(TORLERIA_GameState.GameOver);
        game.PauseGame();
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(new[] { TORLERIA_GameState.Pause, TORLERIA_GameState.Gameplay, TORLERIA_GameState.GameOver }, changes);
    }

    [Fact]
    public void ALoadedSceneEndsLoadingAndOneManagerIsKept()
    {
        GameObject duplicate = null, withSave = null;
        // The loaded scene brings two more game managers: one alone on its object, and one sharing
        // its object with a save manager.
        UnityHost.RegisterScene("Bureau", () =>
        {
            duplicate = AvatarScene.GameManager().gameObject;
            withSave = AvatarScene.GameManager().gameObject;
            withSave.AddComponent<TORLERIA_SaveManager>();
        });
        // The load ends Loading in Gameplay and the first manager survives. The lone duplicate
        // goes with its object, while the other duplicate loses only its manager component.
        game.SwitchGameState(TORLERIA_GameState.Loading);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Bureau");
        UnityHost.Frames(2);

        Assert.True(game != null);
        Assert.Same(game, TORLERIA_GameManager.instance);
        Assert.Equal(TORLERIA_GameState.Gameplay, game.CurrentGameState);
        Assert.True(duplicate == null);
        Assert.Null(withSave.GetComponent<TORLERIA_GameManager>());
        Assert.NotNull(withSave.GetComponent<TORLERIA_SaveManager>());
    }

    [Fact]
    public void AResourceCopiedAtTheEndGetsANewIdAndTheOriginalKeepsItsOwn()
    {
        var config = ScriptableObject.CreateInstance<TORLERIA_GameConfiguration>();
        var energy = new TORLERIA_GameResourceDefinition { id = "energie", displayName = "Energie" };
        // Two definitions share an id. The lookup returns the first, and the copy at the end has
        // been given another id.
        UnityHost.Set(config, "resources", new List<TORLERIA_GameResourceDefinition> { energy, new TORLERIA_GameResourceDefinition { id = "energie", displayName = "Energie" } });
        Assert.Same(energy, config.FindResourceById("energie"));
        Assert.NotEqual("energie", config.Resources[1].id);
    }
}

public class AvatarSharedActionsTests : EngineTest
{
    [Fact]
    public void TwoAvatarsFromOnePrefabEachMoveAndActOnlyWhileLocal()
    {
        // A 100×100 ground slab whose top face lies at y 0 (centre −0.5, height 1).
        TestScene.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        var first = ModesScene.Avatar<TORLERIA_ThirdPersonController>(new Vector3(-5f, 0f, 0f), true);
        TORLERIA_ThirdPersonController second = null;
        // The copy starts one unit up and ten units along x from the first avatar. It is made
        // non-local and given five frames to settle.
        UnityHost.Build(() => second = Object.Instantiate(first, new Vector3(5f, 1f, 0f), Quaternion.identity));
        TORLERIA_AvatarManager a = first.GetComponent<TORLERIA_AvatarManager>(), b = second.GetComponent<TORLERIA_AvatarManager>();
        var acted = new List<string>();
        a.InputActionPerformed += action => acted.Add("a " + action.name);
        b.InputActionPerformed += action => acted.Add("b " + action.name);
        b.SetLocallyControlled(false);
        UnityHost.Frames(5);

        // Holds W for 20 frames and space for 2. The local avatar moves more than 1 unit and
        // jumps, while the other moves less than 0.01 and reports no action. The 60 frames
        // afterwards let it land.
        void Turn(TORLERIA_AvatarManager local, TORLERIA_AvatarManager remote)
        {
            Vector3 localStart = local.transform.position, remoteStart = remote.transform.position;
            acted.Clear();
            TestScene.Hold("<Keyboard>/w", 20);
            TestScene.Hold("<Keyboard>/space", 2);
            Assert.True(Vector3.Distance(local.transform.position, localStart) > 1f);
            Assert.True(Vector3.Distance(remote.transform.position, remoteStart) < 0.01f);
            string who = local == a ? "a " : "b ";
            Assert.Contains(who + "Jump", acted);
            Assert.All(acted, name => Assert.StartsWith(who, name));
            UnityHost.Frames(60);
        }
        Turn(a, b);
        // Control swaps, and the same checks run the other way round.
        a.SetLocallyControlled(false);
        b.SetLocallyControlled(true);
        Turn(b, a);
    }
}
