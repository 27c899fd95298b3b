// The host's part for the game's scenes: each builder creates and wires the objects the scene's
// data holds (the scene files themselves are the engine's and are not rebuilt).
using System.Collections.Generic;
using CasualCharacterCollection3;
using TMPro;
using TORLERIA;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Each builder creates a scene's objects directly under plain names. Find is the only way the
/// program reaches them afterwards.
/// </summary>
public static class Scenes
{
    /// <summary>Registers the build list: 0 the main menu, 1 the office.</summary>
    public static void Register()
    {
        UnityHost.RegisterScene("MainMenu", MainMenu);
        UnityHost.RegisterScene("Office", Office);
    }

    /// <summary>
    /// Only the buttons section starts visible: the loading section is created and then
    /// deactivated.
    /// </summary>
    public static void MainMenu()
    {
        // Both scenes get their own EventSystemEnsurer as their first object.
        new GameObject("EventSystemEnsurer").AddComponent<EventSystemEnsurer>();
        var menu = new GameObject("MainMenu");
        menu.AddComponent<Animator>();
        var manager = menu.AddComponent<MainMenuUIManager>();
        manager.buttonsSection = Child(menu, "Buttons");
        manager.loadingSection = Child(menu, "Loading");
        manager.loadingSection.SetActive(false);
        // The buttons are children of buttonsSection, so hiding that section hides Play and Quit
        // with it.
        Child(manager.buttonsSection, "Play").AddComponent<Button>().onClick.AddListener(manager.OnPlayButtonClicked);
        Child(manager.buttonsSection, "Quit").AddComponent<Button>().onClick.AddListener(manager.OnQuitButtonClicked);
    }

