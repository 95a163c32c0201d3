// Stand-in for the engine's rendering side, kept as plain state: renderers, property blocks,
// materials, fonts, text, lights, quality settings, cameras, particles and gizmos. Nothing is
// drawn. Own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object { }

    public class Material : Object
    {
        public Texture mainTexture;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : new Color(0, 0, 0, 0); }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear(); textures.Clear();
            if (other == null) return;
            foreach (KeyValuePair<string, Color> c in other.colors) colors[c.Key] = c.Value;
            foreach (KeyValuePair<string, Texture> t in other.textures) textures[t.Key] = t.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool enabledValue = true;
        private MaterialPropertyBlock block;
        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
        public Material sharedMaterial;

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(block); }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (block == null) block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public int positionCount { get { return positions.Length; } set { Array.Resize(ref positions, value); } }
        public void SetPositions(Vector3[] points) { Array.Copy(points, positions, Math.Min(points.Length, positions.Length)); }
        public Vector3 GetPosition(int index) { return positions[index]; }
    }

    public sealed class Font : Object
    {
        public Material material;
        public static event Action<Font> textureRebuilt;

        // stand-in only: the engine rebuilds a dynamic font's atlas and tells its listeners.
        public void RebuildAtlas(Texture atlas)
        {
            material.mainTexture = atlas;
            if (textureRebuilt != null) textureRebuilt(this);
        }

        internal static void ClearListeners() { textureRebuilt = null; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Color color = new Color(1, 1, 1, 1);
        public Font font;
    }

    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1, 1, 1, 1);
        public float intensity = 1, range = 10, spotAngle = 30, bounceIntensity = 1;
        public LightShadows shadows;
        public int cullingMask = -1;
        public LightRenderMode renderMode;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Both settings start at fixed values here, unlike Unity, where they come from the active
        /// quality level.
        /// </summary>
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first active, enabled camera without checking its tag, unlike Unity, which
        /// takes only a camera tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get { return StandInEngine.Live<Camera>().FirstOrDefault(c => c.isActiveAndEnabled); }
        }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public sealed class ParticleSystem : Component
    {
        private ParticleSystemSimulationSpace simulationSpace;
        public bool isPlaying { get; private set; }
        public float time { get; private set; }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return system.simulationSpace; }
                set { system.simulationSpace = value; }
            }
        }

        public MainModule main { get { return new MainModule(this); } }

        /// <summary>
        /// withChildren is ignored, unlike Unity, which also plays child systems when it is true.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; }

        // Stops and clears: StopEmittingAndClear is the only behaviour src/ asks for.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            time = 0;
        }

        // Automatic simulation: a playing system advances with the frames.
        internal void Advance(float dt) { if (isPlaying) time += dt; }

        // Advances the simulation by t seconds and leaves the system paused, as the engine does.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) time = 0;
            time += t;
            isPlaying = false;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        // stand-in only: what was drawn, as line segments and wire spheres (center, radius).
        public static readonly List<Vector3[]> Lines = new List<Vector3[]>();
        public static readonly List<KeyValuePair<Vector3, float>> Spheres = new List<KeyValuePair<Vector3, float>>();

        public static void DrawLine(Vector3 from, Vector3 to) { Lines.Add(new[] { from, to }); }
        public static void DrawWireSphere(Vector3 center, float radius) { Spheres.Add(new KeyValuePair<Vector3, float>(center, radius)); }
        internal static void Clear() { Lines.Clear(); Spheres.Clear(); }
    }
}

namespace UnityEngine.Rendering
{
    // Only so that `using UnityEngine.Rendering;` in src/ resolves; src/ uses no member of it.
    public enum ShadowCastingMode { Off = 0 }
}
