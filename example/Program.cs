// The start: does the host's part for the game. It builds the scenes in code as their data would,
// runs the player loop, feeds device input and prints what changes.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Drives the game without a player: Main registers the two scenes, loads the menu, reads its
/// sections and clicks Play, then Office goes through scene 1 step by step and prints each outcome
/// with Show. Movement and key presses go through InputStandIn and are followed by UnityHost
/// frames. Button clicks call Button.Click directly and run no frame. Objects are reached only
/// through Scenes.Find by name, so every lookup depends on the names Scenes gives them. Where an
/// animation clip would call game code, the matching Scenes clip method is called by hand at that
/// point.
/// </summary>
public static class Program
{
    public static void Main()
    {
        UnityHost.Start();
        UnityHost.LogWriter = Console.Out;
        // Registration comes before the first load, since build index 0 exists only once
        // Scenes.Register has named MainMenu first.
        Scenes.Register();
        // Subscribed before any load, so the menu's own load is printed too.
        SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine($"[scene] loaded {scene.buildIndex} {scene.name}");

        SceneManager.LoadScene(0);
        // Unity's LoadScene completes on a later frame, so frames run before the menu objects are
        // looked up.
        UnityHost.Frames(2);
        Console.WriteLine($"[menu] buttons shown: {Scenes.Find("Buttons").activeSelf}, loading shown: {Scenes.Find("Loading").activeSelf}");
        Console.WriteLine("[menu] click Play");
        // Clicking invokes MainMenuUIManager.OnPlayButtonClicked, the listener Scenes.MainMenu
        // attached to this button.
        Scenes.Find("Play").GetComponent<Button>().Click();
        Console.WriteLine($"[menu] buttons shown: {Scenes.Find("Buttons").activeSelf}, loading shown: {Scenes.Find("Loading").activeSelf}");
        // One frame lets a scene load requested by the click take effect before the active scene
        // is read.
        UnityHost.Frame();
        Console.WriteLine($"[scene] active: {SceneManager.GetActiveScene().buildIndex} {SceneManager.GetActiveScene().name}");
        UnityHost.Frames(2);
        Office();
    }

    /// <summary>
    /// Null until Office assigns it. Allowed dereferences it, so Allowed may only be called after
    /// that first line of Office.
    /// </summary>
    static Transform player;

