// Resources, timers, dialogue, checkpoints and death, saving; each job from its start in
// a scene built as its data would hold it.
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using TORLERIA;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Builders for the scenes in this file. Each one adds components to plain GameObjects and sets
/// private fields through UnityHost.Set, so every test spells out its data in code.
/// </summary>
static class ResourcesSaveScene
{
    public static TORLERIA_ObjectResource Resource(string id, float min, float current, float max)
        => new TORLERIA_ObjectResource { resourceId = id, resourceName = id, min = min, current = current, max = max };

    /// <summary>
    /// Replaces the component's private resources list with the given values. The tests then watch
    /// those same resource objects, for example health in ResourcesTests.
    /// </summary>
    public static TORLERIA_ObjectResources Resources(GameObject go, params TORLERIA_ObjectResource[] values)
    {
        var resources = go.AddComponent<TORLERIA_ObjectResources>();
        UnityHost.Set(resources, "resources", new List<TORLERIA_ObjectResource>(values));
        return resources;
    }

    public static T Ui<T>(GameObject parent, string name) where T : Component
        => Scenes.Child(parent, name).AddComponent<T>();

    /// <summary>
    /// When asked, the save manager is added to the same object before the game manager.
    /// </summary>
    public static TORLERIA_GameManager GameManager(bool withSaveManager = false)
    {
        var go = new GameObject("GameManager");
        if (withSaveManager) go.AddComponent<TORLERIA_SaveManager>();
        return go.AddComponent<TORLERIA_GameManager>();
    }

    /// <summary>A player tagged Player with a trigger-ready body at position.</summary>
    public static Rigidbody Player(Vector3 position)
    {
        var go = new GameObject("Player") { tag = "Player" };
        go.transform.position = position;
        go.AddComponent<BoxCollider>();
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        return body;
    }

    /// <summary>
    /// A unit box named after T at the given pose, with T added to it.
    /// </summary>
    public static T Volume<T>(Vector3 position, Quaternion rotation) where T : Component
        => TestScene.Box(typeof(T).Name, position, Vector3.one, true, rotation).gameObject.AddComponent<T>();
}

public class ResourcesTests : EngineTest
{
    TORLERIA_ObjectResources crate;
    readonly TORLERIA_ObjectResource health;
    readonly List<string> events = new List<string>();

    /// <summary>
    /// health starts at 90 in the range 0 to 100. Each of its events writes a label into events, so
    /// the tests can compare the order in which they were raised.
    /// </summary>
    public ResourcesTests()
    {
        health = ResourcesSaveScene.Resource("hp", 0f, 90f, 100f);
        UnityHost.Build(() => crate = ResourcesSaveScene.Resources(new GameObject("Crate"), health));
        health.onResourceChanged.AddListener((from, to) => events.Add($"changed {from}>{to}"));
        health.onMinReached.AddListener(() => events.Add("min"));
        health.onMaxReached.AddListener(() => events.Add("max"));
    }

    /// <summary>
    /// Handler for the static AnyResourceChanged event. It is subscribed only inside one test and
    /// removed in finally, so no other test receives it.
    /// </summary>
    void Record(TORLERIA_ObjectResources source, TORLERIA_ObjectResource resource) => events.Add("any " + resource.resourceId);

    [Fact]
    public void ChangesClampToTheRangeAndRaiseTheirEventsInOrder()
    {
        TORLERIA_ObjectResources.AnyResourceChanged += Record;
        try
        {
            // Adding 25 to 90 clamps to 100 and raises max, and removing 30 gives 70. Setting -5
            // clamps to 0 and raises min, Fill gives 100 with max, and Empty gives 0 with min.
            // Each change raises onResourceChanged, then AnyResourceChanged, then min or max.
            crate.AddTo("hp", 25f);
            crate.RemoveFrom("hp", 30f);
            crate.SetResource("hp", -5f);
            crate.Fill("hp");
            crate.Empty("hp");
        }
        finally { TORLERIA_ObjectResources.AnyResourceChanged -= Record; }
        Assert.Equal(new[]
        {
            "changed 90>100", "any hp", "max", "changed 100>70", "any hp", "changed 70>0", "any hp", "min",
            "changed 0>100", "any hp", "max", "changed 100>0", "any hp", "min",
        }, events);
    }

    [Fact]
    public void UnchangedValuesAndUnknownIdsRaiseNothing()
    {
        // Fill sets 100 before events is cleared. A second Fill and +5 at the cap leave the value
        // unchanged, and the ids mana and empty match no resource, so no event is raised.
        crate.Fill("hp");
        events.Clear();
        crate.Fill("hp");
        crate.AddTo("hp", 5f);
        crate.AddTo("mana", 5f);
        crate.SetResource("", 1f);
        Assert.Empty(events);
        Assert.Equal(100f, health.current);
        Assert.Null(crate.FindResource("mana"));
    }

