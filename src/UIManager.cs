/*
 * Drives the game's screen overlays from one singleton: the pause menu, the interaction prompt,
 * the tech replacement panel and the log book. Awake builds the input actions and hooks Pause and
 * Log to toggles, and Start fills one current page for each entry of bookPages. Opening any panel
 * locks the player and frees the cursor. Closing it re-locks the cursor and unlocks the player.
 * The replacement panel reads the props kept by AddPropToInventory and RemovePropFromInventory,
 * and UpdateBookPage swaps a page's image and text to the consequence that matches a chosen
 * replacement index.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    public TORLERIA.TORLERIA_FPVController playerController;
    public GameObject pauseMenu;

    // TechPropsToBeReplaced
    public List<TechProp> techsToReplace;
    /// <summary>
    /// Element whose panel is open. The OnClick replacement handlers act on it, so they only work
    /// after ShowReplacementSection has set it.
    /// </summary>
    private TechElement currentTechElement;

    // Can Interact
    public GameObject canInteractSection;
    public Image keyIconImage;
    public TextMeshProUGUI keyNameText;

    // Replacement of TechProp
    public GameObject replacementSection;
    public TextMeshProUGUI techPropNameText;
    public Transform iconsSection;
    /// <summary>
    /// Entry i must describe child i of iconsSection, since ShowReplacementSection pairs them by
    /// index.
    /// </summary>
    public List<TechPropsIcons> techPropsIconsList = new List<TechPropsIcons>();
    public Button resetButton;

    // Consequences
    private List<Sprite> currentConsequencesImages = new List<Sprite>();
    private List<string> currentConsequencesTexts = new List<string>();
    /// <summary>
    /// Picked-up props, each held at most once; an element's prop icon is clickable only if its
    /// prop is in this list.
    /// </summary>
    private List<TechProp> techPropsList = new List<TechProp>();

    // Book
    private List<CurrentPages> currentPagesList = new List<CurrentPages>();

    public GameObject bookSection;
    public Image bookPageImage;
    public TextMeshProUGUI bookPageText;
    /// <summary>
    /// Page shown in the book. The page buttons keep it between 0 and currentPagesList.Count - 1.
    /// </summary>
    private int bookPageIndex = 0;
    public Button nextPageButton;
    public Button previousPageButton;

    public List<BookPage> bookPages = new List<BookPage>();

    public TextMeshProUGUI debugText;

    private TORLERIA.TORLERIA_InputActions myInputs;

    [System.Serializable]
    public class CurrentPages
    {
        public string techName;
        public Sprite bookIcon;
        public string bookText;
    }

    [System.Serializable]
    public class TechPropsIcons
    {
        public string techName;
        public Image techPropIcon;
        public TextMeshProUGUI techPropText;
    }

    [System.Serializable]
    public class BookPage
    {
        public string pageTitle;
        public List<Sprite> consequencesImages;
        public List<string> consequencesTexts;
    }



    public static UIManager instance;
    private void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        else
        {
            instance = this;
        }
        instance = this;

        // The action asset is created and enabled here, so Pause and Log fire whether or not a
        // panel is open.
        myInputs = new TORLERIA.TORLERIA_InputActions();
        myInputs.Enable();

        myInputs.Exploration.Pause.performed += OnPlayerPause;
        myInputs.Exploration.Log.performed += ToggleLog;
    }

    private void OnDestroy()
    {
        // A copy destroyed in Awake never created its actions.
        myInputs?.Disable();
    }

    void Start()
    {
        // Each page starts on the entry at index 3 of its consequences, the same index
        // OnClickTechReset passes, so every BookPage needs at least four images and four texts.
        for (int i = 0; i < bookPages.Count; i++)
        {
            currentPagesList.Add(new CurrentPages
            {
                techName = bookPages[i].pageTitle,
                bookIcon = bookPages[i].consequencesImages[3],
                bookText = bookPages[i].consequencesTexts[3]
            });
        }
    }

    void Update()
    {
    }

    public void DisplayCanRaycast(bool canRaycast)
    {
        // Shows TRUE or FALSE.
        debugText.text = canRaycast.ToString().ToUpper();
    }

    // PAUSE MENU
    private void OnPlayerPause(InputAction.CallbackContext context)
    {
        // Resuming hides and locks the cursor before movement is unlocked; pausing does the
        // reverse.
        if (pauseMenu.activeSelf)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            pauseMenu.SetActive(false);
            playerController.UnlockPlayer();
        }
        else if (!pauseMenu.activeSelf)
        {
            playerController.LockPlayer();
            pauseMenu.SetActive(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    public void ToggleLog(InputAction.CallbackContext context)
    {
        if (bookSection.activeSelf)
        {
            CloseBook();
        }
        else if (!bookSection.activeSelf)
        {
            OpenBook();
        }
    }

    public void OnClickContinue()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        pauseMenu.SetActive(false);
        playerController.UnlockPlayer();
    }

    public void OnClickQuit()
    {
        // Loads the scene at build index 0.
        SceneManager.LoadScene(0);
    }

    // CAN INTERACT
    public void ShowCanInteractSection(TORLERIA.TORLERIA_InteractionInput interactionInput)
    {
        keyNameText.text = interactionInput.DisplayText;
        keyIconImage.sprite = interactionInput.GetBasicSprite();
        canInteractSection.SetActive(true);
    }


    public void HideCanInteractSection()
    {
        canInteractSection.SetActive(false);
    }

    // TECH PROP REPlACEMENT
    public void ShowReplacementSection(TechElement techElement)
    {
        playerController.LockPlayer();
        currentTechElement = techElement;
        techPropNameText.text = currentTechElement.techProp.propName.ToUpper();

        // A genuine element has nothing to reset, so its reset button is disabled.
        resetButton.interactable = !currentTechElement.isGenuine;
        // All icon slots are hidden first so that slots left over from a longer props list stay
        // hidden. Then the first propsList.Count slots are shown, which needs at least that many
        // children.
        for (int i = 0; i < iconsSection.childCount; i++)
        {
            iconsSection.GetChild(i).gameObject.SetActive(false);
        }

        for (int i = 0; i < currentTechElement.propsList.Count; i++)
        {
            iconsSection.GetChild(i).gameObject.SetActive(true);
            // Owned props get a clickable icon and their name. Props not picked up show their
            // missingIcon with no text and cannot be clicked.
            if(techPropsList.Contains(currentTechElement.propsList[i]))
            {
                techPropsIconsList[i].techPropIcon.GetComponent<Button>().interactable = true;
                techPropsIconsList[i].techPropIcon.sprite = currentTechElement.propsList[i].icon;
                techPropsIconsList[i].techPropText.text = currentTechElement.propsList[i].propName;
            }
            else {
                techPropsIconsList[i].techPropIcon.GetComponent<Button>().interactable = false;
                techPropsIconsList[i].techPropIcon.sprite = currentTechElement.propsList[i].missingIcon;
                techPropsIconsList[i].techPropText.text = "";
            }

        }
        replacementSection.SetActive(true);
        // Interaction stays disabled while the panel is open and is re-enabled in
        // HideReplacementSection.
        PlayerCamera.instance.DisableInteraction();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void HideReplacementSection()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        replacementSection.SetActive(false);
        playerController.UnlockPlayer();
        PlayerCamera.instance.EnableInteraction();
    }

    public void OnClickAcceptableReplacement()
    {
        // Each replacement handler passes its own fixed index from 0 to 3 to DisplaySelectedTech,
        // then closes the panel.
        currentTechElement.DisplaySelectedTech(0);
        HideReplacementSection();
    }

    public void OnClickChaotiqueReplacement()
    {
        currentTechElement.DisplaySelectedTech(1);
        HideReplacementSection();
    }

    public void OnClickEclateeAuSolReplacement()
    {
        currentTechElement.DisplaySelectedTech(2);
        HideReplacementSection();
    }

    public void OnClickTechReset()
    {
        currentTechElement.DisplaySelectedTech(3);
        HideReplacementSection();
    }


    // INVENTORY AND CONSEQUENCES
    public void AddPropToInventory(TechProp techProp)
    {
        // Duplicates are ignored.
        if (!techPropsList.Contains(techProp))
        {
            techPropsList.Add(techProp);
        }
    }

    public void RemovePropFromInventory(TechProp techProp)
    {
        // Removing a prop that is not held does nothing.
        if (techPropsList.Contains(techProp))
        {
            techPropsList.Remove(techProp);
        }
    }

    // BOOK
    public void OpenBook()
    {
        playerController.LockPlayer();
        // The book always opens on page 0 with Previous disabled. Next is disabled only when there
        // is a single page: with 3 pages, 0 is not 2, so Next stays on. At least one page is
        // needed, since ShowBookPage reads index 0.
        bookPageIndex = 0;
        previousPageButton.interactable = false;

        if (bookPageIndex == currentPagesList.Count - 1)
        {
            nextPageButton.interactable = false;
        }
        else
        {
            nextPageButton.interactable = true;
        }
        ShowBookPage(bookPageIndex);


        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        bookSection.SetActive(true);
    }

    public void CloseBook()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        bookSection.SetActive(false);
        playerController.UnlockPlayer();
    }

    private void ShowBookPage(int bookPageIndex)
    {
        bookPageImage.sprite = currentPagesList[bookPageIndex].bookIcon;
        bookPageText.text = currentPagesList[bookPageIndex].bookText;
    }

    public void OnClickNextPage()
    {
        // Vérifie si l'index est valide et qu'il reste des pages
        if (bookPageIndex < currentPagesList.Count - 1)
        {
            bookPageIndex += 1; // Incrémente l'index pour la page suivante
            ShowBookPage(bookPageIndex);
            // Moving forward always leaves a page behind. With 3 pages, going from 0 to 1 enables
            // Previous, and going from 1 to 2 also disables Next.
            previousPageButton.interactable = true;

            // Vérifie si l'index est maintenant à la dernière page
            if (bookPageIndex == (currentPagesList.Count - 1))
            {
                nextPageButton.interactable = false;
            }
        }
    }

    public void OnClickPreviousPage()
    {
        // Vérifie si l'index est valide et qu'il reste des pages
        if (bookPageIndex > 0)
        {
            bookPageIndex -= 1; // Décrémente l'index pour la page précédente
            ShowBookPage(bookPageIndex);
            // Moving back always leaves a page ahead, so Next is re-enabled.
            nextPageButton.interactable = true;

            // Vérifie si l'index est maintenant à la première page
            if (bookPageIndex == 0)
            {
                previousPageButton.interactable = false;
            }
        }
    }

    public void UpdateBookPage(TechProp techProp, int replacementIdx)
    {
        // The prop's position in techsToReplace selects the page, so that list must be in the same
        // order as bookPages. A prop not in it gives -1 and changes nothing. replacementIdx picks
        // from that page's consequences; for example, 3 restores what Start set.
        int idx = techsToReplace.IndexOf(techProp);
        if (idx >= 0 && idx < currentPagesList.Count)
        {
            currentPagesList[idx].bookIcon = bookPages[idx].consequencesImages[replacementIdx];
            currentPagesList[idx].bookText = bookPages[idx].consequencesTexts[replacementIdx];
        }

    }

}
