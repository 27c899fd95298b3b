/*
 * Holds inspector settings for a jetpack and turns a held input into a thrust value that ramps up
 * over time. TORLERIA_JetpackModifier reads one settings object and keeps its current thrust between
 * calls, so EvaluateThrust must be called every frame for the ramp to advance. A separate pair of
 * force and ramp values applies when the caller asks for SpiderG settings. The speed caps and the
 * input action are exposed here but are not read by the modifier.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    [System.Serializable]
    public sealed class TORLERIA_JetpackModifierSettings
    {
        [InspectorName("Jetpack disponible")]
        [SerializeField]
        private bool equipped = true;

        [Header("StandardG et ZeroG")]
        [InspectorName("Intensité maximale")]
        [SerializeField, Min(0f)]
        private float maximumForce = 45f;

        [InspectorName("Vitesse d'augmentation")]
        [SerializeField, Min(0f)]
        private float forceRampSpeed = 90f;

        [InspectorName("Vitesse maximale en StandardG")]
        [SerializeField, Min(0f)]
        private float standardGMaximumSpeed = 8f;

        [InspectorName("Vitesse maximale en ZeroG")]
        [SerializeField, Min(0f)]
        private float zeroGMaximumSpeed = 8f;

        [Header("SpiderG")]
        [InspectorName("Force maximale sur le support")]
        [SerializeField, Min(0f)]
        private float spiderGMaximumForce = 100f;

        [InspectorName("Vitesse d'augmentation sur le support")]
        [SerializeField, Min(0f)]
        private float spiderGForceRampSpeed = 200f;

        [InspectorName("Action")]
        [SerializeField]
        private TORLERIA_InteractionInput input;

        public bool Equipped
        {
            get { return equipped; }
        }

        public TORLERIA_InteractionInput Input
        {
            get { return input; }
        }

        public float MaximumForce
        {
            get { return maximumForce; }
        }

        public float ForceRampSpeed
        {
            get { return forceRampSpeed; }
        }

        public float StandardGMaximumSpeed
        {
            get { return standardGMaximumSpeed; }
        }

        public float ZeroGMaximumSpeed
        {
            get { return zeroGMaximumSpeed; }
        }

        public float SpiderGMaximumForce
        {
            get { return spiderGMaximumForce; }
        }

        public float SpiderGForceRampSpeed
        {
            get { return spiderGForceRampSpeed; }
        }
    }
}

namespace TORLERIA
{
    public sealed class TORLERIA_JetpackModifier : IVE3_LocomotionModifier
    {
        private readonly TORLERIA_JetpackModifierSettings settings;

        /// <summary>
        /// Kept across frames and reset to zero whenever no thrust is produced.
        /// </summary>
        private float currentThrust;

        private bool effectEnabled = true;

        public TORLERIA_JetpackModifier(TORLERIA_JetpackModifierSettings settings)
        {
            this.settings = settings;
        }

        public bool IsEquipped
        {
            get { return settings != null && settings.Equipped; }
        }

        public bool IsEffectEnabled
        {
            get { return effectEnabled; }
        }

        public void EnableEffect()
        {
            effectEnabled = true;
        }

        /// <summary>
        /// Disabling also drops the built-up thrust, so re-enabling starts the ramp again from
        /// zero.
        /// </summary>
        public void DisableEffect()
        {
            effectEnabled = false;
            ResetThrust();
        }

        public float EvaluateThrust(
            bool inputIsPressed,
            bool useSpiderGSettings,
            float deltaTime)
        {
            // A null settings object makes IsEquipped false, so this exit runs before settings is
            // dereferenced. Releasing the input drops thrust to zero at once instead of ramping it
            // down.
            if (!IsEquipped || !effectEnabled || !inputIsPressed)
            {
                ResetThrust();
                return 0f;
            }

            float targetForce = useSpiderGSettings
                ? settings.SpiderGMaximumForce
                : settings.MaximumForce;
            float rampSpeed = useSpiderGSettings
                ? settings.SpiderGForceRampSpeed
                : settings.ForceRampSpeed;
            // Thrust moves toward the target by ramp speed times frame time and never overshoots.
            // With 45 and 90, a 0.1 s frame adds 9, so thrust reaches 45 after five frames.
            // Switching from SpiderG (100) to standard settings lowers it at the standard rate,
            // and a negative deltaTime leaves it unchanged.
            currentThrust = Mathf.MoveTowards(
                currentThrust,
                targetForce,
                rampSpeed * Mathf.Max(0f, deltaTime));
            return currentThrust;
        }

        public void ResetThrust()
        {
            currentThrust = 0f;
        }
    }
}
