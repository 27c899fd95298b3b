// The host's part for the game's scenes: each builder creates and wires the objects the scene's
// data holds (the scene files themselves are the engine's and are not rebuilt).
using CasualCharacterCollection3;
using UnityEngine;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>Registers the build list: 0 the main menu, 1 the office.</summary>
    public static void Register()
    {
        UnityHost.RegisterScene("MainMenu", MainMenu);
        UnityHost.RegisterScene("Office", () => { });
    }

    public static void MainMenu()
    {
        new GameObject("EventSystemEnsurer").AddComponent<EventSystemEnsurer>();
        var menu = new GameObject("MainMenu");
        menu.AddComponent<Animator>();
        var manager = menu.AddComponent<MainMenuUIManager>();
        manager.buttonsSection = Child(menu, "Buttons");
        manager.loadingSection = Child(menu, "Loading");
        manager.loadingSection.SetActive(false);
        Child(manager.buttonsSection, "Play").AddComponent<Button>().onClick.AddListener(manager.OnPlayButtonClicked);
        Child(manager.buttonsSection, "Quit").AddComponent<Button>().onClick.AddListener(manager.OnQuitButtonClicked);
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    public static GameObject Find(string name)
    {
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include))
            if (t.name == name) return t.gameObject;
        return null;
    }
}
