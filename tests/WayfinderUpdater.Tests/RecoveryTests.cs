// The install's own checks: recovery from pending.json, restoring the backup when an
// install fails, no downgrade, and an up-to-date install left alone (UpdaterCore.Install).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TallaTix.WayfinderUpdater;
using Xunit;

public sealed class RecoveryTests : UpdaterTest
{
    /// <summary>
    /// Collects every line Install logs, in order, so tests can check the first or the last
    /// message.
    /// </summary>
    private readonly List<string> log = new List<string>();
    private readonly string profile, plugin;

    public RecoveryTests(Machine machine) : base(machine)
    {
        profile = Path.Combine(Folder, "Valheim");
        plugin = Path.Combine(profile, "BepInEx", "plugins", "Wayfinder");
    }

    /// <summary>
    /// Calls UpdaterCore.Install directly with no-op callbacks and log.Add as the logger. The
    /// manifest always says 1.8.21, while release chooses the files in the ZIP. A custom move lets
    /// a test make one folder move fail. The result is the backup folder path, or null when no
    /// backup was made.
    /// </summary>
    private string Install(string release = "1.8.21", Action<string, string> move = null)
    {
        byte[] zip = Machine.Zip(Machine.Entries(release));
        var manifest = Machine.Manifest(zip, "1.8.21");
        return UpdaterCore.Install(profile, UpdaterCore.ReadPackage(zip, manifest), manifest, () => { }, critical => { }, log.Add, move ?? Directory.Move);
    }

    private string[] Backups { get { return Directory.GetDirectories(Path.Combine(profile, "WayfinderUpdaterBackups")); } }

    [Fact]
    public void AnInterruptedInstallIsRecoveredFromPendingJson()
    {
        // Simulates an install cut off after the old plugin was moved to its backup: the plugin
        // folder is gone, and pending.json names both paths.
        Machine.Profile(profile, "1.8.20");
        string backup = Path.Combine(profile, "WayfinderUpdaterBackups", "20250101-000000-interrupted");
        Directory.CreateDirectory(Path.GetDirectoryName(backup));
        Directory.Move(plugin, backup);
        Directory.CreateDirectory(Path.Combine(profile, "WayfinderUpdaterStaging"));
        File.WriteAllText(Path.Combine(profile, "WayfinderUpdaterStaging", "pending.json"), "{\"plugin\":\"" + plugin + "\",\"backup\":\"" + backup + "\"}");

        // Install first moves the backup back (log[0]) and then runs normally, so the new backup
        // holds the 1.8.20 DLL and the observations carry over into the new plugin.
        string newBackup = Install();

        Assert.Equal("Recovered the previous Wayfinder installation after an interrupted update.", log[0]);
        Assert.Equal("1.8.21", Machine.PluginVersion(profile));
        Assert.Equal("1.8.20", AssemblyName.GetAssemblyName(Path.Combine(newBackup, "ValheimWayfinder.dll")).Version.ToString(3));
        Assert.True(File.Exists(Path.Combine(plugin, "observations", "0123456789abcdef01234567.json")));
        Assert.False(File.Exists(Path.Combine(profile, "WayfinderUpdaterStaging", "pending.json")));
    }

    [Fact]
    public void AFirstInstallInterruptedBeforePublishingLeavesNoRecordThatBlocksTheNext()
    {
        Machine.Profile(profile);
        // This backup folder never exists, as in a first install stopped before publishing; the
        // record must not block the install, which returns null and removes pending.json.
        string backup = Path.Combine(profile, "WayfinderUpdaterBackups", "20250101-000000-interrupted");
        Directory.CreateDirectory(Path.Combine(profile, "WayfinderUpdaterStaging"));
        File.WriteAllText(Path.Combine(profile, "WayfinderUpdaterStaging", "pending.json"), "{\"plugin\":\"" + plugin + "\",\"backup\":\"" + backup + "\"}");

        Assert.Null(Install());
        Assert.Equal("1.8.21", Machine.PluginVersion(profile));
        Assert.False(File.Exists(Path.Combine(profile, "WayfinderUpdaterStaging", "pending.json")));
    }

    [Fact]
    public void AFailedInstallRestoresTheBackup()
    {
        Machine.Profile(profile, "1.8.20");
        // The move into the plugin folder fails. The IOException propagates, the last log line is
        // the restore, 1.8.20 is back, and neither a backup nor any staging files remain.
        Assert.Throws<IOException>(() => Install(move: (from, to) => { if (to == plugin) throw new IOException("The disk is full."); Directory.Move(from, to); }));
        Assert.Equal("Restoring the previous Wayfinder files...", log.Last());
        Assert.Equal("1.8.20", Machine.PluginVersion(profile));
        Assert.Empty(Backups);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(profile, "WayfinderUpdaterStaging")));
    }

    [Fact]
    public void ANewerInstalledModIsNotDowngraded()
    {
        // The installed 1.9.0 is above the manifest's 1.8.21.
        Machine.Profile(profile, "1.9.0");
        Assert.Equal("Your installed mod is newer than the published version. No downgrade was installed.", Assert.Throws<InvalidDataException>(() => Install()).Message);
        Assert.Equal("1.9.0", Machine.PluginVersion(profile));
        Assert.Empty(Backups);
    }

    [Fact]
    public void AnUpToDateInstallIsLeftAlone()
    {
        // An equal version returns null and makes no backup.
        Machine.Profile(profile, "1.8.21");
        Assert.Null(Install());
        Assert.Equal("Wayfinder and its local map are already up to date.", log.Last());
        Assert.Empty(Backups);
    }

    [Fact]
    public void ADllOfAnotherVersionThanTheReleaseIsNotInstalled()
    {
        Machine.Profile(profile, "1.8.20");
        // The 1.8.19 release gets 1.8.21's RELEASE.json, so ReadPackage accepts the package, but
        // Install refuses it because the DLL version differs.
        string release = Machine.Release("1.8.19");
        File.Copy(Path.Combine(Machine.Release("1.8.21"), "RELEASE.json"), Path.Combine(release, "RELEASE.json"), true);
        Assert.Equal("The mod DLL version does not match the published release.", Assert.Throws<InvalidDataException>(() => Install("1.8.19")).Message);
        Assert.Equal("1.8.20", Machine.PluginVersion(profile));
    }

    [Fact]
    public void AFreshInstallGoesToItsOwnFolder()
    {
        // The profile has no plugin yet, so there is nothing to back up and Install returns null.
        Machine.Profile(profile);
        Assert.Null(Install());
        Assert.Equal("1.8.21", Machine.PluginVersion(profile));
    }
}
