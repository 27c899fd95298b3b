/*
 * Drives the office scene (Scenes.Office) through xUnit tests that press simulated keys and mouse
 * buttons, step frames, and then read back UI text, active flags, animator triggers, colliders and
 * the sound log. OfficeTest builds and starts the scene in its constructor, so each derived test
 * begins in a fresh office with the player at its spawn pose. Its helpers find objects by scene
 * name and read private fields through UnityHost.Get. OfficeJobTests play whole player journeys,
 * OfficeProjectileMoveTests builds its own minimal scene, and OfficeRuleTests call UIManager and
 * TechElement methods directly to check bounds, duplicates and mappings.
 */
using System.Collections.Generic;
using System.Linq;
using TORLERIA;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The office as scene 1 holds it (Scenes.Office), started.</summary>
public abstract class OfficeTest : EngineTest
{
    protected readonly UIManager ui;
    protected readonly Transform player;

    /// <summary>
    /// Two frames run before UIManager.instance and the player object named Joueur are read.
    /// </summary>
    protected OfficeTest()
    {
        Scenes.Register();
        UnityHost.Build(Scenes.Office);
        UnityHost.Frames(2);
        ui = UIManager.instance;
        player = Scenes.Find("Joueur").transform;
    }

    protected static T Get<T>(string name) => Scenes.Find(name).GetComponent<T>();
    protected static bool Shown(string name) => Scenes.Find(name).activeSelf;
    protected static string Text(string name) => Get<TMP_Text>(name).text;
    protected static bool Clickable(string name) => Get<Button>(name).interactable;
    protected static void Click(string name) => Get<Button>(name).Click();
    protected static bool Triggered(string name, string trigger) => Get<Animator>(name).GetTrigger(trigger);
    protected static TechProp Prop(string element) => Get<TechElement>(element).techProp;
    /// <summary>
    /// The live inventory, read from UIManager's private techPropsList through UnityHost.Get.
    /// </summary>
    protected List<TechProp> Inventory => UnityHost.Get<List<TechProp>>(ui, "techPropsList");
    /// <summary>
    /// True while the controller's private allowMove flag is off, which means the player cannot
    /// move.
    /// </summary>
    protected bool Locked => !UnityHost.Get<bool>(player.GetComponent<TORLERIA_FPVController>(), "allowMove");
    /// <summary>
    /// The key label shown by the PeutInteragir prompt, or null while that prompt is hidden. A null
    /// result means nothing is targeted.
    /// </summary>
    protected string Prompt => Shown("PeutInteragir") ? Text("NomTouche") : null;

    /// <summary>Puts the player at position, turned by yaw, and lets the camera and physics see it.</summary>
    protected void Place(Vector3 position, float yaw = 0f)
    {
        player.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
        UnityHost.Frames(2);
    }
}

public class OfficeJobTests : OfficeTest
{
    [Fact]
    public void PromptFollowsTheCameraRay()
    {
        // From the spawn pose the camera ray hits an interactable. The prompt reads Interagir with
        // the basic sprite of the camera's interaction input, and the Debug text reads TRUE.
        Assert.Equal("Interagir", Prompt);
        Assert.Same(PlayerCamera.instance.interactionInput.GetBasicSprite(), Get<Image>("Touche").sprite);
        Assert.Equal("TRUE", Text("Debug"));
        // A 900-unit horizontal mouse delta turns the view away from the target, so after two
        // frames the prompt is gone.
        InputStandIn.Set("<Mouse>/delta", new Vector2(900f, 0f));
        UnityHost.Frames(2);
        Assert.Null(Prompt);
        // SetCantRaycast and SetCanRaycast switch the Debug text between FALSE and TRUE on the
        // next frame.
        PlayerCamera.instance.SetCantRaycast();
        UnityHost.Frame();
        Assert.Equal("FALSE", Text("Debug"));
        PlayerCamera.instance.SetCanRaycast();
        UnityHost.Frame();
        Assert.Equal("TRUE", Text("Debug"));
    }

