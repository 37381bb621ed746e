// Stand-in for the library's render manager: an icon of an object, as a blank sprite of icon size.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>An icon of the object: a blank sprite of the icon size.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var texture = new Texture2D(128, 128);
            return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }
    }
}