    /// <summary>The walk through the office (scene 1), on device input.</summary>
    static void Office()
    {
        player = Scenes.Find("Joueur").transform;
        var orb = OrbManager.instance;
        var colleague = Scenes.Find("Collègue");
        var door = Scenes.Find("Porte").GetComponent<GameDoor>();
        // The player starts at the origin facing +z, and the computer's front face is at z 1.0,
        // straight ahead.
        Show("1 prompt", $"facing the computer: {Prompt()}, raycast {Text("Debug")}");
        Show("7 orb", $"Minitel {Distance(orb.transform, "Minitel"):F0} m away: emission {Emission()}");

        // Turning right faces +x, toward the colleague standing at x 3.
        Turn(90f);
        Show("1 prompt", $"turned right: {Prompt()}");
        // Walk stops on the first frame the interaction prompt is visible, so the player halts
        // just within reach.
        Walk(() => Prompt() != "hidden");
        Show("1 prompt", $"walked to the colleague: {Prompt()}");
        Press("<Keyboard>/e");
        // The last entry of AkUnitySoundEngine.Log is the most recent sound event posted.
        Show("2 interact", $"E: {AkUnitySoundEngine.Log[^1]}, panel shown {Scenes.Find("Remplacement").activeSelf}");
        Press("<Keyboard>/e");
        Show("3 panel", $"E again: panel shown {Scenes.Find("Remplacement").activeSelf} for {Text("NomTech")}, {Icons()}, reset clickable {Scenes.Find("Réinitialiser").GetComponent<Button>().interactable}, cursor {Cursor.lockState}, player locked {!Allowed()}");
        Click("Fermer");
        Show("3 panel", $"closed: cursor {Cursor.lockState}, player locked {!Allowed()}");

        // Turning back to +z puts the door ahead, since it spans x 1.0 to 3.4 at z 6.
        Turn(-90f);
        Walk(() => Prompt() != "hidden");
        Show("1 prompt", $"walked to the door: {Prompt()}");
        Press("<Keyboard>/e");
        Show("2 interact", $"door opened: archives shown A {Scenes.Find("Archives_A").activeSelf} B {Scenes.Find("Archives_B").activeSelf}, collider on {door.GetComponent<Collider>().enabled}");
        // The door's entry triggers end at z 7.7, so a position past 7.9 is beyond them.
        Walk(() => player.position.z > 7.9f);
        // Called by hand at the point where the door's Open clip would call it.
        Scenes.OpenClip(door);
        Show("10 door", $"went through the left side: archives shown A {Scenes.Find("Archives_A").activeSelf} B {Scenes.Find("Archives_B").activeSelf}, collider on {door.GetComponent<Collider>().enabled}");

        Press("<Keyboard>/tab");
        Show("4 book", $"Tab: {Book()}");
        Click("Suivante");
        Show("4 book", $"Next: {Book()}");
        Click("Précédente");
        Show("4 book", $"Previous: {Book()}");
        Press("<Keyboard>/tab");
        Show("4 book", $"Tab: book shown {Scenes.Find("Carnet").activeSelf}, cursor {Cursor.lockState}");

        Press("<Keyboard>/escape");
        Show("5 pause", $"Escape: pause shown {Scenes.Find("Pause").activeSelf}, cursor {Cursor.lockState} visible {Cursor.visible}, player locked {!Allowed()}");
        Click("Continuer");
        Show("5 pause", $"Continue: pause shown {Scenes.Find("Pause").activeSelf}, cursor {Cursor.lockState} visible {Cursor.visible}, player locked {!Allowed()}");

        Show("7 orb", $"Minitel {Distance(orb.transform, "Minitel"):F0} m away: emission {Emission()}");
        Walk(() => Shows("Voyager"));
        Show("8 warp", $"in the warp portal: {Prompt()}, raycast {Text("Debug")}");
        Press("<Mouse>/leftButton");
        Show("8 warp", $"fired: portal collider on {Scenes.Find("PortailTemporel").GetComponent<Collider>().enabled}");
        // The Fire clip's callback is invoked right after the click, as the clip would.
        Scenes.FireClip();
        Show("8 warp", $"past shown {Scenes.Find("Passé").activeSelf}, return portal on {Scenes.Find("PortailRetour").GetComponent<Collider>().enabled}");
        Scenes.WarpClip();
        Show("8 warp", $"office shown {Scenes.Find("Bureau").activeSelf}");
        // The event count is taken first, so that only events posted by the next click are
        // counted.
        int posts = AkUnitySoundEngine.Log.Count;
        Press("<Mouse>/leftButton");
        Scenes.FireClip();
        Show("8 warp", $"a second left click at once: {AkUnitySoundEngine.Log.Count - posts} event(s), the cooldown holds");

        // Distance returns positive infinity when the Minitel is missing, which keeps this
        // predicate false.
        Walk(() => Distance(orb.transform, "Minitel") < 8f);
        Show("7 orb", $"Minitel {Distance(orb.transform, "Minitel"):F0} m away: emission {Emission()}");
        Walk(() => Prompt() != "hidden");
        Show("6 aspire", $"the Minitel in reach: {Prompt()}, raycast {Text("Debug")}");
        var zone = Scenes.Find("ZoneAspiration").GetComponent<Collider>();
        Press("<Mouse>/rightButton");
        Show("6 aspire", $"right click: prompt {Prompt()}, aspiration collider on {zone.enabled}");
        // The right click is expected to switch the aspiration collider off, and time runs until
        // it is on again.
        UnityHost.RunUntil(() => zone.enabled);
        var minitel = Scenes.Find("Minitel");
        // techPropsList is a private UIManager field, read by name through UnityHost.Get.
        Show("6 aspire", $"aspiration collider on again at {Time.time:F2} s; the Minitel, {Distance(orb.transform, "Minitel"):F2} m from the orb, scaled {minitel.transform.localScale.x:F2}; inventory: {string.Join(", ", UnityHost.Get<System.Collections.Generic.List<TechProp>>(UIManager.instance, "techPropsList").ConvertAll(p => p.propName))}");
        // Unity's overloaded == treats a destroyed object as null, so this ends once the Minitel
        // has been destroyed.
        UnityHost.RunUntil(() => minitel == null);
        Show("6 aspire", $"the Minitel reached the orb and is gone at {Time.time:F2} s");
        Show("9 portal", $"the first shot hit the past's wall: portal at {PlacedPortal()}");
        Walk(() => Shows("Revenir"));
        Show("8 warp", $"in the return portal: {Prompt()}");
        Press("<Mouse>/leftButton");
        Scenes.FireClip();
        Scenes.UnwarpClip();
        Show("8 warp", $"back: office shown {Scenes.Find("Bureau").activeSelf}, past shown {Scenes.Find("Passé").activeSelf}, warp portal on {Scenes.Find("PortailTemporel").GetComponent<Collider>().enabled}");
        // Runs until no OrbProjectile is left in the scene.
        UnityHost.RunUntil(() => UnityEngine.Object.FindObjectOfType<OrbProjectile>() == null);
        // Count includes inactive objects. The check prints whether exactly two Portal components
        // remain.
        Show("9 portal", $"the second shot hit the office's wall: portal at {PlacedPortal()} (the first removed: {Count<Portal>() == 2})");
        var office = Scenes.Find("PortailDuBureau").GetComponentInChildren<Portal>();
        var controller = player.GetComponent<TORLERIA.TORLERIA_FPVController>();
        Vector3 momentum = default;
        // The player is past z 20 here, in the past's end of the room, so walking forward brings z
        // under 20 only if something moves the player. Momentum is sampled on each frame, so the
        // value printed is the last one taken before the stop.
        Walk(() => { momentum = controller.GetMomentum(); return player.position.z < 20f; });
        Show("9 portal", $"walked into it: player at {player.position}, facing {player.forward}, momentum {momentum}");
        // tpOut is a private Portal field, read by name.
        Show("9 portal", $"the office's portal now leads to {UnityHost.Get<Transform>(office, "tpOut").position}");

        UnityHost.Frames(5);
        Show("1 prompt", $"facing the computer: {Prompt()}");
        Press("<Keyboard>/e");
        Show("3 panel", $"E: {Text("NomTech")}, {Icons()}, reset clickable {Scenes.Find("Réinitialiser").GetComponent<Button>().interactable}");
        // Icône0 carries OnClickAcceptableReplacement, and the Minitel is first in the computer's
        // parts list in Scenes.Office.
        Click("Icône0");
        Show("3 panel", $"Minitel chosen: panel shown {Scenes.Find("Remplacement").activeSelf}, cursor {Cursor.lockState}, player locked {!Allowed()}");
        Press("<Keyboard>/tab");
        Show("4 book", $"Tab: {Book()}");
        Press("<Keyboard>/tab");

        Press("<Keyboard>/escape");
        // Quitter is wired to UIManager.OnClickQuit. A frame then runs before the active scene is
        // printed.
        Click("Quitter");
        UnityHost.Frame();
        Console.WriteLine($"[scene] active: {SceneManager.GetActiveScene().buildIndex} {SceneManager.GetActiveScene().name}");
    }