    [Fact]
    public void PickupTouchingTheOwnerChangesItsResourceAndDestroysItself()
    {
        TORLERIA_ResourcesModifier pickup = null;
        UnityHost.Build(() =>
        {
            // The player box at x 0 and the pickup volume at x 0.5 overlap from the start. One
            // frame lets the pickup add 5 to ammo, taking it from 3 to 8, and destroy itself.
            var player = ResourcesSaveScene.Player(new Vector3(0f, 0f, 0f));
            ResourcesSaveScene.Resources(player.gameObject, ResourcesSaveScene.Resource("ammo", 0f, 3f, 10f));
            pickup = ResourcesSaveScene.Volume<TORLERIA_ResourcesModifier>(new Vector3(0.5f, 0f, 0f), Quaternion.identity);
            UnityHost.Set(pickup, "modificationMode", TORLERIA_ResourceModificationMode.Add);
            UnityHost.Set(pickup, "amount", 5f);
            pickup.SetResourceReference("ammo", "Ammo");
        });
        UnityHost.Frame();
        Assert.Equal(8f, Scenes.Find("Player").GetComponent<TORLERIA_ObjectResources>().FindResource("ammo").current);
        Assert.True(pickup == null);
    }

    [Fact]
    public void Hazard2DAppliesOnceOnCollisionAndIgnoresObjectsWithoutResources()
    {
        TORLERIA_ObjectResources target = null;
        GameObject hazard = null;
        UnityHost.Build(() =>
        {
            // Bare overlaps the spikes at 0.9 but has no resources. Owner starts at x 5, out of
            // reach, with 10 of 10 hp.
            var bare = new GameObject("Bare");
            bare.AddComponent<BoxCollider2D>();
            bare.AddComponent<Rigidbody2D>().gravityScale = 0f;
            var owner = new GameObject("Owner");
            owner.transform.position = new Vector3(5f, 0f, 0f);
            owner.AddComponent<BoxCollider2D>();
            owner.AddComponent<Rigidbody2D>().gravityScale = 0f;
            target = ResourcesSaveScene.Resources(owner, ResourcesSaveScene.Resource("hp", 0f, 10f, 10f));
            hazard = new GameObject("Spikes");
            hazard.transform.position = new Vector3(0.9f, 0f, 0f);
            hazard.AddComponent<BoxCollider2D>();
            var modifier = hazard.AddComponent<TORLERIA_ResourcesModifier>();
            UnityHost.Set(modifier, "amount", 4f);
            UnityHost.Set(modifier, "destroyAfterApply", false);
            modifier.SetResourceReference("hp", "Health");
        });
        UnityHost.Frames(2);
        Assert.Equal(10f, target.FindResource("hp").current);
        // At x 1.8 the owner spans 1.3 to 2.3 and touches the spikes' box from 0.4 to 1.4. It
        // enters twice with an exit in between, yet hp ends at 6, a single change of 4 from 10.
        // The spikes remain because destroyAfterApply is off.
        target.transform.position = new Vector3(1.8f, 0f, 0f);
        UnityHost.Frames(2);
        target.transform.position = new Vector3(5f, 0f, 0f);
        UnityHost.Frames(2);
        target.transform.position = new Vector3(1.8f, 0f, 0f);
        UnityHost.Frames(2);
        Assert.Equal(6f, target.FindResource("hp").current);
        Assert.True(hazard != null);
    }

    [Fact]
    public void HudSlidersFillsAndTextsFollowTheResource()
    {
        // mana is 50 in the range 0 to 200. Three bindings show it as CurrentSlashMax, Current and
        // Percent, and only the first also drives a slider and a fill image.
        var mana = ResourcesSaveScene.Resource("mana", 0f, 50f, 200f);
        Slider slider = null;
        Image fill = null;
        TMP_Text slash = null, current = null, percent = null;
        UnityHost.Build(() =>
        {
            var owner = ResourcesSaveScene.Resources(new GameObject("Mage"), mana);
            var hud = new GameObject("Hud");
            slider = ResourcesSaveScene.Ui<Slider>(hud, "Slider");
            fill = ResourcesSaveScene.Ui<Image>(hud, "Fill");
            slash = ResourcesSaveScene.Ui<TextMeshProUGUI>(hud, "Slash");
            current = ResourcesSaveScene.Ui<TextMeshProUGUI>(hud, "Current");
            percent = ResourcesSaveScene.Ui<TextMeshProUGUI>(hud, "Percent");
            var display = hud.AddComponent<TORLERIA_ResourcesDisplayManager>();
            TORLERIA_ResourceDisplayBinding Bind(TORLERIA_ResourceTextFormat format, TMP_Text text)
                => new TORLERIA_ResourceDisplayBinding { targetResources = owner, resourceId = "mana", text = text, textFormat = format };
            var first = Bind(TORLERIA_ResourceTextFormat.CurrentSlashMax, slash);
            first.slider = slider;
            first.fillImage = fill;
            UnityHost.Set(display, "bindings", new List<TORLERIA_ResourceDisplayBinding>
            {
                first, Bind(TORLERIA_ResourceTextFormat.Current, current), Bind(TORLERIA_ResourceTextFormat.Percent, percent),
            });
        });
        UnityHost.Frame();
        // 50 of 200 is 25%, so the slider spans 0 to 200 at 50 and the fill amount is 0.25.
        Assert.Equal(("50 / 200", "50", "25%"), (slash.text, current.text, percent.text));
        Assert.Equal((0f, 200f, 50f, 0.25f), (slider.minValue, slider.maxValue, slider.value, fill.fillAmount));

        // AddTo updates the HUD in the same call, with no frame stepped. 102.5 of 200 is 51.25%,
        // shown as 51%.
        Scenes.Find("Mage").GetComponent<TORLERIA_ObjectResources>().AddTo("mana", 52.5f);
        Assert.Equal(("102.5 / 200", "102.5", "51%"), (slash.text, current.text, percent.text));
        Assert.Equal(102.5f, slider.value);
    }
}

