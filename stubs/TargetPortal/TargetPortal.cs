// Stand-in for the TargetPortal mod: the local player entering a portal opens a map on which the
// destination portal is picked; Map.Teleporting is true while the map is open. The map lists the
// other portals; at the console "portalmap N" or "portalmap TAG" picks one, "portalmap close"
// closes the map.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace TargetPortal
{
    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.0.0")]
    public class TargetPortalPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Terminal.ConsoleCommand("portalmap", "[number|tag|close] - pick the destination portal on the open map, or close the map", args =>
            {
                if (args.Length > 1 && args[1] != "close") Map.Pick(args[1]);
                else Map.Close();
            });
        }
    }

    public static class Map
    {
        public static bool Teleporting;
        private static TeleportWorld s_from;

        private static TeleportWorld[] Destinations() => TeleportWorld.s_portals.Where(p => p && p != s_from).ToArray();

        public static void Pick(string choice)
        {
            TeleportWorld[] destinations = Destinations();
            TeleportWorld target = int.TryParse(choice, out int number) && number >= 1 && number <= destinations.Length
                ? destinations[number - 1]
                : destinations.FirstOrDefault(p => p.GetText() == choice);
            if (!Teleporting || target == null || Player.m_localPlayer == null) return;
            Teleporting = false;
            Transform exit = target.transform;
            Player.m_localPlayer.TeleportTo(exit.position + exit.forward * target.m_exitDistance, exit.rotation, true);
        }

        public static void Close() => Teleporting = false;

        private static class OpenMapOnPortalEnter
        {
            private static bool Prefix(TeleportWorldTrigger __instance, Collider collider)
            {
                if (collider.GetComponent<Player>() != Player.m_localPlayer) return true;
                s_from = __instance.GetComponentInParent<TeleportWorld>();
                Teleporting = true;
                TeleportWorld[] destinations = Destinations();
                for (int i = 0; i < destinations.Length; i++)
                    System.Console.WriteLine($"[Map] {i + 1}) portal \"{destinations[i].GetText()}\" at {destinations[i].transform.position}");
                return false;
            }
        }
    }
}