    [Fact]
    public void InteractTalksThenOpensThePanelAndOpensTheDoor()
    {
        // At x 1.6 facing yaw 90 the colleague is targeted. The first E press only posts the
        // greeting sound, and the second opens Remplacement without posting another.
        Place(new Vector3(1.6f, 0, 0), 90);
        Assert.Equal("Parler", Prompt);
        TestScene.Press("<Keyboard>/e");
        Assert.Equal(new[] { "Post Play_Collegue_Bonjour on Collègue" }, AkUnitySoundEngine.Log);
        Assert.False(Shown("Remplacement"));
        TestScene.Press("<Keyboard>/e");
        Assert.True(Shown("Remplacement"));
        Assert.Single(AkUnitySoundEngine.Log);
        Click("Fermer");

        // With yaw back at 0 the player faces the door at z 4.9. E shows both archive variants,
        // disables the door collider and fires Open.
        Place(new Vector3(1.6f, 0, 4.9f));
        Assert.Equal("Ouvrir", Prompt);
        TestScene.Press("<Keyboard>/e");
        Assert.True(Shown("Archives_A") && Shown("Archives_B"));
        Assert.False(Get<Collider>("Porte").enabled);
        Assert.True(Triggered("Porte", "Open"));
    }

    [Fact]
    public void ReplacementPanelOffersOwnedPropsAndFitsTheChosenOne()
    {
        // Only the Minitel is owned, so slot 0 shows its icon and name and is clickable. Slot 1
        // shows the missing icon of propsList[1] with an empty label and stays disabled, as does
        // Réinitialiser. The open panel frees the cursor and blocks movement.
        TechProp minitel = Prop("Minitel"), ordinateur = Prop("Ordinateur");
        ui.AddPropToInventory(minitel);
        TestScene.Press("<Keyboard>/e");
        Assert.True(Shown("Remplacement"));
        Assert.Equal("ORDINATEUR", Text("NomTech"));
        Assert.Same(minitel.icon, Get<Image>("Icône0").sprite);
        Assert.Equal("Minitel", Scenes.Find("Icône0").GetComponentInChildren<TMP_Text>().text);
        Assert.True(Clickable("Icône0"));
        var missing = Get<TechElement>("Ordinateur").propsList[1].missingIcon;
        Assert.Same(missing, Get<Image>("Icône1").sprite);
        Assert.Equal("", Scenes.Find("Icône1").GetComponentInChildren<TMP_Text>().text);
        Assert.False(Clickable("Icône1"));
        Assert.False(Clickable("Réinitialiser"));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Locked);

        // Fitting the Minitel stops all sounds on the computer before posting the Minitel sound.
        // It swaps the Minitel in the inventory for the computer's own prop and rewrites page 0 to
        // the acceptable text. It then closes the panel, relocking the cursor and movement.
        Click("Icône0");
        Assert.Equal(new[] { "StopAll on Ordinateur", "Post Play_Minitel on Ordinateur" }, AkUnitySoundEngine.Log);
        Assert.Equal(new[] { ordinateur }, Inventory);
        Assert.Equal("Ordinateur : acceptable", UnityHost.Get<List<UIManager.CurrentPages>>(ui, "currentPagesList")[0].bookText);
        Assert.True(Triggered("Ordinateur", "Acceptable"));
        Assert.False(Shown("Remplacement"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Locked);
    }

    [Fact]
    public void LogBookOpensOnPageZeroAndTurnsPages()
    {
        // Tab opens the two-page log book on page 0. Précédente and Suivante are enabled only
        // where a page exists in that direction, and movement stays blocked until the book is
        // closed.
        TestScene.Press("<Keyboard>/tab");
        Assert.True(Shown("Carnet"));
        Assert.Equal("Ordinateur : standard", Text("Texte"));
        Assert.False(Clickable("Précédente"));
        Assert.True(Clickable("Suivante"));
        Assert.True(Locked);
        Click("Suivante");
        Assert.Equal("Téléphone : standard", Text("Texte"));
        Assert.True(Clickable("Précédente"));
        Assert.False(Clickable("Suivante"));
        Click("Précédente");
        Assert.Equal("Ordinateur : standard", Text("Texte"));
        TestScene.Press("<Keyboard>/tab");
        Assert.False(Shown("Carnet"));
        Assert.False(Locked);

        // Index 1 is the chaotic entry. With the colleague's prop it changes the telephone page,
        // which the test sees after reopening the book and turning one page.
        ui.UpdateBookPage(Prop("Collègue"), 1);
        TestScene.Press("<Keyboard>/tab");
        Click("Suivante");
        Assert.Equal("Téléphone : chaotique", Text("Texte"));
        Assert.Equal("Téléphone chaotique", Get<Image>("Illustration").sprite.name);
    }

