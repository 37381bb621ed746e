// The profiles the updater lists, and Browse.
using System.IO;
using Microsoft.Win32;
using Xunit;

public sealed class ProfileTests : UpdaterTest
{
    public ProfileTests(Machine machine) : base(machine) { }

    [Fact]
    public void ProfilesOfTheModManagersSteamAndTheSettingsAreListed()
    {
        // Builds one profile per source: r2modman, an r2modman profile holding only an empty
        // plugins folder, Thunderstore, a second Thunderstore-style profile whose plugins folder
        // is deleted, a Steam install found through the SteamPath registry value, and a manual
        // folder saved in settings.
        string r2 = ManagerProfile("Default");
        Directory.CreateDirectory(Path.Combine(Managers, "r2modmanPlus-local", "Valheim", "profiles", "Empty", "BepInEx", "plugins"));
        string thunderstore = Machine.Profile(Path.Combine(Managers, "Thunderstore Mod Manager", "Valheim", "profiles", "Modded"));
        Directory.Delete(Path.Combine(Machine.Profile(Path.Combine(Managers, "ThunderstoreModManager", "Valheim", "profiles", "Core")), "BepInEx", "plugins"));
        string steam = Machine.Profile(Path.Combine(Folder, "Steam", "steamapps", "common", "Valheim"));
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", Path.Combine(Folder, "Steam"));
        string manual = Machine.Profile(Path.Combine(Folder, "Valheim"));
        SaveSettings(manual);

        using (var updater = new Updater().Opened())
        {
            // Only the four complete profiles are listed, in this order; the two without a usable
            // plugins folder are left out, and the saved profile is selected.
            Assert.Equal(new[] { r2, thunderstore, steam, manual }, updater.Profiles);
            Assert.Equal(manual, updater.Selected);
            updater.WaitLog("Saved profile loaded.");
        }
    }

    [Fact]
    public void BrowseSelectsAnotherValidProfile()
    {
        ManagerProfile("Default");
        string other = Machine.Profile(Path.Combine(Folder, "Valheim"));
        using (var updater = new Updater().Opened())
        {
            // ChooseFolder answers the folder dialog that Browse opens; the selection changes
            // asynchronously, so WaitFor polls until it does.
            updater.Click("Browse...");
            Updater.ChooseFolder(other);
            Updater.WaitFor(() => updater.Selected == other);
            // A browsed profile is selected but not saved until the setup is saved again.
            Assert.Equal("Save the setup to use this selected profile.", updater.Status);
        }
    }

    [Fact]
    public void BrowseRefusesTheBepInExFolderItself()
    {
        string profile = ManagerProfile("Default");
        string other = Machine.Profile(Path.Combine(Folder, "Valheim"));
        using (var updater = new Updater().Opened())
        {
            updater.Click("Browse...");
            // Picking the BepInEx folder itself shows a message and leaves both the list and the
            // selection unchanged.
            Updater.ChooseFolder(Path.Combine(other, "BepInEx"));
            Assert.Equal("Choose the Valheim profile folder containing BepInEx, not the BepInEx folder itself.", Updater.Message());
            Assert.Equal(new[] { profile }, updater.Profiles);
            Assert.Equal(profile, updater.Selected);
        }
    }
}
