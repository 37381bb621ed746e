// Stand-in for the game's ZDO connections: a ZDO can point at another (a portal at its twin).
public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

public partial class ZDO
{
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => GetZDOID("connection_" + type);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => Set("connection_" + type, target);
}
