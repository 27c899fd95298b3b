/*
 * Loads the main menu scene, presses its buttons and checks the result. Play fires the Animator's
 * Load trigger, shows Loading and hides Buttons, and one frame later build index 1 is active with
 * no menu manager left. Quit only sets the host's quit flag.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MainMenuTests : EngineTest
{
    public MainMenuTests()
    {
        Scenes.Register();
        SceneManager.LoadScene(0);
        UnityHost.Frames(2);
    }

    [Fact]
    public void PlayShowsLoadingAndLoadsTheOffice()
    {
        Assert.NotNull(Object.FindObjectOfType<EventSystem>());
        Scenes.Find("Play").GetComponent<Button>().Click();
        Assert.True(Object.FindObjectOfType<MainMenuUIManager>().GetComponent<Animator>().GetTrigger("Load"));
        Assert.True(Scenes.Find("Loading").activeSelf);
        Assert.False(Scenes.Find("Buttons").activeSelf);
        UnityHost.Frame();
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        Assert.Null(Object.FindObjectOfType<MainMenuUIManager>());
    }

    [Fact]
    public void QuitQuitsTheApplication()
    {
        Scenes.Find("Quit").GetComponent<Button>().Click();
        Assert.True(UnityHost.QuitRequested);
    }
}