public class TimerTests : EngineTest
{
    TORLERIA_Timer timer;
    readonly List<string> events = new List<string>();

    /// <summary>
    /// Creates a timer with its private mode, goal and stopwatchHasGoal set, and records each of
    /// its four UnityEvents by name in events.
    /// </summary>
    TORLERIA_Timer Timer(GameObject go, TORLERIA_TimerMode mode, int minutes, int seconds, bool hasGoal = true)
    {
        var t = go.AddComponent<TORLERIA_Timer>();
        UnityHost.Set(t, "mode", mode);
        UnityHost.Set(t, "goalMinutes", minutes);
        UnityHost.Set(t, "goalSeconds", seconds);
        UnityHost.Set(t, "stopwatchHasGoal", hasGoal);
        foreach (var name in new[] { "onStarted", "onPaused", "onStopped", "onGoalReached" })
            UnityHost.Get<UnityEvent>(t, name).AddListener(() => events.Add(name));
        return t;
    }

    [Fact]
    public void CountdownPlaysPausesAndReachesItsGoalWhileItsHudFollows()
    {
        TMP_Text text = null;
        Slider gauge = null;
        UnityHost.Build(() =>
        {
            timer = Timer(new GameObject("Bomb"), TORLERIA_TimerMode.Countdown, 1, 0);
            var hud = new GameObject("Hud");
            text = ResourcesSaveScene.Ui<TextMeshProUGUI>(hud, "Text");
            gauge = ResourcesSaveScene.Ui<Slider>(hud, "Gauge");
            UnityHost.Set(hud.AddComponent<TORLERIA_TimersDisplayManager>(), "bindings", new List<TORLERIA_TimerDisplayBinding>
            {
                new TORLERIA_TimerDisplayBinding { timer = timer, text = text, slider = gauge },
            });
        });
        // Countdown from 1:00. After 76 frames 58.48 s are left, matching 0.02 s per frame: 60 −
        // 76 × 0.02 = 58.48. The text shows whole seconds, 00:58, and the gauge shows 58.48 / 60.
        timer.Play();
        UnityHost.Frames(76);
        Assert.Equal(58.48f, timer.CurrentTime, 3);
        Assert.Equal("00:58", text.text);
        Assert.Equal(58.48f / 60f, gauge.value, 3);

        // AddTime(5) while paused caps the time at 60 s. The second Play resumes without raising
        // onStarted, and RemoveTime(-70) then brings the state to GoalReached. Restart raises
        // onStarted, and Stop after one frame leaves the timer Stopped at 60 s.
        timer.Pause();
        UnityHost.Frames(10);
        timer.AddTime(5f);
        Assert.Equal(60f, timer.CurrentTime);
        timer.Play();
        timer.RemoveTime(-70f);
        Assert.Equal(TORLERIA_TimerState.GoalReached, timer.State);
        timer.Restart();
        UnityHost.Frame();
        timer.Stop();
        Assert.Equal(new[] { "onStarted", "onPaused", "onGoalReached", "onStarted", "onStopped" }, events);
        Assert.Equal((TORLERIA_TimerState.Stopped, 60f), (timer.State, timer.CurrentTime));
    }

    [Fact]
    public void StopwatchSnapsToItsGoalOrCountsOnWithoutOne()
    {
        TORLERIA_Timer open = null;
        UnityHost.Build(() =>
        {
            timer = Timer(new GameObject("Race"), TORLERIA_TimerMode.Stopwatch, 0, 1);
            open = Timer(new GameObject("Open"), TORLERIA_TimerMode.Stopwatch, 0, 1, hasGoal: false);
        });
        // Both stopwatches run for 60 frames, or 1.2 s. The one with a 1 s goal stops at exactly 1
        // s in GoalReached. The open one keeps Playing at 1.2, reports no gauge value, and stops
        // at 0 after RemoveTime(5).
        timer.Play();
        open.Play();
        UnityHost.Frames(60);
        Assert.Equal((TORLERIA_TimerState.GoalReached, 1f), (timer.State, timer.CurrentTime));
        Assert.Equal((TORLERIA_TimerState.Playing, 1.2f), (open.State, (float)Math.Round(open.CurrentTime, 3)));
        Assert.False(open.TryGetGaugeValue(out _));
        open.RemoveTime(5f);
        Assert.Equal(0f, open.CurrentTime);
        Assert.Equal(new[] { "onStarted", "onStarted", "onGoalReached" }, events);
    }

