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
            new Terminal.ConsoleCommand("tame", "- tame the animals within 10 m", args =>
            {
                foreach (Tameable animal in Object.FindObjectsOfType<Tameable>().Where(t => Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position) < 10f))
                {
                    animal.Tame();
                    args.Context.AddString("Tamed " + animal.GetHoverName());
                }
            }, isCheat: true);
            new Terminal.ConsoleCommand("hover", "[prefab] - look at the nearest object of the prefab", Hover);
            new Terminal.ConsoleCommand("interact", "[alt] - use what the player looks at (alt: with the alternative key held)", args =>
                args.Context.AddString(Player.m_localPlayer.Interact(Player.m_localPlayer.m_hovering, false, args.Length > 1 && args[1] == "alt") ? "Done" : "Nothing happens"));
            new Terminal.ConsoleCommand("use", "[item] - use an item of the inventory (prefab name) on what the player looks at, or equip it", Use);
            new Terminal.ConsoleCommand("walk", "[metres] - walk straight ahead", args =>
            {
                Transform player = Player.m_localPlayer.transform;
                player.position += player.forward * args.TryParameterFloat(1, 1f);
                args.Context.AddString($"At {player.position}");
            });
            new Terminal.ConsoleCommand("enter", "- walk into the portal the player looks at", args =>
            {
                GameObject hovering = Player.m_localPlayer.m_hovering;
                TeleportWorld portal = hovering ? hovering.GetComponentInParent<TeleportWorld>() : null;
                if (portal) portal.Teleport(Player.m_localPlayer);
                else args.Context.AddString("No portal in sight");
            });
            new Terminal.ConsoleCommand("build", "[piece] [distance] - build a piece of a tool's build menu in front of the player", Build);
            new Terminal.ConsoleCommand("pins", "- list the pins on the map", args =>
            {
                foreach (Minimap.PinData pin in Minimap.instance.m_pins) args.Context.AddString($"{pin.m_name} at {pin.m_pos}");
            });
            new Terminal.ConsoleCommand("lines", "- list the lines drawn", args =>
            {
                foreach (LineRenderer line in Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled))
                    args.Context.AddString($"Line from {line.GetPosition(0)} to {line.GetPosition(line.positionCount - 1)}");
            });
            new Terminal.ConsoleCommand("language", "[name] - choose the game's language", args => Localization.instance.SetupLanguage(args.Length > 1 ? args[1] : "English"));
        }

        private static void Hover(Terminal.ConsoleEventArgs args)
        {
            Vector3 from = Player.m_localPlayer.transform.position;
            ZNetView target = Object.FindObjectsOfType<ZNetView>().Where(v => args.Length > 1 && v.GetPrefabName() == args[1])
                .OrderBy(v => Vector3.Distance(v.transform.position, from)).FirstOrDefault();
            Player.m_localPlayer.m_hovering = target ? target.gameObject : null;
            Hoverable hoverable = target ? target.GetComponentInParent<Hoverable>() : null;
            args.Context.AddString(!target ? "Nothing in sight" : hoverable != null ? hoverable.GetHoverText() : target.GetPrefabName());
        }

        private static void Use(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i => args.Length > 1 && i.m_dropPrefab && i.m_dropPrefab.name == args[1]);
            if (item == null) { args.Context.AddString("No such item"); return; }
            player.UseItem(player.GetInventory(), item, false);
            if (item.IsEquipable()) args.Context.AddString($"{Utils.GetPrefabName(item.m_dropPrefab)} {(item.m_equipped ? "equipped" : "not equipped")}");
        }

        private static void Build(Terminal.ConsoleEventArgs args)
        {
            Piece piece = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces).Where(t => t)
                .SelectMany(t => t.m_pieces).Where(p => args.Length > 1 && p.name == args[1]).Select(p => p.GetComponent<Piece>()).FirstOrDefault();
            if (!piece) { args.Context.AddString("No tool builds " + (args.Length > 1 ? args[1] : "")); return; }
            Transform player = Player.m_localPlayer.transform;
            Vector3 at = player.position + player.forward * args.TryParameterFloat(2, 2f);
            args.Context.AddString(Player.m_localPlayer.Build(piece, at, player.rotation) ? $"Built {piece.name} at {at}" : "Missing resources for " + piece.name);
        }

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
