// Stand-in for the Unity engine's player loop (not Unity itself): the hooks that the other
// stand-in parts (input, 3D and 2D physics, packages) fill in with partial methods.
namespace UnityEngine
{
    public static partial class UnityHost
    {
        /// <summary>Input stand-in: forget every device state and action (a fresh start).</summary>
        static partial void ResetInput();
        /// <summary>Input stand-in: at the start of each frame, turn device states into action values and callbacks.</summary>
        static partial void UpdateInput();
        /// <summary>3D physics stand-in: forget bodies, ignore pairs, contacts.</summary>
        static partial void ResetPhysics();
        /// <summary>3D physics stand-in: one step of Time.fixedDeltaTime, run after each FixedUpdate pass; sends trigger and collision messages.</summary>
        static partial void StepPhysics();
        static partial void ResetPhysics2D();
        static partial void StepPhysics2D();
        /// <summary>Packages stand-in (UI, AI, event system…): forget state.</summary>
        static partial void ResetPackages();
        /// <summary>Packages stand-in: once a frame, after Update and coroutines, before LateUpdate (agents, pointer events).</summary>
        static partial void UpdatePackages();
    }
}