    [Fact]
    public void TimersHudRebindsToTheTimerOfAReloadedScene()
    {
        TMP_Text text = null;
        // Arena holds a saveable Clock whose child Face runs a 5-minute stopwatch from Start. The
        // binding is kept in a variable so the test can check which timer it points to after a
        // reload.
        UnityHost.RegisterScene("Arena", () =>
        {
            var saveable = new GameObject("Clock").AddComponent<TORLERIA_SaveableObject>();
            UnityHost.Set(saveable, "persistentId", "clock");
            var t = Timer(Scenes.Child(saveable.gameObject, "Face"), TORLERIA_TimerMode.Stopwatch, 5, 0);
            UnityHost.Set(t, "playOnStart", true);
        });
        SceneManager.LoadScene("Arena");
        UnityHost.Frame();
        var binding = new TORLERIA_TimerDisplayBinding { timer = Scenes.Find("Face").GetComponent<TORLERIA_Timer>(), textFormat = TORLERIA_TimerTextFormat.SecondsWithDecimals };
        UnityHost.Build(() =>
        {
            var hud = new GameObject("Hud");
            text = binding.text = ResourcesSaveScene.Ui<TextMeshProUGUI>(hud, "Text");
            UnityHost.Set(hud.AddComponent<TORLERIA_TimersDisplayManager>(), "bindings", new List<TORLERIA_TimerDisplayBinding> { binding });
        });
        // 100 frames at 0.02 s give 2.0 in the one-decimal format. Reloading Arena replaces the
        // timer, and the display manager points this same binding at the new Face timer, which
        // reads 0.5 after 26 frames.
        UnityHost.Frames(100);
        Assert.Equal("2.0", text.text);

        SceneManager.LoadScene("Arena");
        UnityHost.Frames(26);
        Assert.Same(Scenes.Find("Face").GetComponent<TORLERIA_Timer>(), binding.timer);
        Assert.Equal("0.5", text.text);
    }
}

public class CheckpointTests : EngineTest
{
    [Fact]
    public void CheckpointStoresTheRespawnPoseAndADeathTriggerSendsThePlayerBack()
    {
        Rigidbody player = null;
        // The checkpoint is scaled to 4 at x 10, so it spans 8 to 12. The player moved to 8.5
        // enters it and receives a respawn anchor.
        var facing = Quaternion.Euler(0f, 90f, 0f);
        UnityHost.Build(() =>
        {
            player = ResourcesSaveScene.Player(Vector3.zero);
            ResourcesSaveScene.Volume<TORLERIA_Checkpoint>(new Vector3(10f, 0f, 0f), facing).transform.localScale = new Vector3(4f, 4f, 4f);
            ResourcesSaveScene.Volume<TORLERIA_DeathRespawnTrigger>(new Vector3(30f, 0f, 0f), Quaternion.identity);
        });
        player.transform.position = new Vector3(8.5f, 0f, 0f);
        UnityHost.Frames(2);
        Assert.NotNull(player.GetComponent<TORLERIA_RespawnAnchor>());

        // One frame inside the death volume at x 30, while falling, puts the player back at the
        // checkpoint's position and 90-degree facing with zero velocity.
        player.transform.position = new Vector3(30f, 0f, 0f);
        player.linearVelocity = new Vector3(0f, -3f, 0f);
        UnityHost.Frame();
        Assert.Equal(new Vector3(10f, 0f, 0f), player.transform.position);
        Assert.True(Quaternion.Angle(facing, player.transform.rotation) < 0.01f);
        Assert.Equal(Vector3.zero, player.linearVelocity);
    }

    [Fact]
    public void TriggersIgnoreOthersThanThePlayerAndActOnlyInGameplay()
    {
        Rigidbody player = null, crate = null;
        TORLERIA_GameManager game = null;
        UnityHost.Build(() =>
        {
            // crate is built as a player and then untagged, so the checkpoint it stands in gives
            // it no anchor. After the switch to GameOver, the tagged player entering the
            // checkpoint gets none either.
            game = ResourcesSaveScene.GameManager();
            player = ResourcesSaveScene.Player(Vector3.zero);
            crate = ResourcesSaveScene.Player(new Vector3(10f, 0f, 0f));
            crate.tag = "Untagged";
            ResourcesSaveScene.Volume<TORLERIA_Checkpoint>(new Vector3(10f, 0f, 0f), Quaternion.identity);
        });
        UnityHost.Frame();
        Assert.Null(crate.GetComponent<TORLERIA_RespawnAnchor>());
        game.SwitchGameState(TORLERIA_GameState.GameOver);
        player.transform.position = new Vector3(10f, 0f, 0f);
        UnityHost.Frame();
        Assert.Null(player.GetComponent<TORLERIA_RespawnAnchor>());
    }

    [Fact]
    public void DeathReloadsTheActiveSceneThroughLoading()
    {
        // States are recorded on the game manager built before Cliff loads. Moving the player into
        // the death volume at y -20 goes through Loading back to Gameplay. It destroys that player
        // and rebuilds Cliff with a new one at the origin.
        var states = new List<TORLERIA_GameState>();
        UnityHost.Build(() => ResourcesSaveScene.GameManager());
        TORLERIA_GameManager.instance.GameStateChanged += (from, to) => states.Add(to);
        UnityHost.RegisterScene("Cliff", () =>
        {
            ResourcesSaveScene.Player(Vector3.zero);
            ResourcesSaveScene.Volume<TORLERIA_DeathReloadSceneTrigger>(new Vector3(0f, -20f, 0f), Quaternion.identity);
        });
        SceneManager.LoadScene("Cliff");
        UnityHost.Frame();
        var first = Scenes.Find("Player");
        first.transform.position = new Vector3(0f, -20f, 0f);
        UnityHost.Frame();
        Assert.Equal(new[] { TORLERIA_GameState.Loading, TORLERIA_GameState.Gameplay }, states);
        Assert.True(first == null);
        Assert.Equal(Vector3.zero, Scenes.Find("Player").transform.position);
    }

