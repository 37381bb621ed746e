// Console commands that let a person at the host act in the stand-in world: wait, place things,
// look at the local player's inventory.
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class HostCommands
    {
        public static void Register()
        {
            new Terminal.ConsoleCommand("wait", "[seconds] - let the game run", args => GameHost.Run(args.TryParameterFloat(1, 1f)));
            new Terminal.ConsoleCommand("spawn", "[prefab] [amount] [distance] - place a prefab in front of the player", Spawn, isCheat: true);
            new Terminal.ConsoleCommand("inventory", "- list the local player's items", args =>
            {
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                    args.Context.AddString($"{item.m_shared.m_name} x{item.m_stack}");
                args.Context.AddString($"{Player.m_localPlayer.GetInventory().NrOfItems()} stacks");
            });
            new Terminal.ConsoleCommand("drops", "- list the items lying around the player", args =>
            {
                Vector3 from = Player.m_localPlayer.transform.position;
                foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d))
                    args.Context.AddString($"{Utils.GetPrefabName(drop.gameObject)} x{drop.m_itemData.m_stack} at {Vector3.Distance(drop.transform.position, from).ToString("F1", CultureInfo.InvariantCulture)} m");
            });
            new Terminal.ConsoleCommand("key", "[key] [down|up] - hold or release a key (Unity key names, e.g. LeftShift, B)", args =>
            {
                if (args.Length < 3 || !System.Enum.TryParse(args[1], true, out KeyCode key)) { args.Context.AddString("Usage: key KEY down|up"); return; }
                Input.SetKey(key, args[2] != "up");
            });
            new Terminal.ConsoleCommand("hover", "[prefab] - look at the nearest object of that prefab and show its hover text", args =>
            {
                Player player = Player.m_localPlayer;
                GameObject target = args.Length > 1 ? Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.gameObject)
                    .Concat(Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Select(t => t.gameObject))
                    .Where(g => Utils.GetPrefabName(g) == args[1])
                    .OrderBy(g => Vector3.Distance(g.transform.position, player.transform.position)).FirstOrDefault() : null;
                player.m_hovering = target;
                if (target == null) { args.Context.AddString("Looking at nothing"); return; }
                string text = target.GetComponent<TeleportWorld>()?.GetHoverText() ?? target.GetComponent<Teleport>()?.GetHoverText() ?? target.name;
                args.Context.AddString("Looking at " + text);
            });
            new Terminal.ConsoleCommand("click", "[text] - click the button with that text on screen", args => GUI.Click(Rest(args)));
            new Terminal.ConsoleCommand("type", "[text] - type into the text area on screen (\\n for a new line)", args => GUI.Type(Rest(args).Replace("\\n", "\n")));
            new Terminal.ConsoleCommand("screen", "- show the texts on screen", args =>
            {
                GUI.Drawn.Clear();
                GameHost.Run(GameHost.FrameStep);
                foreach (string text in GUI.Drawn) args.Context.AddString("| " + text.Replace("\n", "\n| "));
            });
            new Terminal.ConsoleCommand("config", "[key] - draw a setting's row in the configuration manager (its button takes a click)", args =>
            {
                var entry = BepInEx.Bootstrap.Chainloader.Plugins.SelectMany(p => p.Config.Values).FirstOrDefault(e => e.Definition.Key == Rest(args));
                object drawer = entry?.Description.Tags.Select(t => t.GetType().GetField("CustomDrawer")?.GetValue(t)).FirstOrDefault(d => d != null);
                if (drawer is System.Action<BepInEx.Configuration.ConfigEntryBase> draw) draw(entry);
                else args.Context.AddString(entry == null ? "No such setting" : $"{entry.Definition.Key} = {entry.GetSerializedValue()}");
            });
            new Terminal.ConsoleCommand("ships", "- list the ships and where they are", args =>
            {
                Vector3 from = Player.m_localPlayer.transform.position;
                args.Context.AddString($"You are at {from}");
                foreach (Ship ship in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                    args.Context.AddString($"{Utils.GetPrefabName(ship.gameObject)} at {ship.transform.position}, {Vector3.Distance(ship.transform.position, from).ToString("F1", CultureInfo.InvariantCulture)} m away");
            });
        }

        private static string Rest(Terminal.ConsoleEventArgs args) => args.FullLine.Length > args[0].Length ? args.FullLine.Substring(args[0].Length).Trim() : "";

        private static void Spawn(Terminal.ConsoleEventArgs args)
        {
            GameObject prefab = args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (prefab == null) { args.Context.AddString("Missing object " + (args.Length > 1 ? args[1] : "")); return; }
            int amount = args.TryParameterInt(2, 1);
            Transform player = Player.m_localPlayer.transform;
            Vector3 at = player.position + player.forward * args.TryParameterFloat(3, 2f) + Vector3.up;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            if (go.GetComponent<ItemDrop>() is ItemDrop drop) { drop.m_itemData.m_stack = amount; drop.Save(); }
            args.Context.AddString($"Spawned {Utils.GetPrefabName(go)} at {at}");
        }
    }
}
