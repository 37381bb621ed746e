// Stand-in for the parts of the Karve (StandInGame.Boats.cs) that sailing reads: the helm whose
// user steers the ship, and the hull's health.
using UnityEngine;

public static partial class StandInGame
{
    private static void RigShips()
    {
        GameObject karve = ZNetScene.instance.GetPrefab("Karve");
        karve.AddComponent<WearNTear>();
        Child(karve, "helm", new Vector3(0f, 1f, -3.5f), typeof(ShipControlls));
    }
}