    [Fact]
    public void PauseTogglesContinueResumesQuitLoadsTheMenu()
    {
        // Escape toggles the pause menu, which shows the cursor and blocks movement. Continuer
        // resumes just as a second Escape does, and Quitter loads build index 0 one frame later.
        TestScene.Press("<Keyboard>/escape");
        Assert.True(Shown("Pause"));
        Assert.True(Cursor.visible);
        Assert.True(Locked);
        TestScene.Press("<Keyboard>/escape");
        Assert.False(Shown("Pause"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Locked);
        TestScene.Press("<Keyboard>/escape");
        Click("Continuer");
        Assert.False(Shown("Pause"));
        Assert.False(Cursor.visible);
        Assert.False(Locked);
        TestScene.Press("<Keyboard>/escape");
        Click("Quitter");
        UnityHost.Frame();
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
    }

    [Fact]
    public void AspirationTakesThePropAndPullsTheObjectIn()
    {
        // Passé is switched on by hand so the Minitel is in reach from z 28.5, where the prompt
        // reads Aspirer while Debug stays FALSE.
        Scenes.Find("Passé").SetActive(true);
        Place(new Vector3(1.5f, 0, 28.5f));
        Assert.Equal("Aspirer", Prompt);
        Assert.Equal("FALSE", Text("Debug"));
        var minitel = Scenes.Find("Minitel").transform;
        var zone = Get<Collider>("ZoneAspiration");
        // The right button puts the prop in the inventory and disables ZoneAspiration at once. The
        // zone is still off after 26 frames and back on by frame 30. By then the Minitel has
        // shrunk below 0.6 and is within 2.5 of the orb, and it is destroyed within 300 frames.
        TestScene.Press("<Mouse>/rightButton");
        Assert.Null(Prompt);
        Assert.Equal(new[] { Prop("Minitel") }, Inventory);
        Assert.False(zone.enabled);
        UnityHost.Frames(26);
        Assert.False(zone.enabled);
        UnityHost.Frames(4);
        Assert.True(zone.enabled);
        Assert.True(minitel.localScale.x < 0.6f);
        Assert.True(Vector3.Distance(minitel.position, OrbManager.instance.transform.position) < 2.5f);
        Assert.True(UnityHost.RunUntil(() => minitel == null, 300));
    }

    [Fact]
    public void OrbColourFollowsTheNearestAspirable()
    {
        var orb = OrbManager.instance;
        var minitel = Scenes.Find("Minitel").transform;
        // Moves the Minitel the given distance straight ahead of the orb and returns the orb's
        // emission colour one frame later.
        Color Emission(float distance)
        {
            minitel.position = orb.transform.position + Vector3.forward * distance;
            UnityHost.Frame();
            return orb.orbMaterial.GetColor("_EmissionColor");
        }
        // Sums the per-channel differences and accepts anything under 0.001, so computed colours
        // match without exact float equality.
        static bool Near(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 1e-3f;
        // At 30.01 units the orb shows its standard colour and at 8 its aspirable colour. Once the
        // Minitel is destroyed, the colour is exactly standard again.
        Assert.True(Near(orb.standardColor, Emission(30.01f)));
        Assert.True(Near(orb.aspirableColor, Emission(8f)));
        Object.Destroy(minitel.gameObject);
        UnityHost.Frames(2);
        Assert.Equal(orb.standardColor, orb.orbMaterial.GetColor("_EmissionColor"));
    }

    [Fact]
    public void WarpGoesToThePortalsLevelAndBack()
    {
        // From z 9.3 a left click fires the orb, turns off the time portal's collider and stops
        // its particles. FireClip then shows Passé, enables the return portal, fires Warp and
        // leaves a projectile in flight. WarpClip hides Bureau.
        var toPast = Get<Collider>("PortailTemporel");
        Place(new Vector3(1.5f, 0, 9.3f));
        Assert.Equal("Voyager", Prompt);
        TestScene.Press("<Mouse>/leftButton");
        Assert.True(Triggered("Orbe", "Fire"));
        Assert.False(toPast.enabled);
        Assert.False(Get<ParticleSystem>("PortailTemporel").isPlaying);
        Scenes.FireClip();
        Assert.True(Shown("Passé"));
        Assert.True(Get<Collider>("PortailRetour").enabled);
        Assert.True(Triggered("Warp", "Warp"));
        Assert.NotNull(Object.FindObjectOfType<OrbProjectile>());
        Scenes.WarpClip();
        Assert.False(Shown("Bureau"));
        // A second shot straight after the warp leaves the sound log at a single entry across both
        // shots.
        TestScene.Press("<Mouse>/leftButton");
        Scenes.FireClip();
        Assert.Single(AkUnitySoundEngine.Log);

        // At z 35.5 the prompt reads Revenir. After 30 frames a shot adds the second sound, shows
        // Bureau, fires Unwarp, re-enables the time portal and disables the return portal.
        // UnwarpClip then hides Passé.
        Place(new Vector3(1.2f, 0, 35.5f));
        Assert.Equal("Revenir", Prompt);
        UnityHost.Frames(30);
        TestScene.Press("<Mouse>/leftButton");
        Scenes.FireClip();
        Assert.Equal(2, AkUnitySoundEngine.Log.Count);
        Assert.True(Shown("Bureau"));
        Assert.True(Triggered("Warp", "Unwarp"));
        Assert.True(toPast.enabled);
        Assert.False(Get<Collider>("PortailRetour").enabled);
        Scenes.UnwarpClip();
        Assert.False(Shown("Passé"));
    }

    /// <summary>The shot into the warp portal, played up to the Warp clip.</summary>
    void WarpToThePast()
    {
        Place(new Vector3(1.5f, 0, 9.3f));
        TestScene.Press("<Mouse>/leftButton");
        Scenes.FireClip();
        Scenes.WarpClip();
    }

    [Fact]
    public void AShotAwayFromAnyPortalAfterAWarpOnlyPlacesItsPortal()
    {
        // Once the first portal shot has landed, a shot from x -1.5, z 40 destroys the earlier
        // PortailVersBureau clone and places a new one near x -1.2. It posts a sound but keeps the
        // player in the past.
        WarpToThePast();
        Assert.True(UnityHost.RunUntil(() => Object.FindObjectOfType<OrbProjectile>() == null, 200));
        var first = Scenes.Find("PortailVersBureau(Clone)");
        UnityHost.Frames(40);
        Place(new Vector3(-1.5f, 0, 40f));
        TestScene.Press("<Mouse>/leftButton");
        Scenes.FireClip();
        Assert.Equal(2, AkUnitySoundEngine.Log.Count);
        Assert.True(UnityHost.RunUntil(() => Object.FindObjectOfType<OrbProjectile>() == null, 200));
        UnityHost.Frame();
        Assert.True(first == null);
        Assert.Equal(-1.2f, Scenes.Find("PortailVersBureau(Clone)").transform.position.x, 2);
        Assert.True(Shown("Passé"));
        Assert.False(Shown("Bureau"));
    }

    [Fact]
    public void AfterQuitAndPlayOnlyTheNewOfficeHearsTheInput()
    {
        // After quitting from the past to the menu, Escape and the left button change nothing and
        // the cursor stays free. After Play, the left button, Tab and Escape act only on the new
        // office: its time portal stays enabled, and its log book and pause menu open.
        WarpToThePast();
        TestScene.Press("<Keyboard>/escape");
        Click("Quitter");
        UnityHost.Frame();
        TestScene.Press("<Keyboard>/escape");
        TestScene.Press("<Mouse>/leftButton");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Click("Play");
        UnityHost.Frames(2);

        TestScene.Press("<Mouse>/leftButton");
        Assert.True(Get<Collider>("PortailTemporel").enabled);
        TestScene.Press("<Keyboard>/tab");
        Assert.True(Shown("Carnet"));
        TestScene.Press("<Keyboard>/tab");
        TestScene.Press("<Keyboard>/escape");
        Assert.True(Shown("Pause"));
    }

    [Fact]
    public void OrbShotPlacesThePortalToTheOffice()
    {
        // Two projectiles spawned at z 40 each place a PortailVersBureau, and the second, at x
        // -1.5, replaces the first. The new portal sits at z 47.9 and returns the same tpOut
        // transform as PortailDuBureau's portal.
        var shot = OrbManager.instance.orbProjectile;
        Object.Instantiate(shot, new Vector3(1.5f, 1.4f, 40), Quaternion.identity);
        Assert.True(UnityHost.RunUntil(() => Object.FindObjectOfType<OrbProjectile>() == null, 200));
        var first = Scenes.Find("PortailVersBureau(Clone)");
        Object.Instantiate(shot, new Vector3(-1.5f, 1.4f, 40), Quaternion.identity);
        Assert.True(UnityHost.RunUntil(() => Object.FindObjectOfType<OrbProjectile>() == null, 200));
        UnityHost.Frame();
        Assert.True(first == null);
        var portal = Scenes.Find("PortailVersBureau(Clone)").GetComponentInChildren<Portal>();
        Assert.True(Mathf.Abs(portal.transform.position.z - 47.9f) < 0.05f);
        Assert.Same(portal.GetTpOut(), UnityHost.Get<Transform>(Scenes.Find("PortailDuBureau").GetComponentInChildren<Portal>(), "tpOut"));

        // Walking forward from z 46.5 into that portal sends the player to SortieDuBureau, so z
        // drops below 20 within 100 frames. The player lands exactly on the exit, faces its right
        // axis and keeps over 5 units of momentum along it.
        var exit = Scenes.Find("SortieDuBureau").transform;
        var controller = player.GetComponent<TORLERIA_FPVController>();
        Place(new Vector3(-1.5f, 0, 46.5f));
        InputStandIn.Set("<Keyboard>/w", 1f);
        Vector3 momentum = default;
        Assert.True(UnityHost.RunUntil(() => { momentum = controller.GetMomentum(); return player.position.z < 20f; }, 100));
        Assert.Equal(exit.position, player.position);
        Assert.True(Vector3.Angle(exit.right, momentum) < 0.1f && momentum.magnitude > 5f);
        Assert.True(Vector3.Angle(exit.right, player.forward) < 0.1f);
    }

    [Fact]
    public void DoorKeepsTheVariantThePlayerEntered()
    {
        // The door is opened from z 4.9, and the player steps past it to (2.8, 7.2) before
        // OpenClip runs. The door then keeps Archives_B, hides Archives_A and re-enables its
        // collider.
        var door = Get<GameDoor>("Porte");
        Place(new Vector3(1.6f, 0, 4.9f));
        TestScene.Press("<Keyboard>/e");
        Place(new Vector3(2.8f, 0, 7.2f));
        Scenes.OpenClip(door);
        Assert.False(Shown("Archives_A"));
        Assert.True(Shown("Archives_B"));
        Assert.True(Get<Collider>("Porte").enabled);
    }

    [Fact]
    public void PortalFxSpinsByItsAxisTimesTime()
    {
        // After 50 frames the swirl has turned more than 10 degrees and is within 1 degree of
        // Euler((1, 5, 10) × Time.time).
        var swirl = Scenes.Find("Tourbillon").transform;
        UnityHost.Frames(50);
        Assert.True(Quaternion.Angle(Quaternion.identity, swirl.rotation) > 10f);
        Assert.True(Quaternion.Angle(Quaternion.Euler(new Vector3(1, 5, 10) * Time.time), swirl.rotation) < 1f);
    }
}

public class OfficeProjectileMoveTests : EngineTest
{
    [Fact]
    public void ProjectileFliesForwardAndLeavesItsHitEffectAtTheContact()
    {
        // The scene holds a unit wall box at z 5, whose near face is at z 4.5, and a gravity-free
        // 0.2 box shot at speed 10. The shot's hit prefab is an Impact object with a particle
        // child.
        ProjectileMove shot = null;
        UnityHost.Build(() =>
        {
            new GameObject("Mur").AddComponent<BoxCollider>().transform.position = new Vector3(0, 0, 5);
            var hit = new GameObject("Impact");
            Scenes.Child(hit, "Particules").AddComponent<ParticleSystem>();
            var go = new GameObject("Tir");
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            shot = go.AddComponent<ProjectileMove>();
            shot.speed = 10f;
            shot.hitPrefab = UnityHost.Prefab(hit);
        });
        // Ten frames at speed 10 leave the shot at z 2, which matches 0.02 s per frame: 10 × 10 ×
        // 0.02 = 2.
        UnityHost.Frames(10);
        Assert.True(Mathf.Abs(shot.transform.position.z - 2f) < 0.01f);
        // When the shot hits the wall it is destroyed. Its Impact clone sits within 0.25 of the
        // face at z 4.5, with its up axis along the wall normal (0, 0, -1).
        Assert.True(UnityHost.RunUntil(() => shot == null, 100));
        var effect = Scenes.Find("Impact(Clone)").transform;
        Assert.True(Mathf.Abs(effect.position.z - 4.5f) < 0.25f);
        Assert.True(Vector3.Angle(new Vector3(0, 0, -1), effect.up) < 0.1f);
    }
}

public class OfficeRuleTests : OfficeTest
{
    [Fact]
    public void InventoryHoldsEachPropOnce()
    {
        // Adding the same prop twice keeps one entry, and removing a prop that is not held leaves
        // the list as it was.
        var minitel = Prop("Minitel");
        ui.AddPropToInventory(minitel);
        ui.AddPropToInventory(minitel);
        Assert.Single(Inventory);
        ui.RemovePropFromInventory(Prop("Ordinateur"));
        Assert.Single(Inventory);
        ui.RemovePropFromInventory(minitel);
        Assert.Empty(Inventory);
    }

    [Fact]
    public void BookPagesStayWithinBounds()
    {
        // Previous on page 0 and a second Next on the last page do nothing. UpdateBookPage with
        // the Minitel's prop and index 0 leaves both page texts unchanged.
        TestScene.Press("<Keyboard>/tab");
        ui.OnClickPreviousPage();
        Assert.Equal("Ordinateur : standard", Text("Texte"));
        ui.OnClickNextPage();
        ui.OnClickNextPage();
        Assert.Equal("Téléphone : standard", Text("Texte"));
        Assert.False(Clickable("Suivante"));
        ui.UpdateBookPage(Prop("Minitel"), 0);
        Assert.Equal(new[] { "Ordinateur : standard", "Téléphone : standard" },
            UnityHost.Get<List<UIManager.CurrentPages>>(ui, "currentPagesList").Select(p => p.bookText));
    }

    [Fact]
    public void SelectedTechIgnoresIndicesOutOfRangeAndPlaysEachPartOnce()
    {
        // Indices -1 and 4 change nothing. Selecting 1 twice posts one sound, and selecting 3
        // restores the standard model and puts part 1 back in the inventory.
        var computer = Get<TechElement>("Ordinateur");
        computer.DisplaySelectedTech(-1);
        computer.DisplaySelectedTech(4);
        Assert.Empty(Inventory);
        Assert.Empty(AkUnitySoundEngine.Log);

        computer.DisplaySelectedTech(1);
        computer.DisplaySelectedTech(1);
        Assert.Single(AkUnitySoundEngine.Log, l => l.StartsWith("Post"));
        computer.DisplaySelectedTech(3);
        Assert.True(Triggered("Ordinateur", "Standard"));
        Assert.Equal(new[] { computer.propsList[1] }, Inventory);
    }

    [Fact]
    public void EachReplacementButtonFitsItsPart()
    {
        // Each tuple pairs a panel button with the consequencesTexts index it should write to page
        // 0 and the trigger it should fire. The panel is reopened before each click because every
        // fit closes it.
        var computer = Get<TechElement>("Ordinateur");
        foreach (var (click, index, trigger) in new (System.Action, int, string)[] {
            (ui.OnClickChaotiqueReplacement, 1, "Chaotique"), (ui.OnClickEclateeAuSolReplacement, 2, "Eclatee"), (ui.OnClickTechReset, 3, "Standard") })
        {
            ui.ShowReplacementSection(computer);
            click();
            Assert.True(Triggered("Ordinateur", trigger));
            Assert.Equal(ui.bookPages[0].consequencesTexts[index], UnityHost.Get<List<UIManager.CurrentPages>>(ui, "currentPagesList")[0].bookText);
            Assert.False(Shown("Remplacement"));
        }
    }
}
