// Stand-in for the game's ZDO key table: each s_X is the stable hash of "X", so the string key
// "X" and ZDOVars.s_X address the same entry.
public static class ZDOVars
{
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnTime = "spawnTime".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}
