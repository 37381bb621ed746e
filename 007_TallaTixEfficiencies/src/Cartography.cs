/*
 * Adds a custom exploration skill that may widen the map reveal radius on a random roll, earns
 * experience from newly revealed fog pixels, and can broadcast those pixels to other players.
 * Configure must run first, because it sets the legacy flag and the share setting. The Skills
 * patches then make the skill valid and defined, unless another plugin with the checked id is
 * loaded. The Travel patch on Minimap.Explore resets a counter in its prefix and sends each
 * per-pixel explore call through RecordPixel to collect pixel indexes. Its postfix grants
 * experience and may send a routed RPC, which Receive validates before revealing the pixels as
 * shared exploration.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TallaTix.Blacksmithing;
using UnityEngine;
using static TallaTix.Efficiencies.Gathering;
using static Skills;

namespace TallaTix.Efficiencies;

internal static class Cartography
{
    private const SkillType Skill = (SkillType)1337;
    private const string ShareRpc = "SolroTo.ShareExploration";
    /// <summary>
    /// Upper bound on pixels recorded per Explore call and accepted per packet. Extra discoveries
    /// still count for experience but are not sent.
    /// </summary>
    private const int MaxCells = 128;
    /// <summary>
    /// Filled by RecordPixel with flat indexes y * textureSize + x. Only the first count entries,
    /// capped at MaxCells, belong to the current call.
    /// </summary>
    private static readonly int[] discoveries = new int[MaxCells];
    /// <summary>
    /// Time of the last accepted packet for each sender id, used to drop packets that arrive within
    /// 8 seconds of it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, float> receivedAt = new();
    /// <summary>
    /// Open delegates bound by reflection to the Minimap overloads that take pixel coordinates. The
    /// map instance is passed as the first argument.
    /// </summary>
    private static readonly Func<Minimap, int, int, bool> explore = PixelMethod("Explore");
    private static readonly Func<Minimap, int, int, bool> exploreShared = PixelMethod("ExploreOthers");
    private static readonly AccessTools.FieldRef<Minimap, Texture2D> fog =
        AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
    private static readonly AccessTools.FieldRef<Minimap, bool> ready =
        AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
    private static ConfigEntry<bool> share;
    /// <summary>
    /// legacy switches off all skill behaviour here. tracking is true only between a qualifying
    /// Travel prefix and its postfix or finalizer.
    /// </summary>
    private static bool legacy, tracking;
    /// <summary>
    /// explorer, lastMap and lastCell together skip the radius roll while the same player stays in
    /// the same map cell.
    /// </summary>
    private static Player explorer;
    private static Minimap lastMap;
    private static Vector2Int lastCell;
    private static int count;
    /// <summary>
    /// Unscaled time before which no new share is tried. It is moved 10 seconds ahead whenever a
    /// share is considered, even if the chance roll then fails.
    /// </summary>
    private static float nextShare;

    private static Func<Minimap, int, int, bool> PixelMethod(string name)
    {
        return AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(
            AccessTools.Method(typeof(Minimap), name, new[] { typeof(int), typeof(int) }));
    }

    internal static void Configure(ConfigFile config)
    {
        // When a plugin with this id is loaded, skill registration, experience, the radius boost
        // and sharing are all turned off.
        legacy = BepInEx.Bootstrap.Chainloader.PluginInfos
            .ContainsKey("advize.CartographySkill");
        share = config.Bind("Cartography", "Share discoveries", true,
            "Send and accept recent terrain discoveries with other players in this world.");
        if (!legacy)
            LocalizationManager.Instance.GetLocalization()
                .AddTranslation("English", "skill_1337", "Cartography");
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
    private static class SavedSkill
    {
        /// <summary>
        /// Forces IsSkillValid to report true for the custom skill type.
        /// </summary>
        private static void Postfix(SkillType type, ref bool __result)
        {
            if (type == Skill && !legacy) __result = true;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.Awake))]
    private static class SkillDefinition
    {
        private static void Postfix(Skills __instance)
        {
            if (legacy) return;
            // Skipped when a definition for the skill already exists, so repeated Awake calls add
            // no duplicates.
            if (__instance.m_skills.Exists(entry => entry.m_skill == Skill)) return;
            __instance.m_skills.Add(new SkillDef
            {
                m_skill = Skill,
                m_increseStep = 1f,
                m_description =
                    "Explore new terrain to reveal wider areas and share discoveries. Scout outdoor high ground for better reveal odds.",
            });
        }
    }

    /// <summary>
    /// Raises the skill to at least level 1 and takes its icon from the first of the two item
    /// prefabs that exists. If neither exists, the icon stays unchanged.
    /// </summary>
    internal static void Spawn(Player player)
    {
        if (legacy) return;
        var record = skillRecord(player.GetSkills(), Skill);
        record.m_level = Mathf.Max(1f, record.m_level);
        var icon = ObjectDB.instance.GetItemPrefab("VegvisirShard")
                   ?? ObjectDB.instance.GetItemPrefab("Feathers");
        if (icon) record.m_info.m_icon = icon.GetComponent<ItemDrop>().m_itemData.GetIcon();
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(Vector3), typeof(float))]
    private static class Travel
    {
        private static void Prefix(Minimap __instance, Vector3 p, ref float radius)
        {
            count = 0;
            Player player = Player.m_localPlayer;
            // count is reset before this check, so RecordPixel never adds up across calls.
            // Tracking stays off when the player is missing or dead, maps are disabled, or the
            // minimap has not generated.
            tracking = !legacy && player && !player.IsDead() && !Game.m_noMap && ready(__instance);
            if (!tracking) return;
            // The position is rounded to a map pixel. For example, with pixel size 64, x = 100
            // gives 1.5625, which rounds to cell x 2.
            var cell = new Vector2Int(Mathf.RoundToInt(p.x / __instance.m_pixelSize),
                Mathf.RoundToInt(p.z / __instance.m_pixelSize));
            // With the same map, player and cell as last time, the radius is left unmodified, so
            // standing still cannot keep rolling for a wider reveal.
            if (lastMap == __instance && explorer == player && lastCell == cell) return;
            lastMap = __instance;
            explorer = player;
            lastCell = cell;
            float level = Mathf.Clamp(player.GetSkillLevel(Skill), 0, 100) / 100f;
            // Base chance is 5%, rising to 50% at level 100. For example, level 40 gives .05 + .4
            // * .45 = .23.
            float roll = .05f + level * .45f;
            if (player.IsOnGround() && !player.InInterior() && ZoneSystem.instance)
            {
                float height = p.y - ZoneSystem.instance.m_waterLevel;
                // Grounded and outdoors adds up to 25% more chance, scaling linearly from 40 to
                // 120 units above water level. For example, 80 units above adds .125.
                roll += .25f * Mathf.InverseLerp(40, 120, height);
            }

            // A successful roll scales the radius by 1.25 at level 0, up to 1.5 at level 100.
            if (UnityEngine.Random.value < roll) radius *= 1.25f + level * .25f;
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            // Each call to the (int, int) Explore overload inside Explore(Vector3, float) becomes
            // a static call to RecordPixel. RecordPixel takes the same map, x and y already on the
            // stack.
            var original = AccessTools.Method(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(int), typeof(int) });
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Travel), nameof(RecordPixel));
                }

                yield return instruction;
            }
        }

        private static bool RecordPixel(Minimap map, int x, int y)
        {
            bool changed = explore(map, x, y);
            if (tracking && changed)
            {
                // The index is stored only while the buffer has room, but count keeps rising so
                // experience reflects every changed pixel.
                if (count < MaxCells) discoveries[count] = y * map.m_textureSize + x;
                count++;
            }

            return changed;
        }

        private static void Postfix(Minimap __instance)
        {
            if (!tracking || count == 0) return;
            Player player = Player.m_localPlayer;
            Skill record = skillRecord(player.GetSkills(), Skill);
            // Experience is scaled by count / 32, so 64 new pixels pass a factor of 2 to
            // TrainingXp.
            float xp = ForgeRules.TrainingXp((int)record.m_level,
                requiredXp(record), count / 32f);
            if (xp > 0) player.RaiseSkill(Skill, xp);
            if (!share.Value || Time.unscaledTime < nextShare || !ZNet.instance ||
                ZNet.instance.GetNrOfPlayers() < 2) return;
            nextShare = Time.unscaledTime + 10f;
            // Share chance is 5% at level 0 and 50% at level 100. For example, level 20 gives .05
            // + 20 * .0045 = .14.
            if (UnityEngine.Random.value >= .05f + Mathf.Clamp(record.m_level, 0, 100) * .0045f) return;
            var packet = new ZPackage();
            // Packet layout is an 8-byte world id, a 4-byte texture size, then up to MaxCells
            // 4-byte pixel indexes. Receive checks sizes against this 12-byte header.
            packet.Write(ZNet.instance.GetWorldUID());
            packet.Write(__instance.m_textureSize);
            for (int i = 0, length = Math.Min(count, MaxCells); i < length; i++) packet.Write(discoveries[i]);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ShareRpc, packet);
        }

        /// <summary>
        /// Runs whether or not Explore threw, so tracking never stays set past this call.
        /// </summary>
        private static void Finalizer() => tracking = false;
    }

    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
    private static class Network
    {
        private static void Postfix(ZRoutedRpc __instance)
        {
            // Throttle times and the last-cell cache are reset each time a routed RPC object is
            // constructed, before the handler is registered on it.
            receivedAt.Clear();
            nextShare = 0;
            lastMap = null;
            explorer = null;
            __instance.Register<ZPackage>(ShareRpc, Receive);
        }
    }

    private static void Receive(long sender, ZPackage packet)
    {
        Minimap map = Minimap.instance;
        if (legacy || !share.Value || !Player.m_localPlayer || Game.m_noMap || !map ||
            !ready(map) || !ZNet.instance || sender == ZNet.GetUID() || packet == null) return;
        int size = packet.Size();
        // Rejects packets shorter than a header plus one pixel (16 bytes), longer than MaxCells
        // pixels, or not 4-byte aligned. It also rejects packets from another world or for a map
        // of different resolution; the fields are read in the order the sender wrote them.
        if (size < 16 || size > 12 + 4 * MaxCells || (size - 12) % 4 != 0 ||
            packet.ReadLong() != ZNet.instance.GetWorldUID() ||
            packet.ReadInt() != map.m_textureSize) return;
        // A second packet from the same sender within 8 seconds is dropped. Only packets that pass
        // validation refresh the timestamp.
        if (receivedAt.TryGetValue(sender, out float received) && Time.unscaledTime - received < 8)
            return;
        receivedAt[sender] = Time.unscaledTime;
        bool changed = false;
        for (int offset = 12; offset < size; offset += 4)
        {
            int pixel = packet.ReadInt();
            // Out-of-range indexes are skipped. The long multiply keeps a large texture size from
            // overflowing the bound.
            if (pixel < 0 || pixel >= map.m_textureSize * (long)map.m_textureSize) continue;
            // The index is split back into x = pixel % size and y = pixel / size. For example,
            // size 2048 and pixel 4100 give x 4, y 2.
            changed |= exploreShared(map, pixel % map.m_textureSize, pixel / map.m_textureSize);
        }

        // The fog texture is uploaded again only when at least one shared pixel changed it.
        if (changed) fog(map).Apply();
    }
}
