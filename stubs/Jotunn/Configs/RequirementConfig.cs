// Stand-in for the library's requirement settings: an item by prefab name and how many of it.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>
        /// The item is looked up at once, giving null when it is unknown, whereas Jotunn hands out
        /// a mock reference resolved later.
        /// </summary>
        public Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount,
            m_amountPerLevel = AmountPerLevel,
            m_recover = Recover,
        };
    }
}
