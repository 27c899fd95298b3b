/*
 * Shows resource values and timers on UI widgets. TORLERIA_ResourcesDisplayManager ties each binding
 * to one resource of an TORLERIA_ObjectResources component. It redraws that binding only when the
 * resource changes, and it hears changes through both the resource's own onResourceChanged event
 * and the static AnyResourceChanged event. TORLERIA_TimersDisplayManager redraws every timer binding
 * each frame instead. For each timer it also stores where the timer sits under its
 * TORLERIA_SaveableObject (persistent id, child index path and component index), so that after a
 * scene load it can find the matching timer in the new scene and bind to it again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TORLERIA
{
    [RequireComponent(typeof(TORLERIA_UIManager))]
    public class TORLERIA_ResourcesDisplayManager : MonoBehaviour
    {
        /// <summary>
        /// Each binding points at one TORLERIA_ObjectResources component and a resourceId. Its
        /// slider, fill image and text are each optional, and any of them left empty is skipped
        /// when drawing.
        /// </summary>
        [SerializeField] private List<TORLERIA_ResourceDisplayBinding> bindings = new List<TORLERIA_ResourceDisplayBinding>();

        /// <summary>
        /// Remembers which resource each binding's listener was added to, so UnsubscribeAll removes
        /// the listener from that same resource even if the binding's target was changed
        /// afterwards.
        /// </summary>
        private readonly Dictionary<TORLERIA_ResourceDisplayBinding, TORLERIA_ObjectResource> subscribedResources = new Dictionary<TORLERIA_ResourceDisplayBinding, TORLERIA_ObjectResource>();

        private void OnEnable()
        {
            // The order matters: hook the static event, add the per-resource listeners, then draw
            // once. No event fires for values that are already set when the component turns on, so
            // without RefreshAll the widgets would show stale values until the first change.
            TORLERIA_ObjectResources.AnyResourceChanged += HandleAnyResourceChanged;
            SubscribeAll();
            RefreshAll();
        }

        private void OnDisable()
        {
            // The static event keeps a reference to this handler beyond the component's life, so
            // it must be removed here or a disabled manager would keep redrawing.
            TORLERIA_ObjectResources.AnyResourceChanged -= HandleAnyResourceChanged;
            UnsubscribeAll();
        }

        private void OnValidate()
        {
            // Unlike the timer manager, null entries are kept here. Only the names of existing
            // bindings are normalized: a blank name becomes the default label and other names are
            // trimmed, for example "  Health " becomes "Health".
            if (bindings == null)
                bindings = new List<TORLERIA_ResourceDisplayBinding>();

            for (int i = 0; i < bindings.Count; i++)
            {
                TORLERIA_ResourceDisplayBinding binding = bindings[i];
                if (binding != null)
                    binding.bindingName = string.IsNullOrWhiteSpace(binding.bindingName) ? "Nouvel affichage" : binding.bindingName.Trim();
            }
        }

        public void RefreshAll()
        {
            for (int i = 0; i < bindings.Count; i++)
                RefreshBinding(bindings[i]);
        }

        /// <summary>
        /// Raised for every change on every TORLERIA_ObjectResources. Only bindings that point at
        /// that exact component instance and use the same resourceId are redrawn. This also covers
        /// a binding whose resource could not be found at subscribe time but exists now.
        /// </summary>
        private void HandleAnyResourceChanged(TORLERIA_ObjectResources source, TORLERIA_ObjectResource resource)
        {
            if (source == null || resource == null)
                return;

            for (int i = 0; i < bindings.Count; i++)
            {
                TORLERIA_ResourceDisplayBinding binding = bindings[i];
                if (binding == null || binding.targetResources != source || binding.resourceId != resource.resourceId)
                    continue;

                RefreshBinding(binding);
            }
        }

        private void SubscribeAll()
        {
            // Removes the old listeners first, so enabling the component again never adds a second
            // listener to the same resource.
            UnsubscribeAll();

            for (int i = 0; i < bindings.Count; i++)
            {
                TORLERIA_ResourceDisplayBinding binding = bindings[i];
                TORLERIA_ObjectResource resource = ResolveResource(binding);
                // A binding whose resource cannot be found gets no listener and no dictionary
                // entry; it can still be redrawn through AnyResourceChanged.
                if (binding == null || resource == null)
                    continue;

                // The binding variable is declared inside the loop, so each lambda captures its
                // own binding. The delegate is stored on the binding because RemoveListener needs
                // the same instance that was added. The event's old and new values are ignored,
                // and RefreshBinding reads the values fresh.
                binding.runtimeListener = (_, __) => RefreshBinding(binding);
                resource.onResourceChanged.AddListener(binding.runtimeListener);
                subscribedResources[binding] = resource;
            }
        }

        private void UnsubscribeAll()
        {
            foreach (KeyValuePair<TORLERIA_ResourceDisplayBinding, TORLERIA_ObjectResource> pair in subscribedResources)
            {
                if (pair.Key != null && pair.Value != null && pair.Key.runtimeListener != null)
                    pair.Value.onResourceChanged.RemoveListener(pair.Key.runtimeListener);

                // The stored delegate is cleared even when the resource is gone, so a later
                // SubscribeAll always starts from an empty listener.
                if (pair.Key != null)
                    pair.Key.runtimeListener = null;
            }

            subscribedResources.Clear();
        }

        private void RefreshBinding(TORLERIA_ResourceDisplayBinding binding)
        {
            TORLERIA_ObjectResource resource = ResolveResource(binding);
            if (binding == null || resource == null)
                return;

            // Gives the fraction of the range that is filled. For example, min 0, max 200 and
            // current 50 give 0.25. When min equals max the range is empty, so 0 is used instead.
            float normalized = Mathf.Approximately(resource.max, resource.min)
                ? 0f
                : Mathf.InverseLerp(resource.min, resource.max, resource.current);

            if (binding.slider != null)
            {
                // The slider takes the resource's raw range and value, while the fill image below
                // takes the 0 to 1 fraction.
                binding.slider.minValue = resource.min;
                binding.slider.maxValue = resource.max;
                binding.slider.value = resource.current;
            }

            if (binding.fillImage != null)
                binding.fillImage.fillAmount = normalized;

            if (binding.text != null)
                binding.text.text = FormatText(resource, normalized, binding.textFormat);
        }

        private static TORLERIA_ObjectResource ResolveResource(TORLERIA_ResourceDisplayBinding binding)
        {
            if (binding == null || binding.targetResources == null)
                return null;

            // Returns null when the id is unknown, and RefreshBinding then leaves the widgets as
            // they are.
            return binding.targetResources.FindResource(binding.resourceId);
        }

        private static string FormatText(TORLERIA_ObjectResource resource, float normalized, TORLERIA_ResourceTextFormat format)
        {
            // Percent rounds the fraction, so 0.256 shows as "26%". Any format other than Current
            // or Percent shows current and max, for example "50 / 200".
            switch (format)
            {
                case TORLERIA_ResourceTextFormat.Current:
                    return FormatNumber(resource.current);
                case TORLERIA_ResourceTextFormat.Percent:
                    return Mathf.RoundToInt(normalized * 100f) + "%";
                default:
                    return FormatNumber(resource.current) + " / " + FormatNumber(resource.max);
            }
        }

        private static string FormatNumber(float value)
        {
            // Whole values print without decimals, so 50 becomes "50". Other values keep at most
            // two decimals, so 0.333 becomes "0.33" and 2.5 becomes "2.5". The decimal separator
            // follows the current culture.
            return Mathf.Approximately(value, Mathf.Round(value))
                ? Mathf.RoundToInt(value).ToString()
                : value.ToString("0.##");
        }
    }

    [Serializable]
    public class TORLERIA_TimerDisplayBinding
    {
        public string bindingName = "Nouvel affichage";
        public TORLERIA_Timer timer;
        public TORLERIA_TimerTextFormat textFormat = TORLERIA_TimerTextFormat.MinutesSeconds;
        public TMP_Text text;
        public Slider slider;
        public Image fillImage;

        [SerializeField, HideInInspector] private string timerSaveableId;
        [SerializeField, HideInInspector] private string timerPath;
        /// <summary>
        /// Position among the TORLERIA_Timer components on the same GameObject, so a second timer on
        /// one object is told apart from the first.
        /// </summary>
        [SerializeField, HideInInspector] private int timerComponentIndex;

        internal string TimerSaveableId => timerSaveableId;
        internal string TimerPath => timerPath;
        internal int TimerComponentIndex => timerComponentIndex;

        internal void CacheTimerLocation(string saveableId, string path, int componentIndex)
        {
            timerSaveableId = saveableId;
            timerPath = path;
            timerComponentIndex = componentIndex;
        }
    }

    [RequireComponent(typeof(TORLERIA_UIManager))]
    public class TORLERIA_TimersDisplayManager : MonoBehaviour
    {
        [SerializeField] private List<TORLERIA_TimerDisplayBinding> bindings = new List<TORLERIA_TimerDisplayBinding>();

        private void OnEnable()
        {
            // Locations are cached on enable, before any sceneLoaded call, so a later load has
            // something to rebind from.
            CacheTimerLocations();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

        private void Update()
        {
            // Timers are not watched through events here, so every binding is redrawn every frame.
            RefreshAll();
        }

        private void OnValidate()
        {
            if (bindings == null)
                bindings = new List<TORLERIA_TimerDisplayBinding>();

            // Walks backwards so that RemoveAt does not shift the next entry past the loop. Unlike
            // the resource manager, null entries are deleted here. After the names are normalized,
            // the locations are cached again so that timers assigned in the inspector are stored
            // right away.
            for (int i = bindings.Count - 1; i >= 0; i--)
            {
                if (bindings[i] == null)
                {
                    bindings.RemoveAt(i);
                    continue;
                }

                bindings[i].bindingName = string.IsNullOrWhiteSpace(bindings[i].bindingName) ? "Nouvel affichage" : bindings[i].bindingName.Trim();
            }

            CacheTimerLocations();
        }

        public void RefreshAll()
        {
            for (int i = 0; i < bindings.Count; i++)
                RefreshBinding(bindings[i]);
        }

        private void HandleSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Rebinds before refreshing, so the widgets show the new scene's timers in the same
            // frame the scene loads.
            RebindTimers(scene);
            RefreshAll();
        }

        private void CacheTimerLocations()
        {
            if (bindings == null)
                return;

            for (int i = 0; i < bindings.Count; i++)
            {
                TORLERIA_TimerDisplayBinding binding = bindings[i];
                if (binding?.timer == null)
                    continue;

                // With includeInactive set to true, the lookup checks the timer's own object and
                // then its ancestors, inactive ones included. The nearest TORLERIA_SaveableObject
                // becomes the anchor. If there is no owner or it has no id, the previously cached
                // location is kept.
                TORLERIA_SaveableObject owner = binding.timer.GetComponentInParent<TORLERIA_SaveableObject>(true);
                if (owner == null || string.IsNullOrEmpty(owner.PersistentId))
                    continue;

                binding.CacheTimerLocation(owner.PersistentId, GetRelativePath(owner.transform, binding.timer.transform), GetTimerComponentIndex(binding.timer));
            }
        }

        private void RebindTimers(UnityEngine.SceneManagement.Scene scene)
        {
            // Collects saveables from every loaded scene, inactive ones included. The loop below
            // then keeps only those in the scene that was just loaded.
            TORLERIA_SaveableObject[] saveables = FindObjectsByType<TORLERIA_SaveableObject>(FindObjectsInactive.Include);
            for (int i = 0; i < bindings.Count; i++)
            {
                TORLERIA_TimerDisplayBinding binding = bindings[i];
                // Bindings that were never cached keep whatever timer they already reference.
                if (binding == null || string.IsNullOrEmpty(binding.TimerSaveableId))
                    continue;

                for (int s = 0; s < saveables.Length; s++)
                {
                    TORLERIA_SaveableObject saveable = saveables[s];
                    if (saveable.gameObject.scene != scene || saveable.PersistentId != binding.TimerSaveableId)
                        continue;

                    Transform timerTransform = ResolvePath(saveable.transform, binding.TimerPath);
                    // Only the first saveable with the cached id in this scene is tried. If the
                    // path does not resolve under it, the binding is left unchanged.
                    if (timerTransform == null)
                        break;

                    TORLERIA_Timer[] timers = timerTransform.GetComponents<TORLERIA_Timer>();
                    // If the cached index is outside the timers now on that object, the binding's
                    // timer becomes null, and RefreshBinding skips the binding until a later scene
                    // load binds it again.
                    binding.timer = binding.TimerComponentIndex >= 0 && binding.TimerComponentIndex < timers.Length
                        ? timers[binding.TimerComponentIndex]
                        : null;
                    break;
                }
            }
        }

        private static int GetTimerComponentIndex(TORLERIA_Timer timer)
        {
            // Finds the timer's position among same-type components on its GameObject. It falls
            // back to 0 if the timer is not in that list.
            TORLERIA_Timer[] timers = timer.GetComponents<TORLERIA_Timer>();
            for (int i = 0; i < timers.Length; i++)
            {
                if (timers[i] == timer)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Builds the chain of sibling indexes from root down to target. For example, a timer that
        /// is child 2 of root's child 0 gives "0/2".
        /// </summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            if (root == target)
                return string.Empty;

            List<int> indexes = new List<int>();
            Transform current = target;
            while (current != null && current != root)
            {
                indexes.Add(current.GetSiblingIndex());
                current = current.parent;
            }

            // A target that is not under root also gives an empty path, and ResolvePath reads an
            // empty path as the root itself.
            if (current != root)
                return string.Empty;

            indexes.Reverse();
            return string.Join("/", indexes);
        }

        /// <summary>
        /// Follows a path from GetRelativePath: "0/2" gives root.GetChild(0).GetChild(2). This
        /// relies on the new scene having the same sibling order under the owner. A part that is
        /// not a number, or is out of range, makes the result null.
        /// </summary>
        private static Transform ResolvePath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return root;

            string[] parts = path.Split('/');
            Transform current = root;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out int childIndex) || childIndex < 0 || childIndex >= current.childCount)
                    return null;

                current = current.GetChild(childIndex);
            }

            return current;
        }

        private static void RefreshBinding(TORLERIA_TimerDisplayBinding binding)
        {
            if (binding == null || binding.timer == null)
                return;

            if (binding.text != null)
                binding.text.text = FormatTime(binding.timer.CurrentTime, binding.textFormat);

            // The text is always updated. The slider and fill image change only when the timer
            // reports a gauge value, and otherwise they keep their last value.
            if (!binding.timer.TryGetGaugeValue(out float value))
                return;

            if (binding.slider != null)
            {
                // The range is fixed at 0 to 1, so the same gauge value can drive both the slider
                // and the fill image.
                binding.slider.minValue = 0f;
                binding.slider.maxValue = 1f;
                binding.slider.value = value;
            }

            if (binding.fillImage != null)
                binding.fillImage.fillAmount = value;
        }

        private static string FormatTime(float time, TORLERIA_TimerTextFormat format)
        {
            // Negative times show as zero. Examples: 3725.6 shows as "01:02:05" in
            // HoursMinutesSeconds and as "62:05" in the default format (minutes are not capped at
            // 60 there). 125.9 shows as "125" in Seconds, because fractions are always dropped,
            // not rounded.
            time = Mathf.Max(0f, time);
            switch (format)
            {
                case TORLERIA_TimerTextFormat.Seconds:
                    int seconds = Mathf.FloorToInt(time);
                    return seconds.ToString();
                case TORLERIA_TimerTextFormat.SecondsWithDecimals:
                    return time.ToString("0.0");
                case TORLERIA_TimerTextFormat.HoursMinutesSeconds:
                {
                    int totalSeconds = Mathf.FloorToInt(time);
                    int hours = totalSeconds / 3600;
                    int minutes = totalSeconds % 3600 / 60;
                    int remainingSeconds = totalSeconds % 60;
                    return string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, remainingSeconds);
                }
                default:
                {
                    int totalSeconds = Mathf.FloorToInt(time);
                    int minutes = totalSeconds / 60;
                    int remainingSeconds = totalSeconds % 60;
                    return string.Format("{0:00}:{1:00}", minutes, remainingSeconds);
                }
            }
        }
    }
}
