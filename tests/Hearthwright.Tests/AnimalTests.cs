// 007-J25..J27: Animal Handling (meals, taming, growth, breeding), the feeding trough, and tame
// health and damage by rank.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class AnimalTests : HearthwrightTest
{
    private const string Handling = "tallatix.hearthwright.animalhandling";

    private static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

    private static Tameable Tame(string prefab, Vector3 at)
    {
        var animal = Spawn<Tameable>(prefab, at);
        animal.Tame();
        return animal;
    }

    private static int Rank(Component animal) => animal.GetComponent<ZNetView>().GetZDO().GetInt("rfh.handler.rank");

    [Fact]
    public void ATameAnimalEatsFromTheTroughWhichRestocksFromTheNearestChestAndItsBuilderTrains()
    {
        Load();
        Container trough = Build<Container>("RFH_FeedTrough", new Vector3(4f, 32f, 0f));
        Container chest = Build<Container>("piece_chest_wood", new Vector3(12f, 32f, 0f));
        Put(chest.GetInventory(), "Carrot", 10);
        Tameable boar = Tame("Boar", new Vector3(5f, 32f, 3f));
        GameHost.Run(3f);
        Assert.Equal(5, Count(chest.GetInventory(), "Carrot"));
        Assert.Equal(4, Count(trough.GetInventory(), "Carrot"));
        Assert.False(boar.IsHungry());
        Assert.Equal(1, Rank(boar));
        Assert.True(Record(Handling).m_accumulator > 0f);
    }

    [Fact]
    public void AGroundMealStampsTheFeedersRankWhichRaisesTheTamesHealthAndDamage()
    {
        Load();
        Level(Handling, 50);
        Tameable boar = Tame("Boar", new Vector3(2f, 32f, 2f));
        Spawn<ItemDrop>("Carrot", new Vector3(2.5f, 32f, 2f));
        GameHost.Run(3f);
        Assert.Equal(50, Rank(boar));
        Assert.True(Record(Handling).m_accumulator > 0f);
        Assert.Equal(37.5f, boar.GetComponent<Character>().GetMaxHealth());

        Humanoid wild = Spawn<Humanoid>("Boar", new Vector3(2f, 32f, 3.5f));
        var attack = new Attack { m_character = boar.GetComponent<Humanoid>(), m_weapon = Item("KnifeButcher").m_itemData };
        attack.DoMeleeAttack();
        Assert.Equal(30f - 8f * 1.125f, wild.GetHealth());
    }
}
