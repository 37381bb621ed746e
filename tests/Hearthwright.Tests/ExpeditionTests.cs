// Expedition rules (stacks, carry weight, food, stamina, building) and passive
// guardian powers.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class ExpeditionTests : HearthwrightTest
{
    [Fact]
    public void StacksHoldAHundredTimesMoreAndStoredStacksKeepTheirSizeWhenTheMultiplierDrops()
    {
        var plugin = Load();
        Game.instance.SpawnPlayer(Player.transform.position);
        // The stack cap is 5000 at the default multiplier and drops to 50 when the multiplier is
        // 1, a factor of 100.
        Assert.Equal(5000, Item("Wood").m_itemData.m_shared.m_maxStackSize);
        Container chest = Build<Container>("piece_chest_wood", new Vector3(4f, 32f, 0f));
        Put(chest.GetInventory(), "Wood", 300);
        Setting(plugin, "Expedition", "Stack size multiplier", 1);
        Assert.Equal(50, Item("Wood").m_itemData.m_shared.m_maxStackSize);
        ZDO stored = chest.GetComponent<ZNetView>().GetZDO();
        // The chest is destroyed and rebuilt from its saved ZDO, so its stack is loaded after the
        // multiplier change.
        Object.Destroy(chest.gameObject);
        chest = ZNetScene.instance.CreateObject(stored).GetComponent<Container>();
        // The loaded stack keeps all 300 even though it exceeds the new cap of 50.
        Assert.Equal(300, chest.GetInventory().GetAllItems().Single().m_stack);
    }

    [Fact]
    public void TheExpeditionCarriesMoreKeepsFullFoodRecoversStaminaAtOnceAndBuildsWithoutStamina()
    {
        Load();
        // The expected carry limit adds the player's total skill to a base of 450.
        Assert.Equal(450f + Player.GetSkills().GetTotalSkill(), Player.GetMaxCarryWeight());

        Put(Player.GetInventory(), "Carrot", 1);
        Assert.True(Player.EatFood(Player.GetInventory().GetAllItems().Single()));
        // The food's remaining time is cut, yet it should still give its full value.
        Player.m_foods[0].m_time = 450f;
        Player.m_stamina = 50f;
        Player.UseStamina(10f);
        // Of the 10 stamina spent only 9 is taken, leaving 41.
        Assert.Equal(41f, Player.m_stamina, 3);
        GameHost.Run(0.5f);
        Assert.Equal(10f, Player.m_foods[0].m_health);
        // Half a second later the food is back at its full 10 health and stamina has recovered to
        // 66.
        Assert.Equal(66f, Player.m_stamina, 0);

        Put(Player.GetInventory(), "Wood", 2);
        // Building a beam leaves stamina at 66.
        Assert.True(Build<Piece>("wood_beam", new Vector3(3f, 32f, 0f)));
        Assert.Equal(66f, Player.m_stamina, 0);
        // Carrying 600 stone for a second does not lower stamina either.
        Put(Player.GetInventory(), "Stone", 600);
        GameHost.Run(1f);
        Assert.Equal(66f, Player.m_stamina, 0);
    }

    /// <summary>
    /// Lists the plugin's passive power effects by name, sorted so that comparisons do not depend
    /// on the order they were added.
    /// </summary>
    private static string[] Passives(Player player) =>
        player.GetSEMan().m_effects.Select(e => e.name).Where(n => n.StartsWith("RFH_Passive_")).OrderBy(n => n).ToArray();

    [Fact]
    public void EveryAttunedGuardianPowerStaysOnAsAPassiveWithItsModifiers()
    {
        var plugin = Load();
        Player.SetGuardianPower("GP_Eikthyr");
        Player.SetGuardianPower("GP_Moder");
        Assert.Equal(new[] { "RFH_Passive_GP_Eikthyr", "RFH_Passive_GP_Moder" }, Passives(Player));
        // With passives on, the power cannot be activated.
        Assert.False(Player.StartGuardianPower());
        var moder = (SE_Stats)Player.GetSEMan().m_effects.Single(e => e.name == "RFH_Passive_GP_Moder");
        Assert.Equal(StatusEffect.StatusAttribute.TailWind, moder.m_attributes);
        // Moder's passive adds 100 to the base carry limit of 450.
        Assert.Equal(550f + Player.GetSkills().GetTotalSkill(), Player.GetMaxCarryWeight());
        var eikthyr = (SE_Stats)Player.GetSEMan().m_effects.Single(e => e.name == "RFH_Passive_GP_Eikthyr");
        Assert.Equal(-0.15f, eikthyr.m_runStaminaDrainModifier, 4);

        // Effects are cleared and the player respawned to show that the passives are applied again
        // on spawn.
        Player.GetSEMan().m_effects.Clear();
        Game.instance.SpawnPlayer(Player.transform.position);
        Assert.Equal(2, Passives(Player).Length);
        Setting(plugin, "Guardian powers", "Passive powers", false);
        Game.instance.SpawnPlayer(Player.transform.position);
        Assert.Empty(Passives(Player));
        // With passives off none are applied, and the power can be activated again.
        Assert.True(Player.StartGuardianPower());
    }
}
