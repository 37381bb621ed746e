// Console commands that let a person at the host act in the stand-in world: wait, place things,
// look at the local player's inventory.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Holds no state of its own. Every command reads the scene, the local player or the game's
    /// singletons when it runs, and most use Player.m_localPlayer without a check, so they expect a
    /// loaded world with a local player.
    /// </summary>
    public static class HostCommands
    {
        /// <summary>
        /// Each Terminal.ConsoleCommand constructor registers the command itself, which is why none
        /// of the created objects is kept. The handlers run only later, when the line is entered in
        /// the console.
        /// </summary>
        public static void Register()
        {
            // When the seconds are missing or fail to parse, TryParameterFloat falls back to 1
            // second.
            new Terminal.ConsoleCommand("wait", "[seconds] - let the game run", args => GameHost.Run(args.TryParameterFloat(1, 1f)));
            // With isCheat set, the game treats spawn as one of its cheat commands.
            new Terminal.ConsoleCommand("spawn", "[prefab] [amount] [distance] - place a prefab in front of the player", Spawn, isCheat: true);
            new Terminal.ConsoleCommand("inventory", "- list the local player's items", args =>
            {
                // Prints one line per inventory entry, so an item split across two slots appears
                // twice; the closing count uses NrOfItems, which the output labels as stacks.
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                    args.Context.AddString($"{item.m_shared.m_name} x{item.m_stack}");
                args.Context.AddString($"{Player.m_localPlayer.GetInventory().NrOfItems()} stacks");
            });
            new Terminal.ConsoleCommand("drops", "- list the items lying around the player", args =>
            {
                // Distances are measured from where the player stands when the command runs.
                Vector3 from = Player.m_localPlayer.transform.position;
                // The filter drops entries whose Unity object has been destroyed but is still in
                // the static list, because a destroyed object converts to false. F1 with the
                // invariant culture prints 12.34 as "12.3" in any locale.
                foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d))
                    args.Context.AddString($"{Utils.GetPrefabName(drop.gameObject)} x{drop.m_itemData.m_stack} at {Vector3.Distance(drop.transform.position, from).ToString("F1", CultureInfo.InvariantCulture)} m");
            });
            // Falls back to the name "Stranger" when there is no local player, so the reload can
            // also start from outside a world.
            new Terminal.ConsoleCommand("reload", "- leave the world and load it again, as from the main menu (world-load code runs again)", args =>
                StandInGame.Start(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "Stranger"));
            new Terminal.ConsoleCommand("stat", "[stat] [amount] - count a player stat, as playing does", args =>
            {
                // Enum.TryParse ignores case here and also accepts a numeric string. A missing or
                // unknown name prints the list of valid stat names and changes nothing.
                if (args.Length < 2 || !System.Enum.TryParse(args[1], true, out PlayerStatType stat)) { args.Context.AddString("Stats: " + string.Join(", ", System.Enum.GetNames(typeof(PlayerStatType)))); return; }
                // The amount defaults to 1 when it is missing or unreadable.
                Game.instance.IncrementPlayerStat(stat, args.TryParameterFloat(2, 1f));
                // Reads the total back with DifficultyRequirement.Any, so the shown figure is the
                // profile's stored count after the increment.
                args.Context.AddString($"{stat} {Game.instance.GetPlayerProfile().GetStat(stat, DifficultyRequirement.Any)}");
            });
            new Terminal.ConsoleCommand("achievements", "[row] - open the achievements panel; with a row number, click that row and show the details", OpenAchievements);
            new Terminal.ConsoleCommand("place", "[prefab] [distance] [creator] - build a piece in front of the player (creator: the player's id, 0 none)", Place, isCheat: true);
            new Terminal.ConsoleCommand("chest", "[prefab amount | private | public] - put items into the nearest chest or set its privacy; lists it", Chest);
            new Terminal.ConsoleCommand("stations", "- list the stations around the player: queue, fuel, slots", args =>
            {
                // Only views with a valid ZDO are kept, because the line below reads their ZDO.
                // With FindObjectsSortMode.None the stations come in no guaranteed order.
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && (v.GetComponent<Smelter>() || v.GetComponent<CookingStation>() || v.GetComponent<Fireplace>())))
                {
                    ZDO zdo = view.GetZDO();
                    // Only cooking stations have slots. For smelters and fireplaces the range is
                    // empty and this part is blank. A cooking station with three slots prints
                    // three "[slotN value:slotstatusN value]" groups.
                    string slots = string.Join(" ", Enumerable.Range(0, view.GetComponent<CookingStation>() ? view.GetComponent<CookingStation>().m_slots.Length : 0).Select(i => $"[{zdo.GetString("slot" + i)}:{zdo.GetInt("slotstatus" + i)}]"));
                    // The queue is read back from the ZDO: the count under "queued", then "item0"
                    // up to the count minus one. Fuel is printed with one decimal.
                    args.Context.AddString($"{view.GetPrefabName()} owner {zdo.GetOwner()}: queued {zdo.GetInt("queued")} {string.Join(",", Enumerable.Range(0, zdo.GetInt("queued")).Select(i => zdo.GetString("item" + i)))} fuel {zdo.GetFloat("fuel").ToString("F1", CultureInfo.InvariantCulture)} {slots}");
                }
            });
            new Terminal.ConsoleCommand("ward", "[on|off|permit ID|radius R] - switch the nearest ward, permit a player on it or set its radius", args =>
            {
                // Nearest returns null when the scene has no ward at all, which the next line
                // reports.
                PrivateArea ward = Nearest<PrivateArea>();
                if (ward == null) { args.Context.AddString("No ward"); return; }
                // Only "on" or "off" change the switch; any other first word leaves it as it is.
                if (args.Length > 1 && (args[1] == "on" || args[1] == "off")) ward.SetEnabled(args[1] == "on");
                // The id is parsed with long.Parse, so an id that is not a number throws a
                // FormatException.
                if (args.Length > 2 && args[1] == "permit") ward.AddPermitted(long.Parse(args[2]));
                // The radius is parsed with the invariant culture, so "12.5" reads the same on
                // every locale. It is written straight into the field.
                if (args.Length > 2 && args[1] == "radius") ward.m_radius = float.Parse(args[2], CultureInfo.InvariantCulture);
                args.Context.AddString($"ward enabled {ward.IsEnabled()} radius {ward.m_radius}");
            });
            new Terminal.ConsoleCommand("peer", "[uid] - connect peer uid; the following lines and frames run as it", args =>
            {
                // The uid defaults to 2. The peer is added before switching to it, so the uid
                // being acted as already exists as a peer.
                ZNet.instance.AddPeer(args.TryParameterInt(1, 2));
                ZNet.ActAs(args.TryParameterInt(1, 2));
                // Prints the UID read back after the switch, so the output confirms which peer is
                // now active.
                args.Context.AddString("Acting as peer " + ZNet.GetUID());
            });
            new Terminal.ConsoleCommand("revisit", "- unload every object around the player and load it again from its ZDO, as when leaving and coming back", args =>
            {
                // ToList captures every ZDO before anything is destroyed, so the later loops work
                // on a fixed list. Player objects are left out, so the characters themselves stay
                // in place.
                List<ZDO> zdos = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && !v.GetComponent<Player>()).Select(v => v.GetZDO()).ToList();
                // All old instances are destroyed before any new one is created, so no object is
                // recreated while its old instance is still registered. Unity's Object.Destroy
                // takes effect at the end of the frame.
                foreach (ZDO zdo in zdos) Object.Destroy(ZNetScene.instance.FindInstance(zdo).gameObject);
                foreach (ZDO zdo in zdos) ZNetScene.instance.CreateObject(zdo);
                args.Context.AddString($"Reloaded {zdos.Count} objects");
            });
            new Terminal.ConsoleCommand("config", "[guid] [section] [key] [value] - change a loaded plugin's setting, as a configuration manager does", args =>
            {
                // Needs all four arguments (GUID, section, key, value); the plugin is looked up by
                // its GUID in Chainloader.PluginInfos.
                BaseUnityPlugin plugin = args.Length > 4 && Chainloader.PluginInfos.TryGetValue(args[1], out PluginInfo info) ? info.Instance : null;
                // A ConfigDefinition is made from section then key; an unknown plugin, section or
                // key gives the same "No such setting" reply.
                if (plugin == null || !plugin.Config.TryGetValue(new ConfigDefinition(args[2], args[3]), out ConfigEntryBase entry)) { args.Context.AddString("No such setting"); return; }
                // The value is given as text, and the entry converts it to its own type the same
                // way it does when reading the configuration file.
                entry.SetSerializedValue(args[4]);
                // Prints the value read back from the entry, so the output shows what the entry
                // now serializes rather than what was typed.
                args.Context.AddString($"{entry.Definition} = {entry.GetSerializedValue()}");
            });
            new Terminal.ConsoleCommand("tame", "- tame the animals within 10 m", args =>
            {
                // Only animals strictly closer than 10 m to the player are tamed; each one is
                // reported by its hover name.
                foreach (Tameable animal in Object.FindObjectsOfType<Tameable>().Where(t => Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position) < 10f))
                {
                    animal.Tame();
                    args.Context.AddString("Tamed " + animal.GetHoverName());
                }
            }, isCheat: true);
            // Uses whatever the player is hovering, as set by play or by the hover command. The
            // hold flag is always false, and alt applies only when the argument is exactly "alt".
            new Terminal.ConsoleCommand("interact", "[alt] - use what the player looks at (alt: with the alternative key held)", args =>
                args.Context.AddString(Player.m_localPlayer.Interact(Player.m_localPlayer.m_hovering, false, args.Length > 1 && args[1] == "alt") ? "Done" : "Nothing happens"));
            new Terminal.ConsoleCommand("use", "[item] - use an item of the inventory (prefab name) on what the player looks at, or equip it", Use);
            new Terminal.ConsoleCommand("walk", "[metres] - walk straight ahead", args =>
            {
                Transform player = Player.m_localPlayer.transform;
                // Moves the transform directly, so there is no collision or ground check. A
                // negative distance moves backwards, e.g. "walk -3" steps 3 m back.
                player.position += player.forward * args.TryParameterFloat(1, 1f);
                args.Context.AddString($"At {player.position}");
            });
            new Terminal.ConsoleCommand("enter", "- walk into the portal the player looks at", args =>
            {
                GameObject hovering = Player.m_localPlayer.m_hovering;
                // Looks up the parent chain, so hovering a child collider of a portal still finds
                // its TeleportWorld.
                TeleportWorld portal = hovering ? hovering.GetComponentInParent<TeleportWorld>() : null;
                if (portal) portal.Teleport(Player.m_localPlayer);
                else args.Context.AddString("No portal in sight");
            });
            new Terminal.ConsoleCommand("build", "[piece] [distance] [height] - build a piece of a tool's build menu in front of the player (height: that far up)", Build);
            new Terminal.ConsoleCommand("pins", "- list the pins on the map", args =>
            {
                foreach (Minimap.PinData pin in Minimap.instance.m_pins) args.Context.AddString($"{pin.m_name} at {pin.m_pos}");
            });
            new Terminal.ConsoleCommand("lines", "- list the lines drawn", args =>
            {
                // Only enabled renderers are listed, and only their first and last points, e.g. a
                // three-point line shows points 0 and 2.
                foreach (LineRenderer line in Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled))
                    args.Context.AddString($"Line from {line.GetPosition(0)} to {line.GetPosition(line.positionCount - 1)}");
            });
            // Defaults to English when no language is given.
            new Terminal.ConsoleCommand("language", "[name] - choose the game's language", args => Localization.instance.SetupLanguage(args.Length > 1 ? args[1] : "English"));
            new Terminal.ConsoleCommand("key", "[key] [down|up] - hold or release a key (Unity key names, e.g. LeftShift, B)", args =>
            {
                // Needs both the key and a direction; any direction word other than "up" presses
                // the key down.
                if (args.Length < 3 || !System.Enum.TryParse(args[1], true, out KeyCode key)) { args.Context.AddString("Usage: key KEY down|up"); return; }
                Input.SetKey(key, args[2] != "up");
            });
            new Terminal.ConsoleCommand("hover", "[prefab] - look at the nearest object of that prefab and show its hover text", args =>
            {
                Player player = Player.m_localPlayer;
                // Candidates are every networked object plus every Teleport component, which
                // covers targets that have no ZNetView. The prefab name must match exactly, and
                // the nearest candidate to the player wins. Without an argument the target is
                // null.
                GameObject target = args.Length > 1 ? Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.gameObject)
                    .Concat(Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Select(t => t.gameObject))
                    .Where(g => Utils.GetPrefabName(g) == args[1])
                    .OrderBy(g => Vector3.Distance(g.transform.position, player.transform.position)).FirstOrDefault() : null;
                // The hover is set even when the target is null, so "hover" with no prefab clears
                // what the player looks at.
                player.m_hovering = target;
                if (target == null) { args.Context.AddString("Looking at nothing"); return; }
                // Prefers a portal's own hover text, then any Hoverable up the parent chain, then
                // the object's name, so the command always has something to print.
                string text = target.GetComponent<TeleportWorld>()?.GetHoverText()
                    ?? target.GetComponentInParent<Hoverable>()?.GetHoverText() ?? target.name;
                args.Context.AddString("Looking at " + text);
            });
            // Rest passes everything after the command word, so captions that contain spaces work.
            new Terminal.ConsoleCommand("click", "[text] - click the button with that text on screen", args => GUI.Click(Rest(args)));
            // A typed backslash-n becomes a real newline, because console input cannot contain
            // one.
            new Terminal.ConsoleCommand("type", "[text] - type into the text area on screen (\\n for a new line)", args => GUI.Type(Rest(args).Replace("\\n", "\n")));
            new Terminal.ConsoleCommand("screen", "- show the texts on screen", args =>
            {
                // Drawn is cleared and one frame step is run, so the list holds only what that
                // single frame drew.
                GUI.Drawn.Clear();
                GameHost.Run(GameHost.FrameStep);
                // Every line of a multi-line text also gets the "| " prefix, keeping each text
                // visually grouped.
                foreach (string text in GUI.Drawn) args.Context.AddString("| " + text.Replace("\n", "\n| "));
            });
            new Terminal.ConsoleCommand("configbutton", "[key] - draw a setting's row in the configuration manager (its button takes a click)", args =>
            {
                // Searches every loaded plugin and matches on the key alone, ignoring the section;
                // if two plugins share a key, the first found wins.
                var entry = BepInEx.Bootstrap.Chainloader.Plugins.SelectMany(p => p.Config.Values).FirstOrDefault(e => e.Definition.Key == Rest(args));
                // Reflection looks for a field named CustomDrawer on each description tag, the
                // convention configuration-manager attribute objects follow. Properties are not
                // checked.
                object drawer = entry?.Description.Tags.Select(t => t.GetType().GetField("CustomDrawer")?.GetValue(t)).FirstOrDefault(d => d != null);
                // The drawer is called only if it is an Action taking the entry; otherwise the
                // current value is printed instead.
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
            new Terminal.ConsoleCommand("contents", "- list the items in the chest the player looks at", args =>
            {
                // The chest is found up the parent chain of the hovered object, so looking at any
                // part of the chest counts.
                Container chest = Player.m_localPlayer.m_hovering ? Player.m_localPlayer.m_hovering.GetComponentInParent<Container>() : null;
                if (!chest) { args.Context.AddString("No chest in sight"); return; }
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems()) args.Context.AddString($"{item.m_shared.m_name} x{item.m_stack}");
                args.Context.AddString($"{chest.GetInventory().NrOfItems()} stacks");
            });
            new Terminal.ConsoleCommand("open", "- open the chest the player looks at in the inventory window", args =>
            {
                Container chest = Player.m_localPlayer.m_hovering ? Player.m_localPlayer.m_hovering.GetComponentInParent<Container>() : null;
                // The window is shown only when a chest was found; the reply below reports either
                // case.
                if (chest) InventoryGui.instance.Show(chest);
                args.Context.AddString(chest ? "Opened " + chest.m_name : "No chest in sight");
            });
            new Terminal.ConsoleCommand("close", "- close the inventory window", args => InventoryGui.instance.Hide());
            new Terminal.ConsoleCommand("store", "[item] - move the stack of the item (prefab name) into the open chest, as a ctrl-click does", args =>
            {
                InventoryGui gui = InventoryGui.instance;
                // Takes the first stack whose drop prefab name matches the argument exactly. Items
                // without a drop prefab never match.
                ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => args.Length > 1 && i.m_dropPrefab && i.m_dropPrefab.name == args[1]);
                // Requires a chest to already be open in the inventory window, e.g. through the
                // open command.
                if (item == null || !gui.m_currentContainer) { args.Context.AddString("No such item or no chest open"); return; }
                // The Move modifier is the same path the inventory grid uses for a ctrl-click.
                gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Move);
            });
            new Terminal.ConsoleCommand("raiseskill", "[skill] [amount] - raise a skill (its name as the skills window shows it) by levels", args =>
            {
                Skills skills = Player.m_localPlayer.GetSkills();
                // A skill matches by its enum name or by its localized name with the spaces
                // removed, so a window name "Two Words" is typed as "TwoWords". The localization
                // key is "$skill_" plus the lowercased enum name.
                Skills.SkillDef def = skills.m_skills.FirstOrDefault(d => args.Length > 1 && (Localization.instance.Localize("$skill_" + d.m_skill.ToString().ToLower()).Replace(" ", "") == args[1] || d.m_skill.ToString() == args[1]));
                if (def == null) { args.Context.AddString("No skill " + (args.Length > 1 ? args[1] : "")); return; }
                Skills.Skill skill = skills.GetSkill(def.m_skill);
                // The level is clamped to 0..100, so level 98 plus 5 becomes 100. A negative
                // amount lowers the skill.
                skill.m_level = Mathf.Clamp(skill.m_level + args.TryParameterFloat(2, 1f), 0f, 100f);
                // Echoes the name as typed, not the enum name.
                args.Context.AddString($"{args[1]} {skill.m_level}");
            }, isCheat: true);
            new Terminal.ConsoleCommand("respawn", "- the player spawns again where it stands", args => Game.instance.SpawnPlayer(Player.m_localPlayer.transform.position));
            new Terminal.ConsoleCommand("skills", "- show the skills window", args =>
            {
                // Reuses a SkillsDialog already in the scene; otherwise it builds a bare one on a
                // new GameObject just to run Setup.
                SkillsDialog dialog = Object.FindObjectOfType<SkillsDialog>() ?? new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
                dialog.Setup(Player.m_localPlayer);
                foreach (string line in dialog.m_lines) args.Context.AddString(line);
            });
            new Terminal.ConsoleCommand("press", "[caption] - press the on-screen button with that caption", args =>
            {
                // The caption is everything after the first space, e.g. "press Start game" gives
                // "Start game". With no space, IndexOf returns -1 and the whole line is used.
                string caption = args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1);
                // Legacy UI Text captions are tried first; the next line falls back to TextMeshPro
                // for buttons that use it.
                UnityEngine.UI.Button button = Object.FindObjectsOfType<UnityEngine.UI.Button>()
                    .FirstOrDefault(b => b.GetComponentInChildren<UnityEngine.UI.Text>() is UnityEngine.UI.Text text && text.text == caption);
                if (!button) button = Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b => b.GetComponentInChildren<TMPro.TMP_Text>()?.text == caption);
                if (button) button.Press();
                else args.Context.AddString("No button " + caption + "; on screen: " + string.Join(", ", Object.FindObjectsOfType<UnityEngine.UI.Button>()
                    .Select(b => b.GetComponentInChildren<UnityEngine.UI.Text>()).Where(t => t).Select(t => t.text)));
            });
            new Terminal.ConsoleCommand("attack", "[item] - swing the item (prefab name) at what stands in front of the player", args =>
            {
                // Held looks the weapon up by drop prefab name among the inventory stacks.
                ItemDrop.ItemData weapon = Held(args);
                if (weapon == null) { args.Context.AddString("No such item"); return; }
                // The Attack is built fresh, with only the character and the weapon set, and runs
                // the melee path directly.
                new Attack { m_character = Player.m_localPlayer, m_weapon = weapon }.DoMeleeAttack();
            });
            new Terminal.ConsoleCommand("join", "[name] - another player joins the world", args =>
            {
                // The new id is one above the highest existing peer id, e.g. peers 1 and 2 give 3.
                // GetPeerIds must return at least one id, since Max throws on an empty sequence.
                ZNet.instance.AddPeer(ZNet.instance.GetPeerIds().Max() + 1, args.Length > 1 ? args[1] : "Friend");
                args.Context.AddString($"{ZNet.instance.GetNrOfPlayers()} players in the world");
            });
            new Terminal.ConsoleCommand("play", "[name] - another player joins beside you; you play as them from then on", args =>
            {
                Player me = Player.m_localPlayer;
                // The uid is chosen the same way as in join: one above the highest current peer
                // id.
                long uid = ZNet.instance.GetPeerIds().Max() + 1;
                string name = args.Length > 1 ? args[1] : "Friend";
                // ActAs comes before Instantiate, so the new player object is created while acting
                // as the new uid.
                ZNet.ActAs(uid);
                // The new player appears 2 m to the right of the current one and faces the same
                // way.
                Player other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), me.transform.position + me.transform.right * 2f, me.transform.rotation).GetComponent<Player>();
                other.m_playerName = name;
                // The player id is derived from the uid, e.g. uid 3 gives 3001.
                other.m_playerID = uid * 1000 + 1;
                // The new player becomes the local player; the previous one stays in the world.
                other.SetLocalPlayer();
                // The peer is registered only after the player object exists, so it can be given
                // that player's ZDOID.
                ZNet.instance.AddPeer(uid, name, other.GetZDOID());
                args.Context.AddString("Playing as " + name);
            });
            new Terminal.ConsoleCommand("explored", "[x z] - whether the map shows the point (default: where the player stands) explored by the player, and by others", args =>
            {
                // Both x and z are needed to pick a point; otherwise the player's own position is
                // used. The height is fixed at 0.
                Vector3 at = args.Length > 2 ? new Vector3(args.TryParameterFloat(1, 0f), 0f, args.TryParameterFloat(2, 0f)) : Player.m_localPlayer.transform.position;
                // The same point is checked twice: once for the player's own exploration and once
                // for exploration shared by others.
                args.Context.AddString($"Explored: {Minimap.instance.IsExplored(at)}, shared by others: {Minimap.instance.IsExplored(at, byOthers: true)}");
            });
            new Terminal.ConsoleCommand("helm", "- step aboard the nearest ship and take its helm", args =>
            {
                Ship ship = Nearest<Ship>();
                // A ship without ship controls counts as no ship, because the helm cannot be
                // taken.
                if (ship == null || !ship.m_shipControlls) { args.Context.AddString("No ship"); return; }
                // The player is placed 1 m above the ship's origin.
                Player.m_localPlayer.transform.position = ship.transform.position + Vector3.up;
                // Taking the helm means writing the player's id as the controls' user.
                ship.m_shipControlls.m_user = Player.m_localPlayer.GetPlayerID();
                args.Context.AddString("At the helm of " + Utils.GetPrefabName(ship.gameObject));
            });
            new Terminal.ConsoleCommand("ship", "- the nearest ship: its sail, rowing and rudder forces, hull health, cargo rows and speed", args =>
            {
                Ship ship = Nearest<Ship>();
                if (ship == null) { args.Context.AddString("No ship"); return; }
                // Prints up to three decimals, e.g. 1.23456 becomes "1.235" and 0.5 stays "0.5".
                string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
                // A ship without WearNTear shows hull 0. Without a Container the cargo row count
                // is null and prints as nothing. The Rigidbody is read without a check.
                args.Context.AddString($"Sail {F(ship.m_sailForceFactor)}, rowing {F(ship.m_backwardForce)}, rudder {F(ship.m_rudderSpeed)}, hull {F(ship.GetComponent<WearNTear>()?.m_health ?? 0f)}, " +
                    $"cargo rows {ship.GetComponent<Container>()?.GetInventory().GetHeight()}, velocity {ship.GetComponent<Rigidbody>().linearVelocity}");
            });
            new Terminal.ConsoleCommand("eat", "[item] - eat a food (prefab name) from the inventory", args =>
            {
                ItemDrop.ItemData food = Held(args);
                // A single item is removed only when EatFood accepted the food, so a refused meal
                // leaves the inventory as it was.
                if (food != null && Player.m_localPlayer.EatFood(food)) Player.m_localPlayer.GetInventory().RemoveItem(food, 1);
                else args.Context.AddString("Can't eat that");
            });
            new Terminal.ConsoleCommand("status", "- the player's stamina, carry weight, meals and status effects", args =>
            {
                Player player = Player.m_localPlayer;
                string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
                // Shows the current and maximum values side by side with one decimal, e.g.
                // "Stamina 42.5/75".
                args.Context.AddString($"Stamina {F(player.m_stamina)}/{F(player.GetMaxStamina())}, carrying {F(player.GetInventory().GetTotalWeight())}/{F(player.GetMaxCarryWeight())}");
                // Prints one line per active meal, with its health, stamina and remaining time.
                foreach (Player.Food food in player.m_foods) args.Context.AddString($"Meal {food.m_item.m_shared.m_name}: health {F(food.m_health)}, stamina {F(food.m_stamina)}, {F(food.m_time)} s left");
                foreach (StatusEffect effect in player.GetSEMan().m_effects) args.Context.AddString("Effect " + effect.name);
            });
            new Terminal.ConsoleCommand("power", "[name] - attune a guardian power at its stone (GP_Eikthyr, GP_TheElder, GP_Bonemass, GP_Moder)", args =>
            {
                // The power is set only when a name is given; without one the current power is
                // activated.
                if (args.Length > 1) Player.m_localPlayer.SetGuardianPower(args[1]);
                // Reports whether StartGuardianPower returned true.
                args.Context.AddString(Player.m_localPlayer.StartGuardianPower() ? "Power activated" : "Power not activated");
            });
            new Terminal.ConsoleCommand("rightclick", "[item] - right-click the item (prefab name) in the inventory window (Alt: key LeftAlt down first)", args =>
            {
                ItemDrop.ItemData item = Held(args);
                if (item == null) { args.Context.AddString("No such item"); return; }
                // The inventory window is opened without a container if it is hidden, because the
                // right-click goes through its player grid.
                if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
                InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos);
            });
            new Terminal.ConsoleCommand("popup", "[yes|no] - show the popup in front of the game, or answer it", args =>
            {
                // Only the popup on top of the stack is considered, and only a yes/no popup; any
                // other kind counts as no popup.
                if (UnifiedPopup.s_popups.Count == 0 || !(UnifiedPopup.s_popups.Peek() is YesNoPopup popup)) { args.Context.AddString("No popup"); return; }
                // Any word other than "yes" runs the no action.
                if (args.Length > 1) (args[1] == "yes" ? popup.m_yes : popup.m_no)();
                else args.Context.AddString(popup.m_header + ": " + popup.m_text);
            });
            new Terminal.ConsoleCommand("skill", "[skill] - a skill's level and XP towards the next (its name as the skills window shows it)", args =>
            {
                Skills skills = Player.m_localPlayer.GetSkills();
                // Finds the skill with the same matching as raiseskill: enum name or spaceless
                // localized name.
                Skills.SkillDef def = skills.m_skills.FirstOrDefault(d => args.Length > 1 && (Localization.instance.Localize("$skill_" + d.m_skill.ToString().ToLower()).Replace(" ", "") == args[1] || d.m_skill.ToString() == args[1]));
                if (def == null) { args.Context.AddString("No skill " + (args.Length > 1 ? args[1] : "")); return; }
                Skills.Skill skill = skills.GetSkill(def.m_skill);
                // Shows the XP gathered towards the next level against what that level requires,
                // each with up to three decimals.
                args.Context.AddString($"{args[1]} level {skill.m_level}, XP {skill.m_accumulator.ToString("0.###", CultureInfo.InvariantCulture)} / {skill.GetNextLevelRequirement().ToString("0.###", CultureInfo.InvariantCulture)}");
            });
            new Terminal.ConsoleCommand("creature", "[prefab] - the nearest creature of that prefab: level, health, tame and fed", args =>
            {
                // Picks the nearest character whose prefab name matches exactly. Without an
                // argument nothing matches and the reply is "No creature".
                Character creature = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => args.Length > 1 && Utils.GetPrefabName(c.gameObject) == args[1])
                    .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
                if (creature == null) { args.Context.AddString("No " + (args.Length > 1 ? args[1] : "creature")); return; }
                Tameable tame = creature.GetComponent<Tameable>();
                string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
                // The tame and fed parts appear only for creatures that have a Tameable component.
                args.Context.AddString($"{args[1]} level {creature.GetLevel()}, health {F(creature.GetHealth())}/{F(creature.GetMaxHealth())}" +
                    (tame ? $", {(tame.IsTamed() ? "tame" : "wild")}, {(tame.IsHungry() ? "hungry" : "fed")}" : "") + $", {F(Vector3.Distance(creature.transform.position, Player.m_localPlayer.transform.position))} m away");
            });
            new Terminal.ConsoleCommand("craft", "[item] - choose the recipe of the item (prefab name) and press Craft (Ctrl: key LeftControl down first)", args =>
            {
                // The first recipe whose item prefab has that name is taken, so when several
                // recipes make the same item, only the first is ever used.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => args.Length > 1 && r.m_item && r.m_item.name == args[1]);
                if (!recipe) { args.Context.AddString("No recipe for " + (args.Length > 1 ? args[1] : "")); return; }
                // The inventory window is opened without a container if it is hidden, because
                // selecting a recipe and pressing Craft both go through it.
                if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
                InventoryGui.instance.SelectRecipe(recipe);
                InventoryGui.instance.OnCraftPressed();
                // A craft timer of zero or more is taken to mean crafting started; the batch count
                // is read from m_multiCraftAmount.
                args.Context.AddString(InventoryGui.instance.m_craftTimer >= 0f ? $"Crafting {InventoryGui.instance.m_multiCraftAmount} batch(es)" : "Not crafted");
            });
            new Terminal.ConsoleCommand("learn", "[name] - the player learns a recipe or piece (as the game names it, e.g. $piece_sapling_carrot); with none, all of them", args =>
            {
                // Collects the shared names of all recipe items and the names of all piece
                // prefabs, the form in which they are added to the known set.
                IEnumerable<string> names = ObjectDB.instance.m_recipes.Where(r => r.m_item).Select(r => r.m_item.m_itemData.m_shared.m_name)
                    .Concat(ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Piece>()).Where(p => p).Select(p => p.m_name));
                // A single given name is added as typed, without checking that any recipe or piece
                // has that name.
                foreach (string name in args.Length > 1 ? new[] { args[1] } : names) Player.m_localPlayer.m_knownRecipes.Add(name);
                args.Context.AddString($"{Player.m_localPlayer.m_knownRecipes.Count} recipes and pieces known");
            });
            new Terminal.ConsoleCommand("die", "- the player dies: a grave, then the wait to respawn", args => Player.m_localPlayer.OnDeath());
            new Terminal.ConsoleCommand("hit", "[damage] - hit the nearest piece, boat or rock (each of its sections)", Hit);
            new Terminal.ConsoleCommand("board", "- step aboard the nearest boat", args => Player.m_localPlayer.transform.position = Nearest<Ship>().transform.position + Vector3.up);
            new Terminal.ConsoleCommand("raid", "[name] - start a raid around the player", args => RandEventSystem.instance.SetRandomEvent(
                new RandomEvent { m_name = args.Length > 1 ? args[1] : "army", m_startMessage = "A raid is coming" }, Player.m_localPlayer.transform.position));
            // The ping is placed at a fixed height of 32 m over the given x and z, which default
            // to 0.
            new Terminal.ConsoleCommand("ping", "[x] [z] - ping a point on the map", args => Chat.instance.SendPing(new Vector3(args.TryParameterFloat(1, 0f), 32f, args.TryParameterFloat(2, 0f))));
            new Terminal.ConsoleCommand("mapclick", "[x] [z] [shift 0|1] - open the large map and click the world point x,z on it, Shift held by default", MapClick);
            new Terminal.ConsoleCommand("terrain", "- load the terrain under the player: a 64 m ground patch with its collider", args =>
            {
                // The patch is put on the "terrain" layer, so code that looks for ground by layer
                // can find it.
                var ground = new GameObject("Terrain", typeof(MeshCollider), typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
                Vector3 at = Player.m_localPlayer.transform.position;
                // Height comes from ZoneSystem's ground height at the player's x and z.
                ground.transform.position = new Vector3(at.x, ZoneSystem.instance.GetGroundHeight(at), at.z);
                ground.GetComponent<Heightmap>().m_collider = ground.GetComponent<MeshCollider>();
                // The mesh has bounds only (64 m square, flat) and no vertices.
                ground.GetComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(64f, 0f, 64f)) };
            });
            new Terminal.ConsoleCommand("esc", "- press Esc (the pause menu opens or closes) and list the menu's entries", args =>
            {
                // Escape is held for 0.1 s and then released, so the key press and release fall on
                // different frames.
                Input.SetKey(KeyCode.Escape, true);
                GameHost.Run(0.1f);
                Input.SetKey(KeyCode.Escape, false);
                // The extra 0.3 s gives the menu time to open or close before its state is read.
                GameHost.Run(0.3f);
                // Every entry is expected to have a legacy Text child, because its text is read
                // without a check.
                args.Context.AddString((Menu.IsVisible() ? "Menu: " : "Menu closed: ") + string.Join(", ", MenuEntries().Select(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text)));
            });
            new Terminal.ConsoleCommand("menu", "[label] - click the pause menu entry with that label", args =>
                MenuEntries().FirstOrDefault(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == Rest(args))?.Press());
        }

        /// <summary>
        /// GetComponentsInChildren skips inactive objects by default, so hidden menu entries are
        /// not included.
        /// </summary>
        private static IEnumerable<UnityEngine.UI.Button> MenuEntries() => Menu.instance.menuEntriesParent.GetComponentsInChildren<UnityEngine.UI.Button>();

        /// <summary>
        /// Deals one hit of generic damage (50 by default) to whichever of four damageable kinds is
        /// closest to the player.
        /// </summary>
        private static void Hit(Terminal.ConsoleEventArgs args)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = args.TryParameterFloat(1, 50f) } };
            // Each Nearest call may return null when that kind is absent, and the Where drops
            // those before the closest one is picked.
            Component target = new Component[] { Nearest<WearNTear>(), Nearest<Destructible>(), Nearest<MineRock5>(), Nearest<MineRock>() }.Where(c => c)
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
            string name = target ? Utils.GetPrefabName(target.gameObject) : null;
            if (target is WearNTear wear) wear.Damage(hit);
            // The RPC handlers are called directly with sender 0.
            if (target is Destructible destructible) destructible.RPC_Damage(0L, hit);
            // MineRock5 and MineRock get the same hit on every area, so the whole object is
            // struck, not one section.
            if (target is MineRock5 rock5) for (int i = 0; i < rock5.m_hitAreas.Count; i++) rock5.DamageArea(i, hit);
            if (target is MineRock rock) for (int i = 0; i < rock.m_hitAreas.Length; i++) rock.RPC_Hit(0L, hit, i);
            // Reports the hit's total damage, e.g. "Hit rock1 for 50" with the default.
            args.Context.AddString(name != null ? $"Hit {name} for {hit.GetTotalDamage()}" : "Nothing to hit");
        }

        /// <summary>
        /// Converts world x and z to a screen point on the large map, holds Shift by default, and
        /// runs a left-click with frames in between.
        /// </summary>
        private static void MapClick(Terminal.ConsoleEventArgs args)
        {
            Minimap map = Minimap.instance;
            map.SetMapMode(Minimap.MapMode.Large);
            Vector3 center = map.m_mapImageLarge.transform.position;
            // Screen point = map image centre + (world − map centre) / zoom. For example, image
            // centre (500,400), map centre (0,0), zoom 2 and x 100, z −50 give (550,375).
            ZInput.pointerPosition = new Vector2(center.x + (args.TryParameterFloat(1, 0f) - map.m_mapCenter.x) / map.m_largeZoom, center.y + (args.TryParameterFloat(2, 0f) - map.m_mapCenter.z) / map.m_largeZoom);
            // Shift is held unless the third argument is something other than 1, e.g. "mapclick 10
            // 20 0" clicks without it.
            Input.SetKey(KeyCode.LeftShift, args.TryParameterInt(3, 1) == 1);
            // Frames run before the mouse-down and between the down and the up, so each event
            // lands on its own frame.
            GameHost.Run(0.04f);
            map.OnMapLeftDown();
            GameHost.Run(0.04f);
            map.OnMapLeftUp();
            // Shift is released afterwards so it does not stay held for later commands.
            Input.SetKey(KeyCode.LeftShift, false);
            args.Context.AddString("Map " + map.m_mode);
        }

        /// <summary>
        /// Without a row, the panel's list is refreshed and printed with rows numbered from 1. With
        /// a row, that row's button is clicked and the detail texts are printed.
        /// </summary>
        private static void OpenAchievements(Terminal.ConsoleEventArgs args)
        {
            AchievementsGui gui = InventoryGui.instance.m_achievementsPanel;
            if (args.Length < 2)
            {
                // Refreshes the list so the numbering matches what the panel shows now.
                InventoryGui.instance.UpdateAchievementsList();
                for (int i = 0; i < gui.m_achievementsList.Count; i++)
                    args.Context.AddString($"{i + 1}. " + string.Join(" - ", gui.m_achievementsList[i].GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text)));
                return;
            }
            // The typed row counts from 1 and is converted to an index from 0. A row of 0 or an
            // unreadable one becomes −1 and is rejected.
            int row = args.TryParameterInt(1, 0) - 1;
            // The row branch does not refresh the list, so an earlier plain "achievements" call
            // must have built it.
            if (row < 0 || row >= gui.m_achievementsList.Count) { args.Context.AddString("No such row; 'achievements' lists them."); return; }
            gui.m_achievementsList[row].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            // Only detail texts that are not empty are printed.
            foreach (TMPro.TMP_Text text in gui.m_achievementDetails.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.text.Length > 0))
                args.Context.AddString(text.text);
        }

        /// <summary>
        /// Returns the first inventory stack whose drop prefab name matches the argument exactly,
        /// or null when there is no argument or no match.
        /// </summary>
        private static ItemDrop.ItemData Held(Terminal.ConsoleEventArgs args) =>
            Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => args.Length > 1 && i.m_dropPrefab && i.m_dropPrefab.name == args[1]);

        /// <summary>
        /// Scans the whole scene on every call and returns the object closest to the player, or
        /// null when there is none.
        /// </summary>
        private static T Nearest<T>() where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();

        /// <summary>
        /// Instantiates a piece prefab in front of the player, sets its creator and reports where
        /// it landed.
        /// </summary>
        private static void Place(Terminal.ConsoleEventArgs args)
        {
            GameObject prefab = args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
            // Only prefabs with a Piece component are accepted, because the creator is set on that
            // component.
            if (prefab == null || !prefab.GetComponent<Piece>()) { args.Context.AddString("Missing piece " + (args.Length > 1 ? args[1] : "")); return; }
            Transform player = Player.m_localPlayer.transform;
            // The piece goes 2 m ahead by default, without any rotation.
            GameObject go = Object.Instantiate(prefab, player.position + player.forward * args.TryParameterFloat(2, 2f), Quaternion.identity);
            // The creator id is parsed with long.Parse, so it must be a number; without it the
            // local player's id is used.
            go.GetComponent<Piece>().SetCreator(args.Length > 3 ? long.Parse(args[3]) : Player.m_localPlayer.GetPlayerID());
            // A placed ward is enabled at once.
            if (go.GetComponent<PrivateArea>() is PrivateArea ward) ward.SetEnabled(true);
            args.Context.AddString($"Placed {Utils.GetPrefabName(go)} at {go.transform.position}");
        }

        /// <summary>
        /// Works on the nearest container: it sets the privacy or adds items, then lists the
        /// contents.
        /// </summary>
        private static void Chest(Terminal.ConsoleEventArgs args)
        {
            Container chest = Nearest<Container>();
            if (chest == null) { args.Context.AddString("No chest"); return; }
            // Only the exact words "private" and "public" change the privacy; any other first
            // argument is tried as an item prefab.
            if (args.Length > 1 && (args[1] == "private" || args[1] == "public")) chest.m_privacy = args[1] == "private" ? Container.PrivacySetting.Private : Container.PrivacySetting.Public;
            else if (args.Length > 1 && ObjectDB.instance.GetItemPrefab(args[1]) is GameObject item) chest.GetInventory().AddItem(item, args.TryParameterInt(2, 1));
            string items = string.Join(", ", chest.GetInventory().GetAllItems().Select(i => $"{Utils.GetPrefabName(i.m_dropPrefab)} x{i.m_stack}"));
            // The listing shows the privacy and the owner of the chest's ZDO as well as the
            // contents.
            args.Context.AddString($"{Utils.GetPrefabName(chest.gameObject)} ({chest.m_privacy}, owner {chest.m_nview.GetZDO().GetOwner()}): {items}");
        }

        private static void Use(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i => args.Length > 1 && i.m_dropPrefab && i.m_dropPrefab.name == args[1]);
            if (item == null) { args.Context.AddString("No such item"); return; }
            // The third argument to UseItem is always false.
            player.UseItem(player.GetInventory(), item, false);
            // The equipped state is reported only for equipable items.
            if (item.IsEquipable()) args.Context.AddString($"{Utils.GetPrefabName(item.m_dropPrefab)} {(item.m_equipped ? "equipped" : "not equipped")}");
        }

        /// <summary>
        /// The piece is looked up first in the build menus of all items that have one, then falls
        /// back to any prefab with a Piece component.
        /// </summary>
        private static void Build(Terminal.ConsoleEventArgs args)
        {
            // Items without a build-piece table are dropped by the Where before their pieces are
            // read.
            Piece piece = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces).Where(t => t)
                .SelectMany(t => t.m_pieces).Where(p => args.Length > 1 && p.name == args[1]).Select(p => p.GetComponent<Piece>()).FirstOrDefault()
                ?? (args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1])?.GetComponent<Piece>() : null);
            if (!piece) { args.Context.AddString("No tool builds " + (args.Length > 1 ? args[1] : "")); return; }
            Transform player = Player.m_localPlayer.transform;
            // The point is the player's position plus the distance forward (default 2 m) and the
            // height up (default 0). For example, "build x 3 1" is 3 m ahead and 1 m up.
            Vector3 at = player.position + player.forward * args.TryParameterFloat(2, 2f) + Vector3.up * args.TryParameterFloat(3, 0f);
            // Build is given the player's own rotation. A false result is reported as missing
            // resources.
            args.Context.AddString(Player.m_localPlayer.Build(piece, at, player.rotation) ? $"Built {piece.name} at {at}" : "Missing resources for " + piece.name);
        }

        /// <summary>
        /// Returns everything after the command word, trimmed, e.g. "click Start game" gives "Start
        /// game"; the command alone gives "".
        /// </summary>
        private static string Rest(Terminal.ConsoleEventArgs args) => args.FullLine.Length > args[0].Length ? args.FullLine.Substring(args[0].Length).Trim() : "";

        private static void Spawn(Terminal.ConsoleEventArgs args)
        {
            // The prefab is looked up in ZNetScene by its exact name.
            GameObject prefab = args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (prefab == null) { args.Context.AddString("Missing object " + (args.Length > 1 ? args[1] : "")); return; }
            // The amount affects only item drops, where it becomes the stack size; any other
            // prefab spawns a single instance.
            int amount = args.TryParameterInt(2, 1);
            Transform player = Player.m_localPlayer.transform;
            // Spawned 2 m ahead by default and 1 m up.
            Vector3 at = player.position + player.forward * args.TryParameterFloat(3, 2f) + Vector3.up;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            // Save follows the stack change, so the new size is stored with the item's data and
            // not only set on the component.
            if (go.GetComponent<ItemDrop>() is ItemDrop drop) { drop.m_itemData.m_stack = amount; drop.Save(); }
            args.Context.AddString($"Spawned {Utils.GetPrefabName(go)} at {at}");
        }
    }
}
