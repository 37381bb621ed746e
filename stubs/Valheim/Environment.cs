// Stand-in for the game's weather: an environment, by name.
public class EnvSetup
{
    public string m_name = "Clear";
}
