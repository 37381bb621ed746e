// Stand-in for the engine's rendering objects: materials, shaders, meshes, renderers, line
// renderers and particle systems keep their settings; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>The built-in shader of that name.</summary>
        public static Shader Find(string name)
        {
            // An unknown name still gets a new shader. Unity returns null when no shader of that
            // name exists.
            if (!s_shaders.TryGetValue(name, out Shader shader)) s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Only the shader, texture and color are copied, and mainTextureScale goes back to one.
        /// Unity copies every property of the source.
        /// </summary>
        public Material(Material source) { shader = source?.shader; mainTexture = source?.mainTexture; color = source?.color ?? Color.white; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// This leaves normals as they are. Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This hands out the shared mesh itself. Unity makes an instance the first time mesh is
        /// read, so edits here reach every filter that shares the mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = new Material(Shader.Find("Sprites/Default")); }
        public Sprite sprite { get; set; }
    }

    public enum LineTextureMode { Stretch, Tile }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public class ParticleSystemRenderer : Renderer { }

    /// <summary>Emitted particles are counted and age out after their lifetime.</summary>
    public class ParticleSystem : Component
    {
        private readonly List<float> m_deaths = new List<float>();
        private readonly MainSettings m_main = new MainSettings();
        private readonly EmissionSettings m_emission = new EmissionSettings();

        internal override void Wake()
        {
            base.Wake();
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public bool isPlaying { get; private set; }
        public int particleCount { get { m_deaths.RemoveAll(t => t <= Time.time); return m_deaths.Count; } }
        public MainModule main => new MainModule(m_main);
        public EmissionModule emission => new EmissionModule(m_emission);

        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_deaths.Clear();
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particleCount < m_main.maxParticles; i++) m_deaths.Add(Time.time + emitParams.startLifetime);
        }

        internal sealed class MainSettings { public ParticleSystemSimulationSpace simulationSpace; public int maxParticles = 1000; }
        internal sealed class EmissionSettings { public bool enabled = true; }

        public struct MainModule
        {
            private readonly MainSettings m_settings;
            internal MainModule(MainSettings settings) { m_settings = settings; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_settings.simulationSpace; set => m_settings.simulationSpace = value; }
            public int maxParticles { get => m_settings.maxParticles; set => m_settings.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly EmissionSettings m_settings;
            internal EmissionModule(EmissionSettings settings) { m_settings = settings; }
            public bool enabled { get => m_settings.enabled; set => m_settings.enabled = value; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows (the namespace the code imports).</summary>
    public enum ShadowCastingMode { Off, On }
}