    [Fact]
    public void DeathInASceneOutsideTheBuildListStaysInGameplay()
    {
        // The scene comes from Build rather than a registered scene, and the player starts inside
        // the death volume. The states still go Loading then Gameplay, and a Player is still found
        // afterwards.
        var states = new List<TORLERIA_GameState>();
        UnityHost.Build(() =>
        {
            ResourcesSaveScene.GameManager();
            ResourcesSaveScene.Player(Vector3.zero);
            ResourcesSaveScene.Volume<TORLERIA_DeathReloadSceneTrigger>(Vector3.zero, Quaternion.identity);
        });
        TORLERIA_GameManager.instance.GameStateChanged += (from, to) => states.Add(to);
        UnityHost.Frame();
        Assert.Equal(new[] { TORLERIA_GameState.Loading, TORLERIA_GameState.Gameplay }, states);
        Assert.NotNull(Scenes.Find("Player"));
    }
}

public class DialogueTests : EngineTest
{
    /// <summary>
    /// These sprites are compared by reference. nextIcon is the idle prompt icon, and nextPressed
    /// is the one shown while Space is pressed.
    /// </summary>
    readonly Sprite nextIcon = new Sprite(), nextPressed = new Sprite();
    readonly Sprite portrait = new Sprite();
    readonly TORLERIA_TextSequenceUIBindings ui = new TORLERIA_TextSequenceUIBindings();
    readonly List<string> events = new List<string>();
    TORLERIA_AvatarManager avatar;
    TORLERIA_TextSequenceLauncher launcher;
    TORLERIA_TextSequence sequence;

    /// <summary>
    /// Wraps a new enabled button action on path in an interaction input asset, setting its label
    /// and icons through private fields.
    /// </summary>
    static TORLERIA_InteractionInput Input(string path, string label, params TORLERIA_InteractionInputIcon[] icons)
    {
        var action = new InputAction(label, InputActionType.Button, path);
        action.Enable();
        var input = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        UnityHost.Set(input, "action", InputActionReference.Create(action));
        UnityHost.Set(input, "displayText", label);
        UnityHost.Set(input, "inputIcons", new List<TORLERIA_InteractionInputIcon>(icons));
        return input;
    }

    /// <summary>
    /// A speaker gives the Personnage mode and a null speaker gives AucunPersonnage. With
    /// AucunPersonnage the tests expect the name and portrait to be hidden.
    /// </summary>
    static TORLERIA_TextSequenceLine Line(string text, TORLERIA_CharacterDefinition speaker = null)
        => new TORLERIA_TextSequenceLine { text = text, character = speaker, characterMode = speaker != null ? TORLERIA_TextCharacterMode.Personnage : TORLERIA_TextCharacterMode.AucunPersonnage };

    /// <summary>
    /// Two lines make up the sequence: Ana's, with rich-text tags, and then an unattributed Bye.
    /// Both are typed at a default speed of 50.
    /// </summary>
    public DialogueTests()
    {
        var ana = ScriptableObject.CreateInstance<TORLERIA_CharacterDefinition>();
        UnityHost.Set(ana, "displayName", "Ana");
        UnityHost.Set(ana, "portrait", portrait);
        sequence = ScriptableObject.CreateInstance<TORLERIA_TextSequence>();
        UnityHost.Set(sequence, "defaultTextSpeed", 50f);
        UnityHost.Set(sequence, "lines", new List<TORLERIA_TextSequenceLine> { Line("<b>Hi</b> there", ana), Line("Bye") });
        UnityHost.Build(() =>
        {
            avatar = AvatarScene.Build();
            var box = new GameObject("DialogueBox");
            ui.speakerNameText = ResourcesSaveScene.Ui<TextMeshProUGUI>(box, "Speaker");
            ui.bodyText = ResourcesSaveScene.Ui<TextMeshProUGUI>(box, "Body");
            ui.portraitImage = ResourcesSaveScene.Ui<Image>(box, "Portrait");
            ui.primaryPromptImage = ResourcesSaveScene.Ui<Image>(box, "PromptIcon");
            ui.primaryPromptText = ResourcesSaveScene.Ui<TextMeshProUGUI>(box, "PromptText");
            ui.skipPromptText = ResourcesSaveScene.Ui<TextMeshProUGUI>(box, "SkipText");
            var manager = box.AddComponent<TORLERIA_TextSequenceManager>();
            UnityHost.Set(manager, "discussionUI", ui);
            UnityHost.Set(manager, "nextLineInput", Input("<Keyboard>/space", "Suite",
                new TORLERIA_InteractionInputIcon { inputDevice = TORLERIA_InputDevice.KeyboardMouse, buttonIcon = nextIcon, pressedButtonIcon = nextPressed }));
            UnityHost.Set(manager, "skipSequenceInput", Input("<Keyboard>/escape", "Passer"));
            launcher = new GameObject("Sign").AddComponent<TORLERIA_TextSequenceLauncher>();
            UnityHost.Set(launcher, "sequence", sequence);
            launcher.onSequenceStarted = new UnityEvent();
            launcher.onSequenceEnded = new UnityEvent();
            launcher.onSequenceSkipped = new UnityEvent();
            launcher.onSequenceStarted.AddListener(() => events.Add("started"));
            launcher.onSequenceEnded.AddListener(() => events.Add("ended"));
            launcher.onSequenceSkipped.AddListener(() => events.Add("skipped"));
        });
        UnityHost.Frame();
        // The avatar starts in Discussion so the tests can see it switched back to Exploration
        // when the sequence ends or is skipped.
        avatar.SwitchPlayerState("Discussion");
    }

