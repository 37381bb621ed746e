// Stand-in prefabs for mining and wood cutting: an antler pickaxe and a stone axe, the ore that the
// copper deposit's sections drop (the deposit is in StandInGame.World.cs), and a beech that falls
// as a log (which hits what it lands on and breaks into wood) and leaves a stump.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> ResourcePrefabs()
    {
        GameObject pickaxe = Item("PickaxeAntler", "$item_pickaxe_antler", 1, ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        ItemDrop.ItemData.SharedData pick = pickaxe.GetComponent<ItemDrop>().m_itemData.m_shared;
        pick.m_skillType = Skills.SkillType.Pickaxes;
        pick.m_damages.m_pickaxe = 20f;
        pick.m_toolTier = 2;
        yield return pickaxe;
        GameObject axe = Item("AxeStone", "$item_axe_stone", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        ItemDrop.ItemData.SharedData chop = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
        chop.m_skillType = Skills.SkillType.Axes;
        chop.m_damages.m_chop = 15f;
        chop.m_toolTier = 1;
        yield return axe;

        ZNetScene.instance.GetPrefab("MineRock_Copper").GetComponent<MineRock5>().m_dropItems = Drops(ZNetScene.instance.GetPrefab("CopperOre"), 1);

        GameObject wood = ZNetScene.instance.GetPrefab("Wood");
        GameObject stump = Prefab("Beech_Stub", typeof(ZNetView), typeof(BoxCollider), typeof(Destructible), typeof(DropOnDestroyed));
        stump.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(wood, 1);
        yield return stump;
        GameObject log = Prefab("Beech_log", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(TreeLog), typeof(ImpactEffect));
        log.GetComponent<TreeLog>().m_dropWhenDestroyed = Drops(wood, 3);
        log.GetComponent<ImpactEffect>().m_damages.m_blunt = 10f;
        yield return log;
        GameObject tree = Prefab("Beech1", typeof(ZNetView), typeof(BoxCollider), typeof(TreeBase));
        tree.GetComponent<BoxCollider>().size = new Vector3(1f, 8f, 1f);
        tree.GetComponent<BoxCollider>().center = Vector3.up * 4f;
        var trunk = tree.GetComponent<TreeBase>();
        trunk.m_health = 60f;
        trunk.m_dropWhenDestroyed = Drops(wood, 2);
        trunk.m_logPrefab = log;
        trunk.m_stubPrefab = stump;
        yield return tree;
    }

    /// <summary>A drop table that drops the item, that many at a time.</summary>
    private static DropTable Drops(GameObject item, int stack) =>
        new DropTable { m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = item, m_stackMin = stack, m_stackMax = stack, m_weight = 1f } } };
}
