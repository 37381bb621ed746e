// Stand-in prefabs for livestock: the boar (a tameable animal that eats carrots, breeds piglets and
// drops meat and leather), its piglet that grows up, the hen that lays eggs, the egg that hatches a
// chick and the chick that grows into a hen; the butcher knife. Carrots (StandInGame.Farming.cs)
// are a meal for players too.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> AnimalPrefabs()
    {
        GameObject carrot = ZNetScene.instance.GetPrefab("Carrot");
        ItemDrop.ItemData.SharedData meal = carrot.GetComponent<ItemDrop>().m_itemData.m_shared;
        meal.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        meal.m_food = 10f;
        meal.m_foodStamina = 30f;
        meal.m_foodBurnTime = 900f;
        GameObject meat = Item("RawMeat", "$item_meat_raw", 50);
        yield return meat;
        GameObject knife = Item("KnifeButcher", "$item_knife_butcher", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        knife.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 8f;
        yield return knife;

        GameObject boar = Livestock("Boar", 30f, carrot);
        GameObject piglet = Livestock("Boar_piglet", 10f, carrot);
        piglet.AddComponent<Growup>().m_grownPrefab = boar;
        boar.AddComponent<Procreation>().m_offspring = piglet;
        var drops = boar.AddComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 2, m_amountMax = 2 });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("LeatherScraps"), m_amountMin = 1, m_amountMax = 1 });
        yield return boar;
        yield return piglet;

        GameObject hen = Livestock("Hen", 10f, carrot);
        GameObject chick = Livestock("Chicken", 5f, carrot);
        chick.AddComponent<Growup>().m_grownPrefab = hen;
        GameObject egg = Item("ChickenEgg", "$item_chicken_egg", 20);
        egg.AddComponent<EggGrow>().m_grownPrefab = chick;
        hen.AddComponent<Procreation>().m_offspring = egg;
        yield return hen;
        yield return chick;
        yield return egg;
    }

    /// <summary>A tameable animal that eats the food; its health is per level.</summary>
    private static GameObject Livestock(string name, float health, GameObject food)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI), typeof(Tameable));
        var animal = go.GetComponent<Humanoid>();
        animal.m_name = name;
        animal.m_health = health;
        animal.m_faction = Character.Faction.AnimalsVeg;
        go.GetComponent<MonsterAI>().m_consumeItems.Add(food.GetComponent<ItemDrop>());
        go.GetComponent<CapsuleCollider>().center = Vector3.up * 0.5f;
        return go;
    }
}
