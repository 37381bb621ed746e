// Stand-in for the Karve's helm (the ship is in StandInGame.Boats.cs): its user steers the ship.
using UnityEngine;

public static partial class StandInGame
{
    private static void RigShips()
    {
        GameObject karve = ZNetScene.instance.GetPrefab("Karve");
        Child(karve, "helm", new Vector3(0f, 1f, -3.5f), typeof(ShipControlls));
    }
}
