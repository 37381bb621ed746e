// Stand-in for the player's stamina and meals: an action spends stamina on the player's owner, and
// eating a food starts its benefit (the fading is Player.UpdateFood in Creatures.cs).
public partial class Player
{
    public void UseStamina(float v)
    {
        if (m_nview && m_nview.IsOwner()) RPC_UseStamina(ZNet.GetUID(), v);
    }

    /// <summary>Eats one of the food: its benefit lasts its burn time; the same food cannot be eaten twice at once.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f || m_foods.Exists(f => f.m_item.m_shared.m_name == item.m_shared.m_name)) return false;
        m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        return true;
    }
}
