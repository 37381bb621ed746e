// Stand-in for the game's version numbers: the game version and the versions of its network
// protocol and save data.
public static class Version
{
    public static int m_networkVersion = 1;
    public static int m_playerVersion = 1;
    public static int m_worldVersion = 1;
    public static int m_itemDataVersion = 1;
    public static int m_playerDataVersion = 1;

    public static string GetVersionString(bool includeBuild = false) => includeBuild ? "0.1.0 (stand-in)" : "0.1.0";
}