    [Fact]
    public void LauncherPlaysTheSequenceLetterByLetterAndReturnsTheAvatarAtTheEnd()
    {
        // Play raises started at once and shows Ana's name and portrait with no characters visible
        // yet, along with both prompt labels.
        launcher.Play();
        Assert.Equal(new[] { "started" }, events);
        Assert.Equal(("Ana", true, 0), (ui.speakerNameText.text, ui.portraitImage.gameObject.activeSelf, ui.bodyText.maxVisibleCharacters));
        Assert.Same(portrait, ui.portraitImage.sprite);
        Assert.Equal(("Suite", "Passer"), (ui.primaryPromptText.text, ui.skipPromptText.text));
        // At 50 characters a second and 0.02 s per frame, one character appears each frame, so 3
        // frames show 3. After 9 frames the count equals the full string length, tags included.
        UnityHost.Frames(3);
        Assert.Equal(3, ui.bodyText.maxVisibleCharacters);
        UnityHost.Frames(6);
        Assert.Equal("<b>Hi</b> there".Length, ui.bodyText.maxVisibleCharacters);

        // Space shows the pressed icon, and seven frames later the idle icon is back. By then the
        // second line is shown with the name and portrait hidden.
        TestScene.Press("<Keyboard>/space");
        Assert.Same(nextPressed, ui.primaryPromptImage.sprite);
        UnityHost.Frames(7);
        Assert.Same(nextIcon, ui.primaryPromptImage.sprite);
        Assert.Equal(("Bye", false, false), (ui.bodyText.text, ui.speakerNameText.gameObject.activeSelf, ui.portraitImage.gameObject.activeSelf));
        UnityHost.Frames(3);
        // A press on the finished last line ends the sequence. It raises ended, returns the avatar
        // to Exploration and hides the body text.
        TestScene.Press("<Keyboard>/space");
        UnityHost.Frames(7);
        Assert.Equal(new[] { "started", "ended" }, events);
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);
        Assert.False(ui.bodyText.gameObject.activeSelf);
    }

    [Fact]
    public void APressCompletesTypingAndSkipEndsWithoutTheEndEvent()
    {
        // A Space press while the first line is typing shows the whole line at once instead of
        // moving to the next one.
        launcher.Play();
        UnityHost.Frame();
        TestScene.Press("<Keyboard>/space");
        UnityHost.Frames(7);
        Assert.Equal("<b>Hi</b> there".Length, ui.bodyText.maxVisibleCharacters);
        Assert.Equal("<b>Hi</b> there", ui.bodyText.text);

        // Escape ends the sequence with skipped and no ended, and the avatar still returns to
        // Exploration.
        TestScene.Press("<Keyboard>/escape");
        UnityHost.Frames(7);
        Assert.Equal(new[] { "started", "skipped" }, events);
        Assert.Equal("Exploration", avatar.CurrentPlayerStateName);
    }

    [Fact]
    public void DelayedLinesAdvanceOnTheirOwnAfterTheirDelay()
    {
        // Lines appear instantly and advance after a 0.5 s delay, which is 25 frames. The first
        // line is still shown at frame 24 and Bye at frame 26, and 26 more frames end the
        // sequence.
        UnityHost.Set(sequence, "defaultDisplayMode", TORLERIA_TextDisplayMode.Instant);
        UnityHost.Set(sequence, "defaultAdvanceMode", TORLERIA_TextAdvanceMode.Delayed);
        UnityHost.Set(sequence, "defaultDelay", 0.5f);
        launcher.Play();
        UnityHost.Frames(24);
        Assert.Equal("<b>Hi</b> there", ui.bodyText.text);
        UnityHost.Frames(2);
        Assert.Equal("Bye", ui.bodyText.text);
        UnityHost.Frames(26);
        Assert.Equal(new[] { "started", "ended" }, events);
    }
}

public class SaveTests : EngineTest
{
    /// <summary>
    /// A new temporary folder for each test instance, used as the persistent data path so every
    /// test starts without a save file. Dispose deletes it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "issue11-save-" + Guid.NewGuid().ToString("N"));
    readonly TORLERIA_AvatarRole role = AvatarScene.Role(new TORLERIA_InputActions().asset,
        AvatarScene.State("Exploration", "Exploration"), AvatarScene.State("Discussion", "PeutInteragir"));
    TORLERIA_SaveManager saves;

    /// <summary>
    /// Level loads after the game manager and save manager exist, and one frame runs before each
    /// test starts.
    /// </summary>
    public SaveTests()
    {
        UnityHost.PersistentDataPath = folder;
        UnityHost.RegisterScene("Level", BuildLevel);
        UnityHost.RegisterScene("Menu", () => { });
        UnityHost.Build(() => saves = ResourcesSaveScene.GameManager(withSaveManager: true).GetComponent<TORLERIA_SaveManager>());
        SceneManager.LoadScene("Level");
        UnityHost.Frame();
    }

    public override void Dispose()
    {
        UnityHost.PersistentDataPath = null;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        base.Dispose();
    }

    static GameObject Saveable(string name, string id)
    {
        var saveable = new GameObject(name).AddComponent<TORLERIA_SaveableObject>();
        UnityHost.Set(saveable, "persistentId", id);
        return saveable.gameObject;
    }

