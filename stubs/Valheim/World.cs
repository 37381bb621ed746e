// Stand-in for the game's world data: its name and whether cheats were used in it; and the global
// keys, the world modifiers that ZoneSystem holds.
public class World
{
    public string m_name;
    public bool m_cheated;
    public World(string name) { m_name = name; }
}

public enum GlobalKeys { NoMap, PlayerDamage, EnemyDamage, ResourceRate, NoPortals, NoBossPortals, NoWorkbench = 24, NoBuildCost = 25 }
