// Stand-in for Unity's rendering and particle classes (not Unity itself): nothing is drawn or
// emitted; they keep the state the scripts set. Sprites, textures and materials are blank placeholders.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class Sprite : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        [SerializeField] float duration = 5f;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            /// <summary>Settable by the host (as in the editor); default 5 s.</summary>
            public float duration { get => system.duration; set => system.duration = value; }
        }
    }
}