    /// <summary>
    /// Level contains a saveable crate at x 1 with 100 hp, plus two children: Lamp and a Clock
    /// timer that plays on Start. It also holds a saveable route of three waypoints at x 0, 4 and 8
    /// on z 5. A saveable guard stands at the first waypoint and patrols from Start. An avatar has
    /// 50 energy and a respawn anchor.
    /// </summary>
    void BuildLevel()
    {
        var crate = Saveable("Crate", "crate");
        crate.transform.position = new Vector3(1f, 0f, 0f);
        ResourcesSaveScene.Resources(crate, ResourcesSaveScene.Resource("hp", 0f, 100f, 100f));
        Scenes.Child(crate, "Lamp");
        UnityHost.Set(Scenes.Child(crate, "Clock").AddComponent<TORLERIA_Timer>(), "playOnStart", true);
        var route = Saveable("Route", "route");
        var path = route.AddComponent<TORLERIA_PatrolPath>();
        for (int i = 0; i < 3; i++)
        {
            var waypoint = Scenes.Child(route, "Waypoint" + i);
            waypoint.transform.position = new Vector3(4f * i, 0f, 5f);
            waypoint.AddComponent<TORLERIA_PatrolWaypoint>();
        }
        var guard = Saveable("Guard", "guard");
        guard.transform.position = new Vector3(0f, 0f, 5f);
        var motor = guard.AddComponent<TORLERIA_RigidbodyPatrolMotor>();
        // A Rigidbody exists once the motor has been added. Gravity is turned off so the guard
        // stays on the plane.
        guard.GetComponent<Rigidbody>().useGravity = false;
        var agent = guard.AddComponent<TORLERIA_PatrolAgent>();
        UnityHost.Set(agent, "path", path);
        UnityHost.Set(agent, "motor", motor);
        UnityHost.Set(agent, "playOnStart", true);
        var avatar = AvatarScene.Avatar(role);
        ResourcesSaveScene.Resources(avatar.gameObject, ResourcesSaveScene.Resource("energy", 0f, 50f, 50f));
        avatar.gameObject.AddComponent<TORLERIA_RespawnAnchor>();
    }

    static T Find<T>(string name) where T : Component => Scenes.Find(name).GetComponent<T>();

    [Fact]
    public void LoadBringsBackTheSavedSceneWithItsObjectsAndAvatars()
    {
        // Before saving, the crate moves to x 3 and its hp drops to 100 − 60 = 40, and Lamp is
        // turned off. After 100 frames of play the clock is paused, and the guard's state, target
        // and position are noted while it heads for Waypoint2.
        var crate = Scenes.Find("Crate");
        crate.transform.position = new Vector3(3f, 0f, 0f);
        crate.GetComponent<TORLERIA_ObjectResources>().RemoveFrom("hp", 60f);
        Scenes.Find("Lamp").SetActive(false);
        UnityHost.Frames(100);
        Find<TORLERIA_Timer>("Clock").Pause();
        var guard = Find<TORLERIA_PatrolAgent>("Guard");
        var patrol = (guard.State, guard.CurrentWaypoint.name, guard.transform.position);
        Assert.Equal((TORLERIA_PatrolAgentState.Moving, "Waypoint2"), (patrol.State, patrol.name));
        // The avatar gets a new position, the Discussion state, 10 energy and a respawn point at x
        // 7. Save then writes TORLERIA_Save.json in the temporary folder.
        var avatar = Find<TORLERIA_AvatarManager>("Avatar");
        avatar.transform.position = new Vector3(4f, 0f, 2f);
        avatar.SwitchPlayerState("Discussion");
        avatar.GetComponent<TORLERIA_ObjectResources>().SetResource("energy", 10f);
        avatar.GetComponent<TORLERIA_RespawnAnchor>().SetRespawnTransform(new Vector3(7f, 0f, 0f), Quaternion.identity);
        saves.Save();
        Assert.True(File.Exists(Path.Combine(folder, "TORLERIA_Save.json")));

        SceneManager.LoadScene("Menu");
        UnityHost.Frame();
        // A load from Menu takes two frames. Load switches to Loading at once, IsLoadInProgress is
        // still set after the first frame, and the second frame finishes the load and returns to
        // Gameplay.
        saves.Load();
        Assert.Equal(TORLERIA_GameState.Loading, TORLERIA_GameManager.instance.CurrentGameState);
        UnityHost.Frame();
        Assert.True(TORLERIA_SaveManager.IsLoadInProgress);
        Assert.Equal(TORLERIA_GameState.Loading, TORLERIA_GameManager.instance.CurrentGameState);
        UnityHost.Frame();
        Assert.False(TORLERIA_SaveManager.IsLoadInProgress);
        Assert.Equal(TORLERIA_GameState.Gameplay, TORLERIA_GameManager.instance.CurrentGameState);

        // In the reloaded Level the crate's pose, hp and Lamp come back, along with the clock
        // paused at 58 s. The guard's exact patrol snapshot returns, as do the avatar's pose,
        // state, energy and respawn point.
        Assert.Equal("Level", SceneManager.GetActiveScene().name);
        Assert.Equal(new Vector3(3f, 0f, 0f), Scenes.Find("Crate").transform.position);
        Assert.Equal(40f, Find<TORLERIA_ObjectResources>("Crate").FindResource("hp").current);
        Assert.False(Scenes.Find("Lamp").activeSelf);
        Assert.Equal((TORLERIA_TimerState.Paused, 58f), (Find<TORLERIA_Timer>("Clock").State, (float)Math.Round(Find<TORLERIA_Timer>("Clock").CurrentTime, 3)));
        guard = Find<TORLERIA_PatrolAgent>("Guard");
        Assert.Equal(patrol, (guard.State, guard.CurrentWaypoint.name, guard.transform.position));
        avatar = Find<TORLERIA_AvatarManager>("Avatar");
        Assert.Equal(new Vector3(4f, 0f, 2f), avatar.transform.position);
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
        Assert.Equal(10f, avatar.GetComponent<TORLERIA_ObjectResources>().FindResource("energy").current);
        Assert.True(avatar.GetComponent<TORLERIA_RespawnAnchor>().TryGetRespawnTransform(out Vector3 respawn, out _));
        Assert.Equal(new Vector3(7f, 0f, 0f), respawn);
    }

