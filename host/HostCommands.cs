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
            new Terminal.ConsoleCommand("reload", "- leave the world and load it again, as from the main menu (world-load code runs again)", args =>
                StandInGame.Start(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "Stranger"));
            new Terminal.ConsoleCommand("stat", "[stat] [amount] - count a player stat, as playing does", args =>
            {
                if (args.Length < 2 || !System.Enum.TryParse(args[1], true, out PlayerStatType stat)) { args.Context.AddString("Stats: " + string.Join(", ", System.Enum.GetNames(typeof(PlayerStatType)))); return; }
                Game.instance.IncrementPlayerStat(stat, args.TryParameterFloat(2, 1f));
                args.Context.AddString($"{stat} {Game.instance.GetPlayerProfile().GetStat(stat, DifficultyRequirement.Any)}");
            });
            new Terminal.ConsoleCommand("achievements", "[row] - open the achievements panel; with a row number, click that row and show the details", OpenAchievements);
        }

        private static void OpenAchievements(Terminal.ConsoleEventArgs args)
        {
            AchievementsGui gui = InventoryGui.instance.m_achievementsPanel;
            if (args.Length < 2)
            {
                InventoryGui.instance.UpdateAchievementsList();
                for (int i = 0; i < gui.m_achievementsList.Count; i++)
                    args.Context.AddString($"{i + 1}. " + string.Join(" - ", gui.m_achievementsList[i].GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text)));
                return;
            }
            int row = args.TryParameterInt(1, 0) - 1;
            if (row < 0 || row >= gui.m_achievementsList.Count) { args.Context.AddString("No such row; 'achievements' lists them."); return; }
            gui.m_achievementsList[row].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            foreach (TMPro.TMP_Text text in gui.m_achievementDetails.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.text.Length > 0))
                args.Context.AddString(text.text);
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
