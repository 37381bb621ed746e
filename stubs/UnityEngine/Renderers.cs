// Stand-in for the engine's renderers: a renderer is shown or hidden and has a material; a line
// renderer keeps the points and the look of the line it draws.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial }; set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public bool generateLightingData { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
    }
}
