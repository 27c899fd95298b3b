/*
 * Runs one text sequence at a time on a single UI channel. Play stores the sequence in
 * discussionRuntime and shows its first line. Update then reveals characters over unscaled time,
 * advances lines by delay or input action, and ends the sequence when the lines run out. Player
 * presses are queued: the prompt icon first shows as pressed, and the matching action runs
 * pressedPromptDuration seconds later. Ending clears the runtime and UI, notifies the launcher,
 * and returns the source avatar to its pre-discussion state. A single static instance persists
 * across scene loads.
 */
using RichTextSubstringHelper;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TORLERIA
{
    /// <summary>
    /// Any reference left null is skipped by the setters, so partial layouts work.
    /// </summary>
    [System.Serializable]
    public class TORLERIA_TextSequenceUIBindings
    {
        public TMP_Text speakerNameText;
        public TMP_Text bodyText;
        public Image portraitImage;
        public Image primaryPromptImage;
        public TMP_Text primaryPromptText;
        public Image skipPromptImage;
        public TMP_Text skipPromptText;
    }

    public class TORLERIA_TextSequenceManager : MonoBehaviour
    {
        /// <summary>
        /// Playback state for the one channel; a null sequence means nothing is playing, and
        /// EndSequence resets every field.
        /// </summary>
        private class ChannelRuntime
        {
            public TORLERIA_TextSequence sequence;
            public TORLERIA_TextSequenceLauncher launcher;
            public TORLERIA_AvatarManager avatarManager;
            public TORLERIA_CharacterDefinition currentCharacter;
            public int lineIndex;
            /// <summary>
            /// Kept as a float so fractional per-frame progress accumulates; it is floored when
            /// applied to the text component.
            /// </summary>
            public float visibleCharacters;
            public bool isTyping;
            /// <summary>
            /// Unscaled time at which the line became fully visible; Delayed advance counts from
            /// here.
            /// </summary>
            public float completedLineTime;
            public string fullText = string.Empty;
        }

        /// <summary>
        /// Action that waits until the pressed-icon delay has passed before running.
        /// </summary>
        private enum PendingPromptAction
        {
            None = 0,
            DisplayFullLine = 1,
            NextLine = 2,
            SkipSequence = 3
        }

        /// <summary>
        /// Which input a prompt currently shows, and until what unscaled time its pressed icon is
        /// used.
        /// </summary>
        private class PromptRuntime
        {
            public TORLERIA_InteractionInput currentInput;
            public float pressedUntil;
        }

        [Header("Databases")]
        [SerializeField] private TORLERIA_CharacterDatabase characterDatabase;

        [Header("Interaction Inputs")]
        [SerializeField] private TORLERIA_InteractionInput displayFullLineInput;
        [SerializeField] private TORLERIA_InteractionInput nextLineInput;
        [SerializeField] private TORLERIA_InteractionInput skipSequenceInput;
        /// <summary>
        /// Both the time the pressed icon stays visible and the delay before a queued action runs.
        /// At 0, the action runs on the next Update.
        /// </summary>
        [SerializeField, Min(0f)] private float pressedPromptDuration = 0.12f;

        /// <summary>
        /// FormerlySerializedAs keeps values that were saved under the older field names.
        /// </summary>
        [Header("UI")]
        [FormerlySerializedAs("dialogueChannel")]
        [FormerlySerializedAs("discussionChannel")]
        [SerializeField] private TORLERIA_TextSequenceUIBindings discussionUI = new TORLERIA_TextSequenceUIBindings();

        public static TORLERIA_TextSequenceManager instance;

        private readonly ChannelRuntime discussionRuntime = new ChannelRuntime();
        private readonly PromptRuntime primaryPromptRuntime = new PromptRuntime();
        private readonly PromptRuntime skipPromptRuntime = new PromptRuntime();
        private PendingPromptAction pendingPromptAction;
        private float pendingPromptActionTime;

        private void Awake()
        {
            // A later manager destroys its own GameObject, so the first instance keeps running and
            // keeps its state.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            ClearUI(discussionUI);
        }

        private void Update()
        {
            // The queued action runs first. Once it clears the flag, the same frame goes on to
            // update and read input. While an action is waiting, typing, delayed advance and new
            // presses are frozen, so a second press cannot replace it.
            ExecutePendingPromptActionIfReady();
            if (pendingPromptAction == PendingPromptAction.None)
            {
                UpdateSequence(discussionRuntime, discussionUI);
                HandleInputs();
            }

            // Prompts refresh every frame, so the pressed icon reverts once pressedUntil passes,
            // and a change of input device shows up.
            RefreshPrompts();
        }

        public void PlayDialogue(TORLERIA_TextSequence sequence)
        {
            PlayDiscussion(sequence);
        }

        public void PlayDiscussion(TORLERIA_TextSequence sequence)
        {
            Play(sequence, null);
        }

        public void Play(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLauncher launcher)
        {
            // Uses the registry's primary local avatar as the one to restore when the sequence
            // ends.
            Play(sequence, launcher, TORLERIA_AvatarRegistry.PrimaryLocalAvatar);
        }

        public void Play(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLauncher launcher, TORLERIA_AvatarManager sourceAvatar)
        {
            if (sequence == null)
            {
                Debug.LogError("TORLERIA_TextSequenceManager : aucune séquence de discussion n'a été assignée.", this);
                return;
            }

            // A sequence already playing is overwritten directly; its launcher receives no ended
            // or skipped callback.
            discussionRuntime.sequence = sequence;
            discussionRuntime.launcher = launcher;
            discussionRuntime.avatarManager = sourceAvatar;
            // Cleared because lines whose character mode is neither handled case keep the previous
            // speaker, and that must not leak in from an earlier sequence.
            discussionRuntime.currentCharacter = null;
            discussionRuntime.lineIndex = 0;
            launcher?.NotifyStarted();

            ShowCurrentLine(discussionRuntime, discussionUI);
        }

        public void DisplayFullDialogueLine()
        {
            DisplayFullDiscussionLine();
        }

        public void DisplayFullDiscussionLine()
        {
            CompleteTyping(discussionRuntime, discussionUI);
        }

        public void NextDialogueLine()
        {
            NextDiscussionLine();
        }

        public void NextDiscussionLine()
        {
            // While typing, the first call only completes the line; the next call advances.
            if (discussionRuntime.isTyping)
            {
                CompleteTyping(discussionRuntime, discussionUI);
                return;
            }

            AdvanceSequence(discussionRuntime, discussionUI, false);
        }

        public void SkipDialogue()
        {
            SkipDiscussion();
        }

        public void SkipDiscussion()
        {
            // Ends at once, whatever line is showing, and reports skipped to the launcher.
            EndSequence(discussionRuntime, discussionUI, true);
        }

        private void HandleInputs()
        {
            // Priority is skip, then full line while typing, then next line once typed, so at most
            // one action is queued per frame.
            if (WasPerformed(skipSequenceInput))
            {
                QueuePromptAction(PendingPromptAction.SkipSequence, skipPromptRuntime);
                return;
            }

            // GetDisplayFullLineInput falls back to nextLineInput, so a single binding can serve
            // both steps.
            if (discussionRuntime.isTyping && WasPerformed(GetDisplayFullLineInput()))
            {
                QueuePromptAction(PendingPromptAction.DisplayFullLine, primaryPromptRuntime);
                return;
            }

            if (!discussionRuntime.isTyping && WasPerformed(GetNextLineInput()))
            {
                QueuePromptAction(PendingPromptAction.NextLine, primaryPromptRuntime);
            }
        }

        private void UpdateSequence(ChannelRuntime runtime, TORLERIA_TextSequenceUIBindings ui)
        {
            if (runtime.sequence == null) return;

            TORLERIA_TextSequenceLine line = GetCurrentLine(runtime);
            // An index past the end, for example in an empty sequence, ends it as finished rather
            // than skipped.
            if (line == null)
            {
                EndSequence(runtime, ui, false);
                return;
            }

            if (runtime.isTyping)
            {
                float speed = GetTextSpeed(runtime.sequence, line);
                // A speed of 0 or less shows the whole line at once instead of never advancing.
                if (speed <= 0f)
                {
                    CompleteTyping(runtime, ui);
                    return;
                }

                // Unscaled time keeps typing going when timeScale is 0. At 40 characters per
                // second and a 0.016 s frame, this adds 0.64, so a new character appears about
                // every 1.6 frames.
                runtime.visibleCharacters += speed * Time.unscaledDeltaTime;
                ApplyVisibleCharacters(ui, runtime);

                if (runtime.visibleCharacters >= runtime.fullText.RichTextLength())
                {
                    CompleteTyping(runtime, ui);
                }

                return;
            }

            // Once the line is fully shown, it advances by its delay or by its own input action.
            // The manager's prompt inputs can also advance it through HandleInputs.
            TORLERIA_TextAdvanceMode advanceMode = GetAdvanceMode(runtime.sequence, line);
            if (advanceMode == TORLERIA_TextAdvanceMode.Delayed)
            {
                // Example: with a delay of 1 and a line completed at t = 10, the line advances on
                // the first frame at or after t = 11.
                if (Time.unscaledTime - runtime.completedLineTime >= GetDelay(runtime.sequence, line))
                {
                    AdvanceSequence(runtime, ui, false);
                }
            }
            else if (advanceMode == TORLERIA_TextAdvanceMode.InputAction && WasPerformed(GetInputAction(runtime.sequence, line)))
            {
                AdvanceSequence(runtime, ui, false);
            }
        }

        private void ShowCurrentLine(ChannelRuntime runtime, TORLERIA_TextSequenceUIBindings ui)
        {
            TORLERIA_TextSequenceLine line = GetCurrentLine(runtime);
            if (line == null)
            {
                EndSequence(runtime, ui, false);
                return;
            }

            ApplyCharacter(runtime, line, ui);

            runtime.fullText = line.text ?? string.Empty;
            // Instant mode starts at full length, so isTyping is false and the delay timer starts
            // now. Progressive starts at 0. Empty text is complete at once, because 0 < 0 is
            // false.
            runtime.visibleCharacters = GetDisplayMode(runtime.sequence, line) == TORLERIA_TextDisplayMode.Instant ? runtime.fullText.Length : 0f;
            runtime.isTyping = runtime.visibleCharacters < runtime.fullText.Length;
            runtime.completedLineTime = runtime.isTyping ? 0f : Time.unscaledTime;

            if (ui.bodyText != null)
            {
                ui.bodyText.gameObject.SetActive(true);
                // The full string is assigned once; maxVisibleCharacters then hides everything
                // past the revealed count.
                ui.bodyText.text = runtime.fullText;
                ApplyVisibleCharacters(ui, runtime);
            }

            RefreshPrompts();
        }

        private void ApplyCharacter(ChannelRuntime runtime, TORLERIA_TextSequenceLine line, TORLERIA_TextSequenceUIBindings ui)
        {
            // AucunPersonnage clears the speaker and Personnage sets the line's own character. Any
            // other mode leaves the previous line's speaker in place.
            if (line.characterMode == TORLERIA_TextCharacterMode.AucunPersonnage)
            {
                runtime.currentCharacter = null;
            }
            else if (line.characterMode == TORLERIA_TextCharacterMode.Personnage)
            {
                runtime.currentCharacter = line.character;
            }

            TORLERIA_CharacterDefinition character = runtime.currentCharacter;
            // The name shows only when it is non-blank; the portrait shows whenever the character
            // has a sprite, independently of the name.
            SetTextVisibility(ui.speakerNameText, character != null && !string.IsNullOrWhiteSpace(character.DisplayName), character != null ? character.DisplayName : string.Empty);
            SetImageVisibility(ui.portraitImage, character != null ? character.Portrait : null);
        }

        private static void SetTextVisibility(TMP_Text text, bool visible, string value)
        {
            if (text == null) return;

            text.text = visible ? value : string.Empty;
            text.gameObject.SetActive(visible);
        }

        private static void SetImageVisibility(Image image, Sprite sprite)
        {
            if (image == null) return;

            image.sprite = sprite;
            image.gameObject.SetActive(sprite != null);
        }

        private static void ApplyVisibleCharacters(TORLERIA_TextSequenceUIBindings ui, ChannelRuntime runtime)
        {
            if (ui.bodyText == null) return;
            // Flooring hides a partly revealed character. The clamp keeps the value within 0 and
            // the text length.
            ui.bodyText.maxVisibleCharacters = Mathf.Clamp(Mathf.FloorToInt(runtime.visibleCharacters), 0, runtime.fullText.Length);
        }

        private void CompleteTyping(ChannelRuntime runtime, TORLERIA_TextSequenceUIBindings ui)
        {
            // Does nothing when no sequence is playing, so the public entry points can be called
            // at any time.
            if (runtime.sequence == null) return;

            runtime.visibleCharacters = runtime.fullText.Length;
            runtime.isTyping = false;
            // Starts the Delayed-mode timer from the moment the line finishes.
            runtime.completedLineTime = Time.unscaledTime;
            ApplyVisibleCharacters(ui, runtime);
            RefreshPrompts();
        }

        private void AdvanceSequence(ChannelRuntime runtime, TORLERIA_TextSequenceUIBindings ui, bool skipped)
        {
            if (runtime.sequence == null) return;

            // The skipped flag matters only when this step runs past the last line and ends the
            // sequence.
            runtime.lineIndex++;
            if (runtime.lineIndex >= runtime.sequence.Lines.Count)
            {
                EndSequence(runtime, ui, skipped);
                return;
            }

            ShowCurrentLine(runtime, ui);
        }

        private void EndSequence(ChannelRuntime runtime, TORLERIA_TextSequenceUIBindings ui, bool skipped)
        {
            if (runtime.sequence == null) return;

            // Launcher and avatar are copied before the reset because the callbacks run after the
            // state is cleared. A callback that starts a new sequence therefore is not wiped by
            // this reset.
            TORLERIA_TextSequenceLauncher launcher = runtime.launcher;
            TORLERIA_AvatarManager sourceAvatar = runtime.avatarManager;
            runtime.sequence = null;
            runtime.launcher = null;
            runtime.avatarManager = null;
            runtime.currentCharacter = null;
            runtime.lineIndex = 0;
            runtime.fullText = string.Empty;
            runtime.visibleCharacters = 0f;
            runtime.isTyping = false;
            ClearUI(ui);

            if (skipped)
            {
                launcher?.NotifySkipped();
            }
            else
            {
                launcher?.NotifyEnded();
            }

            if (sourceAvatar != null)
            {
                // The avatar is restored after the launcher callbacks have run.
                sourceAvatar.ReturnToStateBeforeDiscussion();
            }

            RefreshPrompts();
        }

        private static void ClearUI(TORLERIA_TextSequenceUIBindings ui)
        {
            SetTextVisibility(ui.speakerNameText, false, string.Empty);
            SetTextVisibility(ui.bodyText, false, string.Empty);
            SetImageVisibility(ui.portraitImage, null);
            SetPrompt(ui.primaryPromptImage, ui.primaryPromptText, null, string.Empty, false);
            SetPrompt(ui.skipPromptImage, ui.skipPromptText, null, string.Empty, false);
        }

        private TORLERIA_TextSequenceLine GetCurrentLine(ChannelRuntime runtime)
        {
            // A negative or past-the-end index yields null, which callers treat as the end of the
            // sequence.
            return runtime.sequence == null || runtime.lineIndex < 0 || runtime.lineIndex >= runtime.sequence.Lines.Count
                ? null
                : runtime.sequence.Lines[runtime.lineIndex];
        }

        private void RefreshPrompts()
        {
            if (discussionRuntime.sequence == null)
            {
                SetPrompt(discussionUI.primaryPromptImage, discussionUI.primaryPromptText, null, string.Empty, false);
                SetPrompt(discussionUI.skipPromptImage, discussionUI.skipPromptText, null, string.Empty, false);
                return;
            }

            // The primary prompt shows the full-line input while typing and the next-line input
            // afterwards.
            TORLERIA_InteractionInput primaryInput = discussionRuntime.isTyping ? GetDisplayFullLineInput() : GetNextLineInput();
            ApplyPrompt(primaryInput, discussionUI.primaryPromptImage, discussionUI.primaryPromptText, true, primaryPromptRuntime);
            ApplyPrompt(skipSequenceInput, discussionUI.skipPromptImage, discussionUI.skipPromptText, true, skipPromptRuntime);
        }

        private TORLERIA_InteractionInput GetDisplayFullLineInput()
        {
            return displayFullLineInput != null ? displayFullLineInput : nextLineInput;
        }

        private TORLERIA_InteractionInput GetNextLineInput()
        {
            return nextLineInput != null ? nextLineInput : displayFullLineInput;
        }

        private void ApplyPrompt(TORLERIA_InteractionInput input, Image image, TMP_Text text, bool visible, PromptRuntime runtime)
        {
            Sprite icon = null;
            string label = string.Empty;
            // Keyboard and mouse icons are used when no device manager exists.
            TORLERIA_InputDevice device = TORLERIA_InputDevice.KeyboardMouse;

            if (TORLERIA_DeviceManager.instance != null)
            {
                device = TORLERIA_DeviceManager.instance.CurrentInputDevice;
            }

            // Switching to another input clears the pressed state, so a press is not shown on a
            // different prompt.
            if (runtime != null && runtime.currentInput != input)
            {
                runtime.currentInput = input;
                runtime.pressedUntil = 0f;
            }

            if (visible && input != null)
            {
                // The pressed icon variant is used until pressedUntil passes.
                icon = input.GetIcon(device, runtime != null && Time.unscaledTime < runtime.pressedUntil);

                if (!string.IsNullOrWhiteSpace(input.DisplayText))
                {
                    label = input.DisplayText;
                }
            }

            SetPrompt(image, text, icon, label, visible);
        }

        private void MarkPromptPressed(PromptRuntime runtime)
        {
            if (runtime != null)
            {
                // Example: with 0.12 at t = 5, the icon shows as pressed until t = 5.12.
                runtime.pressedUntil = Time.unscaledTime + pressedPromptDuration;
            }
        }

        private void QueuePromptAction(PendingPromptAction action, PromptRuntime runtime)
        {
            MarkPromptPressed(runtime);
            pendingPromptAction = action;
            // The action fires at the moment the pressed icon expires, so the feedback is seen
            // before the line changes.
            pendingPromptActionTime = Time.unscaledTime + pressedPromptDuration;
        }

        private void ExecutePendingPromptActionIfReady()
        {
            if (pendingPromptAction == PendingPromptAction.None || Time.unscaledTime < pendingPromptActionTime)
            {
                return;
            }

            PendingPromptAction action = pendingPromptAction;
            // Cleared before dispatch, so the manager is back in its normal state when the action
            // runs.
            pendingPromptAction = PendingPromptAction.None;
            pendingPromptActionTime = 0f;

            switch (action)
            {
                case PendingPromptAction.DisplayFullLine:
                    DisplayFullDiscussionLine();
                    break;

                case PendingPromptAction.NextLine:
                    NextDiscussionLine();
                    break;

                case PendingPromptAction.SkipSequence:
                    SkipDiscussion();
                    break;
            }
        }

        private static void SetPrompt(Image image, TMP_Text text, Sprite icon, string label, bool visible)
        {
            if (image != null)
            {
                image.sprite = icon;
                // The image shows only when the prompt is visible and an icon exists; the label
                // shows only when the prompt is visible and the text is non-blank.
                image.gameObject.SetActive(visible && icon != null);
            }

            if (text != null)
            {
                text.text = visible ? label : string.Empty;
                text.gameObject.SetActive(visible && !string.IsNullOrWhiteSpace(label));
            }
        }

        private static bool WasPerformed(TORLERIA_InteractionInput input)
        {
            return input != null && WasPerformed(input.Action);
        }

        private static bool WasPerformed(InputActionReference actionReference)
        {
            // Disabled actions never count as performed, so the actions must be enabled elsewhere
            // for presses to register.
            return actionReference != null && actionReference.action != null && actionReference.action.enabled && actionReference.action.WasPerformedThisFrame();
        }

        private static TORLERIA_TextDisplayMode GetDisplayMode(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLine line)
        {
            return line.overrideDisplayMode ? line.displayMode : sequence.DefaultDisplayMode;
        }

        private static float GetTextSpeed(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLine line)
        {
            // A line's own speed is used only when its override is on and its effective display
            // mode is Progressive.
            return line.overrideTextSpeed && GetDisplayMode(sequence, line) == TORLERIA_TextDisplayMode.Progressive
                ? line.textSpeed
                : sequence.DefaultTextSpeed;
        }

        private static TORLERIA_TextAdvanceMode GetAdvanceMode(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLine line)
        {
            return line.overrideAdvanceMode ? line.advanceMode : sequence.DefaultAdvanceMode;
        }

        private static float GetDelay(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLine line)
        {
            // A line's own delay is used only when its override is on and its effective advance
            // mode is Delayed.
            return line.overrideDelay && GetAdvanceMode(sequence, line) == TORLERIA_TextAdvanceMode.Delayed
                ? line.delay
                : sequence.DefaultDelay;
        }

        private static InputActionReference GetInputAction(TORLERIA_TextSequence sequence, TORLERIA_TextSequenceLine line)
        {
            // A line's own action is used only when its override is on and its effective advance
            // mode is InputAction.
            return line.overrideInputAction && GetAdvanceMode(sequence, line) == TORLERIA_TextAdvanceMode.InputAction
                ? line.inputAction
                : sequence.DefaultInputAction;
        }
    }
}
