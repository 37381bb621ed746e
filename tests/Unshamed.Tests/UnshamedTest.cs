// Loads the plugin as the game does: the mod loader starts it, then a world loads with it in (the
// host's world was loaded before, so it is loaded again). Each test is a fresh game process: the
// plugin's patches and the statics it keeps for a session start over.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Host;
using Unshamed;

public abstract class UnshamedTest : HostTest
{
    protected const string Guid = "Renberex.Unshamed";
    protected readonly StringWriter Out = new StringWriter();
    private readonly TextWriter m_stdout = System.Console.Out;
    protected BaseUnityPlugin Plugin;

    protected UnshamedTest() => System.Console.SetOut(Out);

    protected PlayerProfile Profile => Game.instance.GetPlayerProfile();
    protected static Achievement A(string id) => Achievements.m_instance.m_achievements.Single(a => a.m_id == id);
    protected string ConfigPath => ConfigFile(Guid);

    /// <summary>Starts the plugin with the given config lines ("Section|Key = Value") in its file.</summary>
    protected void Load(params string[] config)
    {
        Configure(config);
        Plugin = GameHost.Load(typeof(UnshamedPlugin).Assembly).Single();
        GameHost.Type("reload");
    }

    /// <summary>Writes the config lines and starts the plugin's statics over, as in a fresh game process.</summary>
    protected void Configure(params string[] config)
    {
        File.WriteAllLines(ConfigPath, config.SelectMany(c => new[] { "[" + c.Split('|')[0] + "]", c.Split('|')[1] }));
        foreach (var field in AccessTools.TypeByName("Unshamed.AutoRetro").GetFields(AccessTools.all).Where(f => f.IsStatic))
            field.SetValue(null, field.FieldType.IsValueType ? System.Activator.CreateInstance(field.FieldType) : null);
        AccessTools.Field(typeof(UnshamedPlugin), "ConfigFileFullPath").SetValue(null, ConfigPath);
        AccessTools.Field(AccessTools.TypeByName("Unshamed.Commands"), "_registered").SetValue(null, false);
        Terminal.commands.Remove("unshamed");
    }

    protected void Set(string section, string key, UnshamedPlugin.Toggle value) =>
        Plugin.Config.Bind(section, key, UnshamedPlugin.Toggle.Off).Value = value;

    /// <summary>Types a console line; returns what the console printed.</summary>
    protected List<string> Type(string line)
    {
        int before = global::Console.instance.m_chatBuffer.Count;
        GameHost.Type(line);
        return global::Console.instance.m_chatBuffer.Skip(before).ToList();
    }

    /// <summary>Stats the character earned before, under Any only (the game wasn't counting).</summary>
    protected void Earned(PlayerStatType stat, float amount) =>
        Profile.m_playerStats[(int)DifficultyRequirement.Any].m_stats[stat] = amount;

    protected string Localized(string key) => Localization.instance.Localize("$" + key);

    public override void Dispose()
    {
        new Harmony(Guid).UnpatchAll(Guid);
        Localization.m_instance = null;
        System.Console.SetOut(m_stdout);
        base.Dispose();
    }
}
