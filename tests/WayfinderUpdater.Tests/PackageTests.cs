// The checks of a downloaded package (UpdaterCore.ReadPackage) before anything is installed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TallaTix.WayfinderUpdater;
using Xunit;

public sealed class PackageTests : UpdaterTest
{
    public PackageTests(Machine machine) : base(machine) { }

    /// <summary>
    /// Builds a ZIP entry from a name and UTF-8 text; the default content "x" is enough for tests
    /// that only check names.
    /// </summary>
    private static KeyValuePair<string, byte[]> Entry(string name, string text = "x") { return new KeyValuePair<string, byte[]>(name, Encoding.UTF8.GetBytes(text)); }

    [Fact]
    public void ThePackagesFilesUnderWayfinderAreRead()
    {
        // Adds a file outside the Wayfinder folder and a bare directory entry; neither may appear
        // among the read files, whose keys are relative to Wayfinder and use forward slashes.
        byte[] zip = Machine.Zip(Machine.Entries("1.8.21").Concat(new[] { Entry("README.txt"), Entry("Wayfinder/web/") }));
        var files = UpdaterCore.ReadPackage(zip, Machine.Manifest(zip, "1.8.21"));
        Assert.Equal(new[] { "RELEASE.json", "ValheimWayfinder.dll", "web/app.mjs", "web/core.mjs", "web/index.html" }, files.Keys.OrderBy(k => k));
        Assert.Equal("map 1.8.21", Encoding.UTF8.GetString(files["web/index.html"]));
    }

    /// <summary>
    /// Each entry is added to an otherwise valid 1.8.21 package, so the added entry is its only
    /// fault. The cases are a parent-directory step, a rooted path, drive-letter syntax, a second
    /// copy of a name already present, player data (observations, config, .cfg), and names Windows
    /// cannot hold (a reserved device name, a trailing dot).
    /// </summary>
    [Theory]
    [InlineData("Wayfinder/../ValheimWayfinder.dll", "Unsafe ZIP entry.")]
    [InlineData("/Wayfinder/web/map.mjs", "Unsafe ZIP entry.")]
    [InlineData("Wayfinder/C:map.mjs", "Unsafe ZIP entry.")]
    [InlineData("Wayfinder/web/app.mjs", "Duplicate file in ZIP.")]
    [InlineData("Wayfinder/observations/0123456789abcdef01234567.json", "An update must not contain player settings or observations.")]
    [InlineData("Wayfinder/config/bridge.json", "An update must not contain player settings or observations.")]
    [InlineData("Wayfinder/ValheimWayfinder.cfg", "An update must not contain player settings or observations.")]
    [InlineData("Wayfinder/web/aux.mjs", "Invalid Windows file name in update.")]
    [InlineData("Wayfinder/web/map.mjs.", "Invalid Windows file name in update.")]
    public void UnsafeOrForbiddenEntriesAreRefused(string entry, string message)
    {
        byte[] zip = Machine.Zip(Machine.Entries("1.8.21").Concat(new[] { Entry(entry) }));
        // The manifest is built from the final ZIP bytes, so its size and hash match and only the
        // entry check can fail.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, Machine.Manifest(zip, "1.8.21"))).Message);
    }

    [Fact]
    public void ALinkEntryIsRefused()
    {
        // The second argument to Machine.Zip makes this single entry a link; it must be refused
        // with the same message as other unsafe entries.
        byte[] zip = Machine.Zip(new[] { Entry("Wayfinder/web/link.mjs", "/etc/passwd") }, 0xA1FF);
        Assert.Equal("Unsafe ZIP entry.", Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, Machine.Manifest(zip, "1.8.21"))).Message);
    }

    [Theory]
    [InlineData("Wayfinder/web/core.mjs", "The package is missing required Wayfinder files.")]
    [InlineData("Wayfinder/ValheimWayfinder.dll", "The package is missing required Wayfinder files.")]
    [InlineData("Wayfinder/RELEASE.json", "The package is missing required Wayfinder files.")]
    public void APackageWithoutARequiredFileIsRefused(string missing, string message)
    {
        // Drops one required file, comparing names with backslashes turned into forward slashes so
        // the match does not depend on the separator.
        byte[] zip = Machine.Zip(Machine.Entries("1.8.21").Where(e => e.Key.Replace('\\', '/') != missing));
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, Machine.Manifest(zip, "1.8.21"))).Message);
    }

    [Fact]
    public void AReleaseOfOtherVersionsThanTheManifestIsRefused()
    {
        // The package holds 1.8.20 files, but the manifest describes 1.8.21.
        byte[] zip = Machine.Zip(Machine.Entries("1.8.20"));
        Assert.Equal("The package's release versions do not match the update information.", Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, Machine.Manifest(zip, "1.8.21"))).Message);
    }

    [Fact]
    public void APackageOfAnotherSizeOrHashThanPublishedIsRefused()
    {
        byte[] zip = Machine.Zip(Machine.Entries("1.8.21"));
        var manifest = Machine.Manifest(zip, "1.8.21");
        // A size off by one, and then a hash of all zeros, must each be refused on their own; the
        // manifest is rebuilt between the two cases so each has a single fault.
        manifest.bytes++;
        Assert.Equal("The downloaded ZIP did not match its published size/hash. No files were changed.", Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, manifest)).Message);
        manifest = Machine.Manifest(zip, "1.8.21");
        manifest.sha256 = new string('0', 64);
        Assert.Equal("The downloaded ZIP did not match its published size/hash. No files were changed.", Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, manifest)).Message);
    }

    [Fact]
    public void AManifestNamingAnotherPackageIsRefused()
    {
        byte[] zip = Machine.Zip(Machine.Entries("1.8.21"));
        var manifest = Machine.Manifest(zip, "1.8.21");
        // Changing only downloadUrl makes the manifest invalid, even though the size and hash
        // still match.
        manifest.downloadUrl = "https://downloads.example/Wayfinder-Mod.zip";
        Assert.Equal("The published update information is invalid. No files were changed.", Assert.Throws<InvalidDataException>(() => UpdaterCore.ReadPackage(zip, manifest)).Message);
    }
}
