// How the updater starts: the window, the update button's link, refused arguments, one copy.
using System.IO;
using Xunit;

public sealed class StartTests : UpdaterTest
{
    public StartTests(Machine machine) : base(machine) { }

    [Fact]
    public void NoArgumentsOpensTheWindow()
    {
        using (var updater = new Updater().Opened())
        {
            Assert.Equal("Wayfinder updater", updater.Window.Text);
            Assert.Equal("Choose the Valheim profile you use to play.", updater.Status);
        }
    }

    [Fact]
    public void UpdateLinkInstallsAtOnceIntoTheSavedProfile()
    {
        Machine.StartSite();
        string profile = ManagerProfile("Default");
        SaveSettings(profile);
        // The update link given with --uri installs straight into the saved profile without any
        // click.
        using (var updater = new Updater("--uri", "wayfinder-update://update").Opened())
            updater.WaitLog("Installed mod 1.8.21 / local map 1.8.21.");
        Assert.Equal("1.8.21", Machine.PluginVersion(profile));
    }

    [Fact]
    public void UpdateLinkWithoutSavedSetupAsksForTheSetup()
    {
        string profile = ManagerProfile("Default");
        // The link with a trailing slash is also accepted, but with no saved setup nothing is
        // installed and the plugin folder is never created.
        using (var updater = new Updater("--uri", "wayfinder-update://update/").Opened())
            updater.WaitLog("Run the one-time setup first.");
        Assert.False(Directory.Exists(Path.Combine(profile, "BepInEx", "plugins", "Wayfinder")));
    }

    [Theory]
    [InlineData("--uri", "wayfinder-update://update/?profile=x")]
    [InlineData("wayfinder-update://update")]
    [InlineData("--setup")]
    public void OtherArgumentsAreRefused(params string[] args)
    {
        var updater = new Updater(args);
        Assert.Equal("This updater accepts only the Wayfinder update button or a normal setup launch.", Updater.Message());
        Assert.True(updater.Ended());
    }

    [Fact]
    public void OneCopyRunsPerUser()
    {
        // A second launch while the first is open shows the message and ends, and the first window
        // stays open.
        using (var first = new Updater().Opened())
        {
            var second = new Updater();
            Assert.Equal("The Wayfinder updater is already open. Check its window for progress.", Updater.Message());
            Assert.True(second.Ended());
            Assert.False(first.Window.IsDisposed);
        }
    }
}
