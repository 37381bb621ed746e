// Stand-in for the engine's renderers: a renderer is shown or hidden; a line renderer keeps the
// points of the line it draws.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }
}