    /// <summary>
    /// The office (level 0) and its past (level 1, hidden) share one room along +z: the player starts at
    /// the origin facing the computer (z 1), the colleague stands at x 3, the door at z 6, the warp portal
    /// at z 10; in the past the Minitel lies at z 31.5, the return portal at z 36 and a wall at z 46; the
    /// office's far wall is at z 48 and its own portal at x -4.
    /// </summary>
    public static void Office()
    {
        // The layers are defined before Box calls NameToLayer and before GetMask further down.
        // Moving these two lines later would break those lookups.
        LayerMask.DefineLayer(6, "Tech");
        LayerMask.DefineLayer(7, "Interactable");
        new GameObject("EventSystemEnsurer").AddComponent<EventSystemEnsurer>();
        // The floor's top is at y 0 and it spans z -20 to 60, which covers the whole room from the
        // start to the far wall at 48.
        Box("Sol", null, new Vector3(0, -0.5f, 20), new Vector3(60, 1, 80));

        // Props (assets): each office element, and the parts of the past that can replace them.
        TechProp ordinateur = Prop("Ordinateur"), telephone = Prop("Téléphone"), minitel = Prop("Minitel");
        // The Minitel here is the same TechProp instance as the past's aspirable Minitel, which
        // links the aspired object to the computer's parts.
        var ordinateurParts = new List<TechProp> { minitel, Prop("Machine à écrire"), Prop("Boulier") };
        var telephoneParts = new List<TechProp> { Prop("Télégraphe"), Prop("Cadran"), Prop("Pigeon") };

        // UI
        var ui = new GameObject("UI").AddComponent<UIManager>();
        ui.pauseMenu = Hidden(ui.gameObject, "Pause");
        ui.canInteractSection = Hidden(ui.gameObject, "PeutInteragir");
        ui.keyIconImage = Child(ui.canInteractSection, "Touche").AddComponent<Image>();
        ui.keyNameText = Label(ui.canInteractSection, "NomTouche");
        ui.replacementSection = Hidden(ui.gameObject, "Remplacement");
        ui.techPropNameText = Label(ui.replacementSection, "NomTech");
        ui.iconsSection = Child(ui.replacementSection, "Icônes").transform;
        // The handlers are paired with the icons by index: Icône0 is acceptable, Icône1 chaotique
        // and Icône2 éclatée au sol.
        var handlers = new UnityEngine.Events.UnityAction[] { ui.OnClickAcceptableReplacement, ui.OnClickChaotiqueReplacement, ui.OnClickEclateeAuSolReplacement };
        for (int i = 0; i < 3; i++)
        {
            var icon = Child(ui.iconsSection.gameObject, "Icône" + i);
            icon.AddComponent<Button>().onClick.AddListener(handlers[i]);
            // Each icon gets its Image and a child label "Nom", which Program.Icons reads back.
            ui.techPropsIconsList.Add(new UIManager.TechPropsIcons { techPropIcon = icon.AddComponent<Image>(), techPropText = Label(icon, "Nom") });
        }
        ui.resetButton = NewButton(ui.replacementSection, "Réinitialiser", ui.OnClickTechReset);
        NewButton(ui.replacementSection, "Fermer", ui.HideReplacementSection);
        ui.bookSection = Hidden(ui.gameObject, "Carnet");
        ui.bookPageImage = Child(ui.bookSection, "Illustration").AddComponent<Image>();
        ui.bookPageText = Label(ui.bookSection, "Texte");
        ui.nextPageButton = NewButton(ui.bookSection, "Suivante", ui.OnClickNextPage);
        ui.previousPageButton = NewButton(ui.bookSection, "Précédente", ui.OnClickPreviousPage);
        NewButton(ui.pauseMenu, "Continuer", ui.OnClickContinue);
        NewButton(ui.pauseMenu, "Quitter", ui.OnClickQuit);
        ui.debugText = Label(ui.gameObject, "Debug");
        // One book page is built per tech, in this order, so page 0 is the Ordinateur.
        ui.techsToReplace = new List<TechProp> { ordinateur, telephone };
        foreach (var tech in ui.techsToReplace)
        {
            var page = new UIManager.BookPage { pageTitle = tech.propName, consequencesImages = new List<Sprite>(), consequencesTexts = new List<string>() };
            // Each page gets four entries whose sprite and text are named from propName, for
            // example "Ordinateur : chaotique".
            foreach (var consequence in new[] { "acceptable", "chaotique", "éclaté au sol", "standard" })
            {
                page.consequencesImages.Add(new Sprite { name = tech.propName + " " + consequence });
                page.consequencesTexts.Add(tech.propName + " : " + consequence);
            }
            ui.bookPages.Add(page);
        }

        // The player: a first-person avatar (body, ground sensor, input), its head turning the view
        // and the camera that casts for interactions; the orb floats before it.
        var player = new GameObject("Joueur") { tag = "Player" };
        var body = player.AddComponent<BoxCollider>();
        // A centre of 0.9 with height 1.8 makes the box span y 0 to 1.8, so the player's origin is
        // at its feet, resting on the floor top.
        body.center = new Vector3(0, 0.9f, 0);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        // FreezeRotation keeps physics from tipping the upright box over.
        player.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation;
        var input = player.AddComponent<PlayerInput>();
        // These private fields are set by name. Exploration is the action map PlayerInput starts
        // on.
        UnityHost.Set(input, "m_Actions", new TORLERIA_InputActions().asset);
        UnityHost.Set(input, "m_DefaultActionMap", "Exploration");
        var controller = player.AddComponent<TORLERIA_FPVController>();
        UnityHost.Set(controller, "lockAndHideCursor", true);
        ui.playerController = controller;
        var head = Child(player, "Tête");
        head.transform.localPosition = new Vector3(0, 1.6f, 0);
        UnityHost.Set(controller, "fpvCameraController", head.AddComponent<TORLERIA_FPVCameraController>());
        var eye = Child(head, "Caméra");
        // The MainCamera tag is what Camera.main looks for.
        eye.tag = "MainCamera";
        eye.AddComponent<CinemachineCamera>();
        eye.AddComponent<Camera>();
        var look = eye.AddComponent<PlayerCamera>();
        // Agir backs three prompts: Interagir, Parler and the door's Ouvrir.
        var agir = new TORLERIA_InputActions().PeutInteragir.Agir;
        var explore = new TORLERIA_InputActions().Exploration;
        look.interactionInput = Prompt("Interagir", agir);
        look.talkInput = Prompt("Parler", agir);
        // The interaction mask covers the two layers defined above, 6 and 7.
        look.interactableLayerMask = LayerMask.GetMask("Tech", "Interactable");

        var orb = Child(eye, "Orbe");
        // The orb is offset right, down and forward of the camera, so it stays in view.
        orb.transform.localPosition = new Vector3(0.3f, -0.2f, 0.6f);
        orb.AddComponent<Animator>();
        var orbManager = orb.AddComponent<OrbManager>();
        orbManager.standardColor = new Color(1f, 1f, 1f, 1f);
        orbManager.warningColor = new Color(1f, 0.5f, 0f, 1f);
        orbManager.aspirableColor = Color.green;
        orbManager.fireTransform = Child(orb, "PointDeTir").transform;
        orbManager.fireTransform.localPosition = new Vector3(0, 0, 0.3f);
        orbManager.orbFireMuzzle = Child(orb, "Éclat").AddComponent<ParticleSystem>();
        orbManager.orbFireSFX = new AK.Wwise.Event { Name = "Play_Orbe_Tir" };
        orbManager.orbMaterial = new Material { name = "Orbe" };
        // The projectile template has no gravity, so a shot flies straight. UnityHost.Prefab turns
        // it into orbProjectile.
        var projectile = new GameObject("ProjectileOrbe");
        projectile.AddComponent<Rigidbody>().useGravity = false;
        projectile.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        projectile.AddComponent<OrbProjectile>();
        orbManager.orbProjectile = UnityHost.Prefab(projectile);

        // The aspiration zone is a trigger under the camera. A centre 3 ahead with depth 2 makes
        // it cover from 2 to 4 m in front of the camera, 3 m wide and 2 m high.
        var zone = Child(eye, "ZoneAspiration");
        var zoneBox = zone.AddComponent<BoxCollider>();
        zoneBox.isTrigger = true;
        zoneBox.center = new Vector3(0, 0, 3f);
        zoneBox.size = new Vector3(3f, 2f, 2f);
        var aspiration = zone.AddComponent<ObjectAspiration>();
        aspiration.orbTransform = orb.transform;
        aspiration.aspireInput = Prompt("Aspirer", explore.Aspirer);

        // Level 0: the office.
        var office = new GameObject("Bureau");
        // A depth of 0.2 at z 1.1 puts the computer's front face at z 1.0. It is the only element
        // marked isGenuine.
        var computer = Tech("Ordinateur", office, new Vector3(0, 1.5f, 1.1f), new Vector3(0.8f, 0.6f, 0.2f), ordinateur, ordinateurParts);
        computer.isGenuine = true;
        var colleague = Tech("Collègue", office, new Vector3(3, 0.9f, 0), new Vector3(0.6f, 1.8f, 0.6f), telephone, telephoneParts);
        colleague.gameObject.AddComponent<NPCAudio>().npcAudioEvent = new AK.Wwise.Event { Name = "Play_Collegue_Bonjour" };

        // The door is on Interactable and spans x 1.0 to 3.4. Its triggers below are its children
        // but are placed in world space by Box.
        var door = Box("Porte", office, new Vector3(2.2f, 1, 6), new Vector3(2.4f, 2, 0.2f), "Interactable");
        door.AddComponent<Animator>();
        var gameDoor = door.AddComponent<GameDoor>();
        gameDoor.interactionToOpen = Prompt("Ouvrir", agir);
        gameDoor.ldsList = new List<GameObject> { Hidden(office, "Archives_A"), Hidden(office, "Archives_B") };
        for (int i = 0; i < 2; i++)
        {
            // Each trigger is 1.2 wide, so A covers x 1.0 to 2.2 and B covers 2.2 to 3.4, together
            // matching the door's width. Both lie at z 6.7 to 7.7. ldId pairs each trigger with
            // the same index in ldsList.
            var trigger = Box("Entrée" + (i == 0 ? "_A" : "_B"), door, new Vector3(i == 0 ? 1.6f : 2.8f, 1, 7.2f), new Vector3(1.2f, 2, 1));
            trigger.GetComponent<BoxCollider>().isTrigger = true;
            trigger.AddComponent<DoorTrigger>().ldId = i;
        }
        Box("MurDuFond", office, new Vector3(0, 2, 48.2f), new Vector3(20, 4, 0.4f));

        // Level 1: the past, and its Minitel the orb can aspire.
        var past = Hidden(null, "Passé");
        Box("MurDuPassé", past, new Vector3(0, 2, 46.2f), new Vector3(20, 4, 0.4f));
        // The Minitel gets no layer argument and stays on the default layer. It is tagged
        // Aspirable and listed in aspirablesElements.
        var minitelElement = Box("Minitel", past, new Vector3(0.8f, 1.2f, 31.5f), new Vector3(0.4f, 0.4f, 0.4f)).AddComponent<TechElement>();
        minitelElement.tag = "Aspirable";
        minitelElement.techProp = minitel;
        orbManager.aspirablesElements = new List<TechElement> { minitelElement };

        // Warp: the portal to the past and the past's portal back (each a root with its particles).
        var warp = new GameObject("Warp").AddComponent<WarpManager>();
        warp.gameObject.AddComponent<Animator>();
        // Both warp portals use TirerAvecOrbe, so the left mouse button enters them. Only the
        // return one is marked as leading to the office.
        var toPast = NewWarpPortal("PortailTemporel", new Vector3(1.5f, 1.25f, 10), Prompt("Voyager", explore.TirerAvecOrbe), false);
        Child(toPast.gameObject, "Tourbillon").AddComponent<PortalFX_AxisRotateByTime>();
        var back = NewWarpPortal("PortailRetour", new Vector3(1.5f, 1.25f, 36), Prompt("Revenir", explore.TirerAvecOrbe), true);
        // LDs is indexed by level: 0 is the office, 1 is the past.
        warp.LDs = new List<GameObject> { office, past };
        warp.portalsToThePast = new List<WarpPortal> { toPast };
        // Indexed by level: level 0 (the office) has no portal of its own, its slot holds the past's.
        warp.portalsToOffice = new List<WarpPortal> { back, back };

        // Portals to the office: the one the orb's shot places (an asset) and the office's own.
        var portals = new GameObject("Portails").AddComponent<PortalManager>();
        // The Portal sits on the child "Portail", so .transform.root gives the "PortailVersBureau"
        // root, which becomes the prefab.
        portals.portalOfficePrefab = UnityHost.Prefab(PortalObject("PortailVersBureau", null, Vector3.zero).transform.root.gameObject);
        // The office's own portal stands at x -4, z 3.
        portals.portalOfficeTpIn = PortalObject("PortailDuBureau", office, new Vector3(-4, 1, 3));
        portals.portalOfficeTpOut = Child(office, "SortieDuBureau").transform;
        // A rotation of (0, -90, 0) turns the exit's forward toward -x. Child leaves it at the
        // office's origin.
        portals.portalOfficeTpOut.rotation = Quaternion.Euler(0, -90, 0);
        var impact = new GameObject("ImpactOrbe");
        impact.AddComponent<ParticleSystem>();
        portals.projectileImpactPrefab = UnityHost.Prefab(impact);
    }