    static void Show(string job, string what) => Console.WriteLine($"[{job}] {what}");

    /// <summary>
    /// Holds W until the predicate holds, then releases it. The extra frame lets the release be
    /// read before the next step.
    /// </summary>
    static void Walk(Func<bool> until)
    {
        InputStandIn.Set("<Keyboard>/w", 1f);
        UnityHost.RunUntil(until);
        InputStandIn.Release("<Keyboard>/w");
        UnityHost.Frame();
    }

    static void Turn(float degrees)
    {
        // Scales degrees by 10 into a horizontal mouse delta, so 90 gives (900, 0) and -90 gives
        // (-900, 0). Two frames then run.
        InputStandIn.Set("<Mouse>/delta", new Vector2(degrees * 10f, 0f));
        UnityHost.Frames(2);
    }

    /// <summary>
    /// The control is held for exactly one frame and released on the next, so one call makes one
    /// press.
    /// </summary>
    static void Press(string control)
    {
        Console.WriteLine($"[input] {control}");
        InputStandIn.Set(control, 1f);
        UnityHost.Frame();
        InputStandIn.Release(control);
        UnityHost.Frame();
    }

    /// <summary>
    /// Invokes the button's listeners directly, with no frame run and no device input.
    /// </summary>
    static void Click(string button)
    {
        Console.WriteLine($"[input] click {button}");
        Scenes.Find(button).GetComponent<Button>().Click();
    }

