/*
 * Holds the single game state for the session and applies its engine-wide side effects: pausing
 * freezes Time.timeScale and frees the cursor, leaving pause restores what was saved, and Loading
 * or GameOver force normal time. Every change goes through SwitchGameState, which sets the field,
 * applies side effects, then raises GameStateChanged, so listeners already see the new time scale
 * and cursor. The first instance becomes the static instance in Awake and may persist across
 * scenes. A finished scene load in Loading moves the game to Gameplay unless a save load is
 * running.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace TORLERIA
{
    /// <summary>
    /// Applique l'etat courant du jeu a la scene active.
    /// </summary>
    public class TORLERIA_GameManager : MonoBehaviour
    {
        [SerializeField] private bool persistAcrossScenes = true;

        [FormerlySerializedAs("settings")]
        [SerializeField] private TORLERIA_GameConfiguration configuration;

        [SerializeField] private TORLERIA_GameState initialGameState;
        [SerializeField] private TORLERIA_GameState currentGameState;

        /// <summary>
        /// Pause snapshot, filled when entering Pause from another state and read back when leaving
        /// it; the flag marks whether the cursor part is valid.
        /// </summary>
        private float timeScaleBeforePause = 1f;
        private bool cursorVisibleBeforePause;
        private CursorLockMode cursorLockStateBeforePause;
        private bool hasStoredCursorStateForPause;

        public static TORLERIA_GameManager instance;

        public TORLERIA_GameConfiguration Configuration => configuration;
        /// <summary>
        /// Without a configuration the dimension defaults to TroisD.
        /// </summary>
        public TORLERIA_GameDimension CurrentGameDimension => configuration != null ? configuration.GameDimension : TORLERIA_GameDimension.TroisD;
        public TORLERIA_GameState InitialGameState => initialGameState;
        public TORLERIA_GameState CurrentGameState => currentGameState;
        public bool PersistAcrossScenes => persistAcrossScenes;

        public event Action<TORLERIA_GameState, TORLERIA_GameState> GameStateChanged;

        public void AssignConfiguration(TORLERIA_GameConfiguration newConfiguration)
        {
            configuration = newConfiguration;
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

        public void SwitchGameState(TORLERIA_GameState nextState)
        {
            // Re-entering the current state does nothing: no side effects and no event.
            if (currentGameState == nextState)
            {
                return;
            }

            TORLERIA_GameState previousState = currentGameState;
            currentGameState = nextState;
            ApplyGameStateSideEffects(previousState, currentGameState);
            GameStateChanged?.Invoke(previousState, currentGameState);
        }

        /// <summary>
        /// Indique si le jeu est dans un etat specifique.
        /// </summary>
        public bool IsInGameState(TORLERIA_GameState gameState)
        {
            return currentGameState == gameState;
        }

        /// <summary>
        /// Indique si le gameplay est actif.
        /// </summary>
        public bool IsGameplayActive()
        {
            return currentGameState == TORLERIA_GameState.Gameplay;
        }

        /// <summary>
        /// Statut partage par les objets de scene. Sans manager, il reste actif par defaut.
        /// </summary>
        public static bool IsGameplayActiveInScene()
        {
            // With no manager present this reports true, so scene objects keep working on their
            // own.
            return instance == null || instance.IsGameplayActive();
        }

        /// <summary>
        /// Les avatars locaux ignorent leurs actions hors gameplay sans perdre l'etat courant.
        /// </summary>
        public bool CanAvatarExecuteActions()
        {
            return currentGameState == TORLERIA_GameState.Gameplay;
        }

        public static bool CanAvatarExecuteActionsInScene()
        {
            return instance == null || instance.CanAvatarExecuteActions();
        }

        public void ResetToInitialGameState()
        {
            SwitchGameState(initialGameState);
        }

        public void PauseGame()
        {
            // Pausing is only allowed from Gameplay; from Loading or GameOver the call is ignored.
            if (currentGameState != TORLERIA_GameState.Gameplay)
            {
                return;
            }

            EnterPause();
        }

        public void UnpauseGame()
        {
            if (currentGameState != TORLERIA_GameState.Pause)
            {
                return;
            }

            ExitPause();
        }

        public void TogglePause()
        {
            // Any state other than Gameplay or Pause leaves the toggle without effect.
            if (currentGameState == TORLERIA_GameState.Gameplay)
            {
                EnterPause();
                return;
            }

            if (currentGameState == TORLERIA_GameState.Pause)
            {
                ExitPause();
            }
        }

        private void Awake()
        {
            // A duplicate removes only this component when a TORLERIA_SaveManager shares its
            // GameObject, so that component survives; otherwise the whole object goes.
            if (instance != null && instance != this)
            {
                if (GetComponent<TORLERIA_SaveManager>() != null)
                {
                    Destroy(this);
                }
                else
                {
                    Destroy(gameObject);
                }
                return;
            }

            instance = this;
            currentGameState = initialGameState;
            // Passing the same state as previous and next applies the initial state's entry
            // effects once, without the leave-pause restore.
            ApplyGameStateSideEffects(currentGameState, currentGameState);

            if (persistAcrossScenes)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        private void OnValidate()
        {
            // In edit mode the current state mirrors the initial one, so the inspector shows what
            // Awake will start with.
            if (!Application.isPlaying)
            {
                currentGameState = initialGameState;
            }
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a load that ended in Loading advances to Gameplay; while TORLERIA_SaveManager
            // reports a load in progress, the state stays Loading.
            if (currentGameState == TORLERIA_GameState.Loading && !TORLERIA_SaveManager.IsLoadInProgress)
            {
                SwitchGameState(TORLERIA_GameState.Gameplay);
            }
        }

        private void EnterPause()
        {
            SwitchGameState(TORLERIA_GameState.Pause);
        }

        /// <summary>
        /// Retourne explicitement au gameplay.
        /// </summary>
        private void ExitPause()
        {
            SwitchGameState(TORLERIA_GameState.Gameplay);
        }

        private void ApplyGameStateSideEffects(TORLERIA_GameState previousState, TORLERIA_GameState nextState)
        {
            // The restore runs before the new state's effects, so a move from Pause to Loading
            // first restores the saved time scale, then forces it to 1.
            if (previousState == TORLERIA_GameState.Pause && nextState != TORLERIA_GameState.Pause)
            {
                RestoreTimeScaleAndCursorAfterPause();
            }

            if (nextState == TORLERIA_GameState.Pause)
            {
                ApplyPauseSideEffects(previousState);
                return;
            }

            if (nextState == TORLERIA_GameState.Loading || nextState == TORLERIA_GameState.GameOver)
            {
                Time.timeScale = 1f;
            }
        }

        /// <summary>
        /// L'etat de pause met l'echelle de temps a zero, affiche et libere le curseur.
        /// </summary>
        private void ApplyPauseSideEffects(TORLERIA_GameState previousState)
        {
            // The snapshot is skipped when previous is already Pause, as when Awake starts in
            // Pause; leaving that pause later restores time scale 1 and keeps the cursor as it is.
            if (previousState != TORLERIA_GameState.Pause)
            {
                timeScaleBeforePause = Time.timeScale;
                cursorVisibleBeforePause = Cursor.visible;
                cursorLockStateBeforePause = Cursor.lockState;
                hasStoredCursorStateForPause = true;
            }

            Time.timeScale = 0f;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private void RestoreTimeScaleAndCursorAfterPause()
        {
            // A saved scale of 0 or less would leave the game frozen, so it is replaced by 1; e.g.
            // 0.5 saved on pause comes back as 0.5, while 0 comes back as 1.
            Time.timeScale = timeScaleBeforePause <= 0f ? 1f : timeScaleBeforePause;
            if (!hasStoredCursorStateForPause)
            {
                return;
            }

            Cursor.visible = cursorVisibleBeforePause;
            Cursor.lockState = cursorLockStateBeforePause;
            hasStoredCursorStateForPause = false;
        }
    }
}
