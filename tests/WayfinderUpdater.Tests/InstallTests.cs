// Install latest Wayfinder from the stand-in update site, waiting for the game.
using System.IO;
using System.Linq;
using Xunit;

public sealed class InstallTests : UpdaterTest
{
    /// <summary>
    /// A mod-manager profile with plugin 1.8.20 installed; each test reads the installed version
    /// here afterwards to see whether anything was replaced.
    /// </summary>
    private readonly string profile;

    public InstallTests(Machine machine) : base(machine)
    {
        // The site is started in the constructor, before the profile exists, so every test in this
        // class has it running.
        machine.StartSite();
        profile = ManagerProfile("Default", "1.8.20");
    }

    /// <summary>
    /// Builds a path inside the profile's BepInEx/plugins/Wayfinder folder from extra segments; for
    /// example, Plugin("web", "index.html") gives the installed page.
    /// </summary>
    private string Plugin(params string[] path) { return Path.Combine(new[] { profile, "BepInEx", "plugins", "Wayfinder" }.Concat(path).ToArray()); }

    /// <summary>
    /// Waits for the confirmation log line before returning, because installing without a saved
    /// setup is refused (see InstallNeedsTheSavedSetup).
    /// </summary>
    private Updater SetUp()
    {
        var updater = new Updater().Opened();
        updater.Click("Save one-time setup");
        updater.WaitLog("Setup saved.");
        return updater;
    }

    [Fact]
    public void InstallReplacesThePluginKeepingABackupAndTheObservations()
    {
        using (var updater = SetUp())
        {
            updater.Click("Install latest Wayfinder");
            // By the time the backup line appears, the verification line must already be logged,
            // so the download is checked before any files are backed up.
            updater.WaitLog("Previous Wayfinder files backed up to: " + Path.Combine(profile, "WayfinderUpdaterBackups"));
            Assert.Contains("Download size and SHA-256 verified.", updater.Log);
        }
        Assert.Equal("1.8.21", Machine.PluginVersion(profile));
        Assert.Equal("map 1.8.21", File.ReadAllText(Plugin("web", "index.html")));
        // The observations file must survive the replacement, the old index.html must sit in the
        // single backup folder, and the staging folder must end empty.
        Assert.True(File.Exists(Plugin("observations", "0123456789abcdef01234567.json")));
        string backup = Directory.GetDirectories(Path.Combine(profile, "WayfinderUpdaterBackups")).Single();
        Assert.Equal("map 1.8.20", File.ReadAllText(Path.Combine(backup, "web", "index.html")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(profile, "WayfinderUpdaterStaging")));
    }

    [Fact]
    public void InstallNeedsTheSavedSetup()
    {
        using (var updater = new Updater().Opened())
        {
            updater.Click("Install latest Wayfinder");
            updater.WaitLog("Save the one-time setup first");
        }
        Assert.Equal("1.8.20", Machine.PluginVersion(profile));
    }

    [Fact]
    public void InstallWaitsForValheimToCloseAndCancelStopsIt()
    {
        // The game is started before setup, so the install finds Valheim running and waits instead
        // of replacing files.
        using (var game = new Game())
        using (var updater = SetUp())
        {
            updater.Click("Install latest Wayfinder");
            updater.WaitLog("Valheim is running. Close it when you are ready");
            // Cancelling while the updater waits must leave 1.8.20 in place and create no backup
            // folder.
            updater.Click("Cancel");
            updater.WaitLog("Update cancelled. The updater did not replace your running game's files.");
            game.Close();
        }
        Assert.Equal("1.8.20", Machine.PluginVersion(profile));
        Assert.Empty(Directory.GetDirectories(Path.Combine(profile, "WayfinderUpdaterBackups")));
    }

    [Fact]
    public void ClosingTheWindowWhileWaitingCancelsTheInstallAndKeepsTheWindow()
    {
        using (var game = new Game())
        using (var updater = SetUp())
        {
            updater.Click("Install latest Wayfinder");
            updater.WaitLog("Valheim is running.");
            // Close is posted to the window's thread with BeginInvoke, so this call returns while
            // the updater handles the close; the window must cancel the install and stay
            // undisposed.
            updater.Window.BeginInvoke(new System.Action(updater.Window.Close));
            updater.WaitLog("Finishing or cancelling safely before closing this window.");
            updater.WaitLog("Update cancelled.");
            Assert.False(updater.Window.IsDisposed);
        }
        Assert.Equal("1.8.20", Machine.PluginVersion(profile));
    }

    [Fact]
    public void InstallGoesOnOnceValheimCloses()
    {
        using (var game = new Game())
        using (var updater = SetUp())
        {
            updater.Click("Install latest Wayfinder");
            updater.WaitLog("Valheim is running.");
            // Closing the game while the updater waits lets the install go on to completion
            // without another click.
            game.Close();
            updater.WaitLog("Installed mod 1.8.21 / local map 1.8.21.");
        }
        Assert.Equal("1.8.21", Machine.PluginVersion(profile));
    }
}
