/*
 * Handles the main menu buttons. Play fires the Load animation, swaps the button panel for the
 * loading panel and loads the scene at build index 1. Quit exits the application.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class MainMenuUIManager : MonoBehaviour
{
    public GameObject buttonsSection;
    public GameObject loadingSection;

    private Animator myAnimator;

    void Start()
    {
        myAnimator = GetComponent<Animator>();
    }

    void Update()
    {
        
    }

    public void OnPlayButtonClicked()
    {
        myAnimator.SetTrigger("Load");
        buttonsSection.SetActive(false);
        loadingSection.SetActive(true);

        SceneManager.LoadScene(1);
    }

    public void OnQuitButtonClicked()
    {
        Application.Quit();
    }
}