    static string Text(string name) => Scenes.Find(name).GetComponent<TMP_Text>().text;

    static bool Shows(string prompt) => Scenes.Find("PeutInteragir").activeSelf && Text("NomTouche") == prompt;

    /// <summary>
    /// Gives "text" (icon sprite name) while PeutInteragir is active, and "hidden" otherwise. The
    /// Walk predicates compare against "hidden".
    /// </summary>
    static string Prompt() => Scenes.Find("PeutInteragir").activeSelf ? $"\"{Text("NomTouche")}\" ({Scenes.Find("Touche").GetComponent<Image>().sprite.name})" : "hidden";

    /// <summary>
    /// Reads the three icons that Scenes.Office creates, Icône0 to Icône2.
    /// </summary>
    static string Icons()
    {
        string icons = "";
        for (int i = 0; i < 3; i++)
        {
            var icon = Scenes.Find("Icône" + i);
            icons += $"{icon.GetComponent<Image>().sprite.name} [{icon.GetComponentInChildren<TMP_Text>().text}{(icon.GetComponent<Button>().interactable ? ", clickable" : "")}] ";
        }
        return "icons " + icons.Trim();
    }

    static string Book() => $"book shown {Scenes.Find("Carnet").activeSelf} on \"{Text("Texte")}\" ({Scenes.Find("Illustration").GetComponent<Image>().sprite.name}), previous {Scenes.Find("Précédente").GetComponent<Button>().interactable}, next {Scenes.Find("Suivante").GetComponent<Button>().interactable}, cursor {Cursor.lockState}";

    /// <summary>
    /// allowMove is a private controller field, read by name. player must already be set.
    /// </summary>
    static bool Allowed() => UnityHost.Get<bool>(player.GetComponent<TORLERIA.TORLERIA_FPVController>(), "allowMove");

    /// <summary>
    /// Positive infinity stands for a target that no longer exists, so any "&lt;" comparison
    /// against it is false.
    /// </summary>
    static float Distance(Transform from, string name)
    {
        var target = Scenes.Find(name);
        return target != null ? Vector3.Distance(from.position, target.transform.position) : float.PositiveInfinity;
    }

    static string Emission()
    {
        // Prints only the RGB of the material's _EmissionColor, each to two decimals. Alpha is
        // left out.
        Color c = OrbManager.instance.orbMaterial.GetColor("_EmissionColor");
        return $"({c.r:F2}, {c.g:F2}, {c.b:F2})";
    }

    static string PlacedPortal()
    {
        var placed = Scenes.Find("PortailVersBureau(Clone)");
        // Unity adds the (Clone) suffix to instantiated objects' names, which tells the shot's
        // portal apart from the prefab.
        return placed != null ? placed.transform.position.ToString() : "none";
    }

    /// <summary>
    /// Includes inactive objects, so hidden ones are counted too.
    /// </summary>
    static int Count<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include).Length;
}
