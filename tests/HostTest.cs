// Each test starts a fresh world in the host, in a folder of its own, and stops it afterwards.
using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N"));
    protected Player Player;

    protected HostTest() : this(loadWorld: true) { }

    /// <summary>Without loadWorld only the folders are laid out: the test loads its plugins, then the world, as the game does.</summary>
    protected HostTest(bool loadWorld)
    {
        UnityEngine.Application.isBatchMode = false;
        GameHost.Prepare(Folder);
        if (loadWorld) Player = GameHost.LoadWorld();
    }

    protected string ConfigFile(string guid) => Path.Combine(BepInEx.Paths.ConfigPath, guid + ".cfg");

    public virtual void Dispose()
    {
        GameHost.Stop();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
