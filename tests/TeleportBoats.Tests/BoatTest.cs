// What 003's tests share: the plugin loaded as the host loads it, before the world, the log it
// writes, its files, a stand-in world with a lake, a Karve, two linked portals and a lake at the far
// portal, and the hotkey pressed as a player presses it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Host;
using TeleportBoats;
using UnityEngine;

public abstract class BoatTest : HostTest
{
    protected static readonly Vector3 Home = new Vector3(0f, 32f, 0f), Far = new Vector3(0f, 32f, 300f);
    private readonly TextWriter _console = System.Console.Out;
    private readonly StringWriter _log = new StringWriter();

    protected BoatTest() : base(loadWorld: false)
    {
        System.Console.SetOut(_log);
    }

    protected string Log => _log.ToString();
    protected static string ServerYaml => Path.Combine(Paths.ConfigPath, "branomex.TeleportBoats.server.yml");
    protected static string PlayerYaml => Path.Combine(Paths.ConfigPath, "branomex.TeleportBoats.yml");
    protected string Cfg => ConfigFile("branomex.TeleportBoats");

    /// <summary>Loads the plugin, with the other mods given, then the world.</summary>
    protected TeleportBoatsPlugin Load(params Assembly[] others)
    {
        var plugin = GameHost.Load(others.Append(typeof(TeleportBoatsPlugin).Assembly).ToArray()).OfType<TeleportBoatsPlugin>().Single();
        Player = GameHost.LoadWorld();
        return plugin;
    }

    /// <summary>Runs frames until done holds, or five seconds of real time pass (file events arrive in real time).</summary>
    protected static bool Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > 5) return false;
            Thread.Sleep(10);
            Frame.Step(GameHost.FrameStep);
        }
        return true;
    }

    /// <summary>Rewrites the line "Key = ..." of the plugin's cfg file, as a person editing it.</summary>
    protected void SetCfg(string key, string value) =>
        File.WriteAllLines(Cfg, File.ReadAllLines(Cfg).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l));

    protected static GameObject Spawn(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>A lake with a Karve 20 m ahead, a portal 5 m ahead (looked at), its twin at Far and a lake beyond it.</summary>
    protected (Ship boat, TeleportWorld portal) PortalScene(bool waterAtDestination = true)
    {
        Spawn("Lake", Home + new Vector3(0f, 0f, 40f));
        Ship boat = Spawn("Karve", Home + new Vector3(0f, 0f, 20f)).GetComponent<Ship>();
        GameObject portal = Spawn("portal_wood", Home + new Vector3(0f, 0f, 5f));
        Spawn("portal_wood", Far);
        if (waterAtDestination) Spawn("Lake", Far + new Vector3(0f, 0f, 45f));
        Player.m_hovering = portal;
        return (boat, portal.GetComponent<TeleportWorld>());
    }

    protected static void Hold(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Frame.Step(GameHost.FrameStep);
    }

    protected static void Release(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        Frame.Step(GameHost.FrameStep);
    }

    /// <summary>Presses and releases LeftShift + B.</summary>
    protected static void PressHotkey()
    {
        Hold(KeyCode.LeftShift, KeyCode.B);
        Frame.Step(GameHost.FrameStep);
        Release(KeyCode.B, KeyCode.LeftShift);
    }

    protected static string[] Messages(MessageHud.MessageType type) =>
        MessageHud.instance.m_shown.Where(m => m.type == type).Select(m => m.text).ToArray();

    public override void Dispose()
    {
        System.Console.SetOut(_console);
        base.Dispose();
    }
}