    /// <summary>What the orb's "Fire" clip calls.</summary>
    public static void FireClip() => OrbManager.instance.OnOrbFireVFX();

    /// <summary>What the "Warp" clip calls: the office fades once the portal is recorded, and the orb is free.</summary>
    public static void WarpClip()
    {
        WarpManager.instance.SetPortalWeCameFrom();
        WarpManager.instance.HideOffice();
        WarpManager.instance.UnsetCurrentWarpPortal();
    }

    /// <summary>What the "Unwarp" clip calls.</summary>
    public static void UnwarpClip() => WarpManager.instance.HideLD();

    /// <summary>What the door's "Open" clip calls once the player is through.</summary>
    public static void OpenClip(GameDoor door)
    {
        // The matching archive section is shown before the door's collider is switched back on.
        door.DisplayCorrectLD();
        door.ActivateCollider();
    }

    /// <summary>
    /// SetParent with worldPositionStays false keeps the default local transform, so a new child
    /// sits at its parent's origin until a local position is set.
    /// </summary>
    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// A linear search over every Transform, inactive ones included, so hidden panels are found
    /// too. It returns the first match or null. Names shared by several objects, such as "Portail"
    /// or "Sortie", give whichever one comes first.
    /// </summary>
    public static GameObject Find(string name)
    {
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include))
            if (t.name == name) return t.gameObject;
        return null;
    }

    static GameObject Hidden(GameObject parent, string name)
    {
        // Without a parent the object is a scene root. It starts inactive either way.
        var go = parent != null ? Child(parent, name) : new GameObject(name);
        go.SetActive(false);
        return go;
    }

    static TextMeshProUGUI Label(GameObject parent, string name) => Child(parent, name).AddComponent<TextMeshProUGUI>();

    static Button NewButton(GameObject parent, string name, UnityEngine.Events.UnityAction onClick)
    {
        var button = Child(parent, name).AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>A solid box at a world position, under parent, on the named layer.</summary>
    static GameObject Box(string name, GameObject parent, Vector3 position, Vector3 size, string layer = null)
    {
        // Parenting comes before the position is set. Transform.position is in world space, so the
        // given position holds whatever the parent is.
        var go = parent != null ? Child(parent, name) : new GameObject(name);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = size;
        // Without a layer the object stays on the default layer.
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    static TechProp Prop(string name)
    {
        var prop = ScriptableObject.CreateInstance<TechProp>();
        // One name feeds the asset name, propName, both icon sprite names and the event name, so
        // Prop("Boulier") posts "Play_Boulier".
        prop.name = prop.propName = name;
        prop.icon = new Sprite { name = name };
        prop.missingIcon = new Sprite { name = name + " (manquant)" };
        prop.techEvent = new AK.Wwise.Event { Name = "Play_" + name };
        return prop;
    }

    static TechElement Tech(string name, GameObject parent, Vector3 position, Vector3 size, TechProp prop, List<TechProp> parts)
    {
        var go = Box(name, parent, position, size, "Tech");
        go.AddComponent<Animator>();
        var element = go.AddComponent<TechElement>();
        // The prop is both what the element shows and its reward. The parts list is shared by
        // reference, not copied.
        element.techProp = element.techReward = prop;
        element.propsList = parts;
        return element;
    }

    static TORLERIA_InteractionInput Prompt(string text, InputAction action)
    {
        var prompt = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        prompt.name = text;
        // The prompt's private fields are set by name. Its single keyboard and mouse icon is named
        // from the text, so "Voyager" gets "Voyager (icône)".
        UnityHost.Set(prompt, "action", InputActionReference.Create(action));
        UnityHost.Set(prompt, "displayText", text);
        UnityHost.Set(prompt, "inputIcons", new List<TORLERIA_InteractionInputIcon>
            { new TORLERIA_InteractionInputIcon { inputDevice = TORLERIA_InputDevice.KeyboardMouse, buttonIcon = new Sprite { name = text + " (icône)" } } });
        return prompt;
    }

    static WarpPortal NewWarpPortal(string name, Vector3 position, TORLERIA_InteractionInput prompt, bool toOffice)
    {
        // The warp portal is a 2 × 2.5 × 1 trigger at the scene root, with particles on the same
        // object.
        var go = Box(name, null, position, new Vector3(2, 2.5f, 1));
        go.GetComponent<BoxCollider>().isTrigger = true;
        go.AddComponent<ParticleSystem>();
        var portal = go.AddComponent<WarpPortal>();
        portal.interactionInstruction = prompt;
        portal.isPortalToOffice = toOffice;
        return portal;
    }

    /// <summary>A portal: a trigger thin along its right axis, whose exit (myOut) stands 1.5 along it.</summary>
    static Portal PortalObject(string name, GameObject parent, Vector3 position)
    {
        var root = parent != null ? Child(parent, name) : new GameObject(name);
        root.transform.position = position;
        // The box is given the same world position as the root, so it sits at the root's origin.
        // Its 0.5 width along x is the thin axis.
        var go = Box("Portail", root, position, new Vector3(0.5f, 2.2f, 1.6f));
        go.GetComponent<BoxCollider>().isTrigger = true;
        var portal = go.AddComponent<Portal>();
        portal.myOut = Child(go, "Sortie").transform;
        // Nothing is rotated at build time, so the office's portal at (-4, 1, 3) gets its Sortie
        // at (-2.5, 1, 3).
        portal.myOut.localPosition = new Vector3(1.5f, 0, 0);
        return portal;
    }
}
