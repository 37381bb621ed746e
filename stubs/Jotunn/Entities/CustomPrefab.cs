// Stand-in for a mod's prefab in the library: a game object the mod made, to be added to the game.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }
}
