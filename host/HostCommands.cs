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
            new Terminal.ConsoleCommand("contents", "- list the items in the chest the player looks at", args =>
            {
                Container chest = Player.m_localPlayer.m_hovering ? Player.m_localPlayer.m_hovering.GetComponentInParent<Container>() : null;
                if (!chest) { args.Context.AddString("No chest in sight"); return; }
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems()) args.Context.AddString($"{item.m_shared.m_name} x{item.m_stack}");
                args.Context.AddString($"{chest.GetInventory().NrOfItems()} stacks");
            });
            new Terminal.ConsoleCommand("open", "- open the chest the player looks at in the inventory window", args =>
            {
                Container chest = Player.m_localPlayer.m_hovering ? Player.m_localPlayer.m_hovering.GetComponentInParent<Container>() : null;
                if (chest) InventoryGui.instance.Show(chest);
                args.Context.AddString(chest ? "Opened " + chest.m_name : "No chest in sight");
            });
            new Terminal.ConsoleCommand("close", "- close the inventory window", args => InventoryGui.instance.Hide());
            new Terminal.ConsoleCommand("store", "[item] - move the stack of the item (prefab name) into the open chest, as a ctrl-click does", args =>
            {
                InventoryGui gui = InventoryGui.instance;
                ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => args.Length > 1 && i.m_dropPrefab && i.m_dropPrefab.name == args[1]);
                if (item == null || !gui.m_currentContainer) { args.Context.AddString("No such item or no chest open"); return; }
                gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Move);
            });
            new Terminal.ConsoleCommand("raiseskill", "[skill] [amount] - raise a skill (its name as the skills window shows it) by levels", args =>
            {
                Skills skills = Player.m_localPlayer.GetSkills();
                Skills.SkillDef def = skills.m_skills.FirstOrDefault(d => args.Length > 1 && Localization.instance.Localize("$skill_" + d.m_skill.ToString().ToLower()).Replace(" ", "") == args[1]);
                if (def == null) { args.Context.AddString("No skill " + (args.Length > 1 ? args[1] : "")); return; }
                Skills.Skill skill = skills.GetSkill(def.m_skill);
                skill.m_level = Mathf.Clamp(skill.m_level + args.TryParameterFloat(2, 1f), 0f, 100f);
                args.Context.AddString($"{args[1]} {skill.m_level}");
            }, isCheat: true);
            new Terminal.ConsoleCommand("respawn", "- the player spawns again where it stands", args => Game.instance.SpawnPlayer(Player.m_localPlayer.transform.position));
            new Terminal.ConsoleCommand("skills", "- show the skills window", args =>
            {
                SkillsDialog dialog = Object.FindObjectOfType<SkillsDialog>() ?? new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
                dialog.Setup(Player.m_localPlayer);
                foreach (string line in dialog.m_lines) args.Context.AddString(line);
            });
            new Terminal.ConsoleCommand("key", "[key] [down|up] - hold or release a key", args =>
            {
                if (args.Length > 2 && System.Enum.TryParse(args[1], out KeyCode key)) Input.SetKey(key, args[2] == "down");
                else args.Context.AddString("key KEY down|up");
            });
            new Terminal.ConsoleCommand("press", "[caption] - press the on-screen button with that caption", args =>
            {
                string caption = args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1);
                UnityEngine.UI.Button button = Object.FindObjectsOfType<UnityEngine.UI.Button>()
                    .FirstOrDefault(b => b.GetComponentInChildren<UnityEngine.UI.Text>() is UnityEngine.UI.Text text && text.text == caption);
                if (button) button.Press();
                else args.Context.AddString("No button " + caption + "; on screen: " + string.Join(", ", Object.FindObjectsOfType<UnityEngine.UI.Button>()
                    .Select(b => b.GetComponentInChildren<UnityEngine.UI.Text>()).Where(t => t).Select(t => t.text)));
            });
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
                .SelectMany(t => t.m_pieces).Where(p => args.Length > 1 && p.name == args[1]).Select(p => p.GetComponent<Piece>()).FirstOrDefault()
                ?? (args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1])?.GetComponent<Piece>() : null);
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