    [Fact]
    public void LoadInTheSameSceneRestoresInPlaceAndRedrawsTheHud()
    {
        // A HUD bound to the crate's hp in the default format shows 40 / 100 after the change. A
        // load in the same scene restores 100 and redraws the text without stepping a frame, and
        // no load stays in progress.
        TMP_Text text = null;
        var crate = Find<TORLERIA_ObjectResources>("Crate");
        UnityHost.Build(() =>
        {
            var hud = new GameObject("Hud");
            text = ResourcesSaveScene.Ui<TextMeshProUGUI>(hud, "Text");
            UnityHost.Set(hud.AddComponent<TORLERIA_ResourcesDisplayManager>(), "bindings", new List<TORLERIA_ResourceDisplayBinding>
            {
                new TORLERIA_ResourceDisplayBinding { targetResources = crate, resourceId = "hp", text = text },
            });
        });
        saves.Save();
        crate.RemoveFrom("hp", 60f);
        Assert.Equal("40 / 100", text.text);
        saves.Load();
        Assert.Equal("100 / 100", text.text);
        Assert.False(TORLERIA_SaveManager.IsLoadInProgress);
        Assert.Equal(TORLERIA_GameState.Gameplay, TORLERIA_GameManager.instance.CurrentGameState);
    }

    [Fact]
    public void MissingOrTamperedFilesAreRefused()
    {
        // The first Load runs before any save file exists. A saved file then has one IV byte
        // altered. The crate still at 40 after the second Load shows that file was refused.
        var crate = Find<TORLERIA_ObjectResources>("Crate");
        saves.Load();
        saves.Save();
        string file = Path.Combine(folder, "TORLERIA_Save.json");
        var envelope = JsonUtility.FromJson<EnvelopeView>(File.ReadAllText(file));
        // CBC: flipping IV bits flips the same bits of the first plain block, "{\"version\":1" to 2.
        byte[] iv = Convert.FromBase64String(envelope.initializationVector);
        // Index 11 is the position of the digit in {"version":1, counting the opening brace as 0.
        iv[11] ^= (byte)('1' ^ '2');
        envelope.initializationVector = Convert.ToBase64String(iv);
        File.WriteAllText(file, JsonUtility.ToJson(envelope));
        crate.RemoveFrom("hp", 60f);
        saves.Load();
        Assert.Equal(40f, crate.FindResource("hp").current);
        Assert.False(TORLERIA_SaveManager.IsLoadInProgress);
        Assert.Equal(TORLERIA_GameState.Gameplay, TORLERIA_GameManager.instance.CurrentGameState);
    }

    /// <summary>
    /// Mirrors the four fields of the save file, so JsonUtility can read it and write it back with
    /// only the IV changed.
    /// </summary>
    [Serializable]
    class EnvelopeView
    {
        // Filled by JsonUtility.FromJson.
        public int version = 0;
        public string initializationVector = null, encryptedData = null, signature = null;
    }

    [Fact]
    public void ApproachRuleAutosavesUnlessALoadIsRunning()
    {
        // The collider and kinematic body let the proximity sensor detect the avatar.
        var avatar = Find<TORLERIA_AvatarManager>("Avatar");
        avatar.gameObject.AddComponent<BoxCollider>();
        avatar.gameObject.AddComponent<Rigidbody>().isKinematic = true;
        UnityHost.Build(() =>
        {
            var desk = ResourcesSaveScene.Volume<TORLERIA_ProximitySensor>(new Vector3(0f, 0f, -10f), Quaternion.identity);
            desk.gameObject.AddComponent<TORLERIA_RuleExecutor>();
            // The rule switches the role's avatar to Discussion when it approaches and autosaves.
            desk.GetComponent<TORLERIA_Rules>().AddRule(new Rule
            {
                triggerRole = role, actor = RuleActor.Avatar, triggerKind = TriggerKind.SApproche, avatarStateName = "Discussion", autosaveOnApproach = true,
            });
        });
        string file = Path.Combine(folder, "TORLERIA_Save.json");
        // Within one frame of moving into the sensor at z -10, the state is applied and the save
        // file is written.
        avatar.transform.position = new Vector3(0f, 0f, -10f);
        UnityHost.Frame();
        Assert.Equal("Discussion", avatar.CurrentPlayerStateName);
        Assert.True(File.Exists(file));

        // A load from Menu is started and the file deleted. One frame later the load is still
        // running, as the first save test shows, and RequestAutosaveInScene writes no file.
        File.Delete(file);
        saves.Save();
        SceneManager.LoadScene("Menu");
        UnityHost.Frame();
        saves.Load();
        File.Delete(file);
        UnityHost.Frame();
        TORLERIA_SaveManager.RequestAutosaveInScene();
        Assert.False(File.Exists(file));
    }
}
