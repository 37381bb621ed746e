// Save one-time setup.
using System.IO;
using Microsoft.Win32;
using TallaTix.WayfinderUpdater;
using Xunit;

public sealed class SetupTests : UpdaterTest
{
    public SetupTests(Machine machine) : base(machine) { }

    [Fact]
    public void SetupCopiesTheUpdaterHomeSavesTheProfileAndRegistersTheLink()
    {
        string profile = ManagerProfile("Default", "1.8.20");
        using (var updater = new Updater().Opened())
        {
            updater.Click("Save one-time setup");
            // The saved-setup log line ends with the selected profile path.
            updater.WaitLog("Setup saved. You can now use Install update on downloads.example. Your selected profile: " + profile);
            Assert.Equal("Updater ready. You can install now or use the website button later.", updater.Status);
        }
        // Setup copies the running updater's executable byte for byte into Settings, and
        // settings.json holds only the profile path as JSON.
        string copy = Path.Combine(Settings, "Wayfinder-Updater.exe");
        Assert.Equal(File.ReadAllBytes(typeof(UpdaterForm).Assembly.Location), File.ReadAllBytes(copy));
        Assert.Equal("{\"profile\":\"" + profile + "\"}", File.ReadAllText(Path.Combine(Settings, "settings.json")));
        // The link is registered under the current user's classes; the empty URL Protocol value
        // marks the key as a URL handler, and the command runs the copied executable with --uri
        // and the quoted link.
        using (RegistryKey link = Registry.CurrentUser.OpenSubKey(@"Software\Classes\wayfinder-update"))
        {
            Assert.Equal("URL:Wayfinder update", link.GetValue(""));
            Assert.Equal("", link.GetValue("URL Protocol"));
            using (RegistryKey command = link.OpenSubKey(@"shell\open\command"))
                Assert.Equal("\"" + copy + "\" --uri \"%1\"", command.GetValue(""));
        }
    }

    [Fact]
    public void SetupRefusesAProfileWithTwoWayfinderInstalls()
    {
        string profile = ManagerProfile("Default", "1.8.20");
        // A second Wayfinder DLL in another plugin folder makes setup fail, and no settings file
        // is written.
        string second = Path.Combine(profile, "BepInEx", "plugins", "Old");
        Directory.CreateDirectory(second);
        File.Copy(Path.Combine(Machine.Release("1.8.20"), "ValheimWayfinder.dll"), Path.Combine(second, "ValheimWayfinder.dll"));
        using (var updater = new Updater().Opened())
        {
            updater.Click("Save one-time setup");
            updater.WaitLog("Setup was not completed: More than one Wayfinder DLL was found.");
        }
        Assert.False(File.Exists(Path.Combine(Settings, "settings.json")));
    }
}
