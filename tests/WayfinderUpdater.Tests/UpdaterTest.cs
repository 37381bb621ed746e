// What 004's tests run on: a home folder of their own (the updater's settings, the mod managers'
// profile folders, Mono's registry and certificate store), a display (Xvfb where there is none), the
// stand-in update site reached by its name, releases of the mod, profiles, and the updater's window.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TallaTix.WayfinderUpdater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("updater")]
public sealed class UpdaterCollection : ICollectionFixture<Machine> { }

public sealed class Machine : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
    public static readonly string Home = Path.Combine(Root, "home");
    private static Process site;

    public Machine()
    {
        // Mono finds the home folder, ApplicationData and LocalApplicationData by these variables.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }

    /// <summary>Starts a program that ends when the tests' process does.</summary>
    private static Process Start(string command, bool output = false)
    {
        return Process.Start(new ProcessStartInfo("sh", "-c '" + command + " & tail --pid=" + Process.GetCurrentProcess().Id + " -f /dev/null; kill $!'") { UseShellExecute = false, RedirectStandardOutput = output });
    }

    /// <summary>A display for the windows: Xvfb where there is none.</summary>
    public static void Display()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        int display = 90;
        while (File.Exists("/tmp/.X" + display + "-lock") || File.Exists("/tmp/.X11-unix/X" + display)) display++;
        Start("Xvfb :" + display + " -screen 0 1024x768x24 -nolisten tcp");
        for (int i = 0; i < 200 && !File.Exists("/tmp/.X11-unix/X" + display); i++) Thread.Sleep(50);
        Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
    }

    /// <summary>Starts the stand-in update site once, serving the release 1.8.21, as the README does:
    /// a hosts entry for its name, the server, and its certificate in Mono's trust store.</summary>
    public void StartSite()
    {
        if (site != null) return;
        try { Dns.GetHostAddresses("downloads.example"); }
        catch (Exception) { File.AppendAllText("/etc/hosts", "\n127.0.0.1 downloads.example\n"); }
        string certs = Path.Combine(Root, "site");
        string server = typeof(Machine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "UpdateServer").Value;
        site = Start("dotnet \"" + server + "\" \"" + Release("1.8.21") + "\" --cert \"" + certs + "\"", true);
        string line = site.StandardOutput.ReadLine();
        if (line == null || !line.StartsWith("Serving")) throw new InvalidOperationException("The stand-in update site did not start (port 443 needs root).");
        using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--user \"" + Path.Combine(certs, "downloads.example.crt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        { sync.StandardOutput.ReadToEnd(); sync.WaitForExit(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>A release folder as 006 builds it: ValheimWayfinder.dll of that assembly version, its
    /// web files and RELEASE.json.</summary>
    public static string Release(string version)
    {
        string folder = Path.Combine(Root, "release-" + version);
        if (Directory.Exists(folder)) return folder;
        Directory.CreateDirectory(Path.Combine(folder, "web"));
        var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ValheimWayfinder") { Version = new Version(version + ".0") }, System.Reflection.Emit.AssemblyBuilderAccess.Save, folder);
        builder.DefineDynamicModule("ValheimWayfinder", "ValheimWayfinder.dll");
        builder.Save("ValheimWayfinder.dll");
        foreach (string web in new[] { "index.html", "app.mjs", "core.mjs" }) File.WriteAllText(Path.Combine(folder, "web", web), "map " + version);
        File.WriteAllText(Path.Combine(folder, "RELEASE.json"), "{\"modVersion\":\"" + version + "\",\"siteVersion\":\"" + version + "\"}");
        return folder;
    }

    /// <summary>The release's files as ZIP entries under Wayfinder/.</summary>
    public static List<KeyValuePair<string, byte[]>> Entries(string version)
    {
        string folder = Release(version);
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => new KeyValuePair<string, byte[]>("Wayfinder/" + f.Substring(folder.Length + 1), File.ReadAllBytes(f))).ToList();
    }

    public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries, int unixMode = 0)
    {
        using (var memory = new MemoryStream())
        {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var item in entries)
                {
                    var entry = zip.CreateEntry(item.Key);
                    if (unixMode != 0) entry.ExternalAttributes = unixMode << 16;
                    using (Stream stream = entry.Open()) stream.Write(item.Value, 0, item.Value.Length);
                }
            return memory.ToArray();
        }
    }

    public static UpdateManifest Manifest(byte[] zip, string version)
    {
        using (var sha = SHA256.Create())
            return new UpdateManifest { schemaVersion = 1, modVersion = version, siteVersion = version, downloadUrl = "https://wayfinder.example/Wayfinder-Mod.zip", sha256 = string.Concat(sha.ComputeHash(zip).Select(b => b.ToString("x2"))), bytes = zip.LongLength };
    }

    /// <summary>A game or mod-manager profile: BepInEx/core/BepInEx.dll and BepInEx/plugins, with
    /// Wayfinder of the given version installed in plugins/Wayfinder and an observation of the player.</summary>
    public static string Profile(string folder, string installed = null)
    {
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "core"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "core", "BepInEx.dll"), "");
        string plugin = Path.Combine(folder, "BepInEx", "plugins", "Wayfinder");
        Directory.CreateDirectory(Path.GetDirectoryName(plugin));
        if (installed == null) return folder;
        foreach (var item in Entries(installed))
        {
            string file = Path.Combine(plugin, item.Key.Substring("Wayfinder/".Length));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, item.Value);
        }
        Directory.CreateDirectory(Path.Combine(plugin, "observations"));
        File.WriteAllText(Path.Combine(plugin, "observations", "0123456789abcdef01234567.json"), "{\"seen\":1}");
        return folder;
    }

    public static string PluginVersion(string profile)
    {
        return AssemblyName.GetAssemblyName(Path.Combine(profile, "BepInEx", "plugins", "Wayfinder", "ValheimWayfinder.dll")).Version.ToString(3);
    }

}

/// <summary>The running game: a process named valheim, ended by Close or at the end of the test.</summary>
public sealed class Game : IDisposable
{
    private readonly Process process;

    public Game()
    {
        string game = Path.Combine(Machine.Root, "valheim");
        if (!File.Exists(game)) { File.Copy("/bin/sleep", game); Process.Start(new ProcessStartInfo("chmod", "+x \"" + game + "\"") { UseShellExecute = false }).WaitForExit(); }
        process = Process.Start(new ProcessStartInfo(game, "120") { UseShellExecute = false });
    }

    public void Close() { if (!process.HasExited) { process.Kill(); process.WaitForExit(); } }
    public void Dispose() { Close(); process.Dispose(); }
}

/// <summary>The updater started as its program is, with these arguments; the test works its window
/// as a person would, through its buttons. Every start runs on one UI thread, as on one desktop
/// (Mono's WinForms hands every await back to the thread of the process's first window): a start
/// while a window is open runs from that window's message loop.</summary>
public sealed class Updater : IDisposable
{
    private static readonly MethodInfo Main = typeof(UpdaterForm).Assembly.GetType("TallaTix.WayfinderUpdater.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Starts = new System.Collections.Concurrent.BlockingCollection<Action>();
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    public Form Window;

    static Updater()
    {
        Machine.Display();
        var desktop = new Thread(() => { foreach (Action start in Starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
        desktop.SetApartmentState(ApartmentState.STA);
        desktop.Start();
    }

    public Updater(params string[] args)
    {
        Action start = () => { try { Main.Invoke(null, new object[] { args }); } catch (Exception) { } finally { ended.Set(); } };
        Form open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is UpdaterForm);
        if (open != null) open.BeginInvoke(start); else Starts.Add(start);
    }

    public static Form WaitForm(Func<Form, bool> match)
    {
        for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 20000; Thread.Sleep(50))
        {
            try { var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && f.Visible && match(f)); if (form != null) return form; }
            catch (InvalidOperationException) { }
        }
        throw new TimeoutException("No such window opened.");
    }

    public static void WaitFor(Func<bool> done)
    {
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(50)) if (watch.ElapsedMilliseconds > 20000) throw new TimeoutException();
    }

    public Updater Opened() { Window = WaitForm(f => f is UpdaterForm); return this; }
    public bool Ended(int milliseconds = 10000) { return ended.Wait(milliseconds); }

    /// <summary>Waits for a message box, reads its text and closes it.</summary>
    public static string Message()
    {
        Form box = WaitForm(f => f.GetType().Name == "MessageBoxForm");
        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke(new Action(box.Close));
        return text;
    }

    /// <summary>Opens the folder dialog's tree down to a folder, selects it and presses OK.</summary>
    public static void ChooseFolder(string folder)
    {
        Form dialog = WaitForm(f => f.GetType().Name == "DialogForm" && Find<TreeView>(f).Any());
        dialog.Invoke(new Action(() =>
        {
            TreeView tree = Find<TreeView>(dialog).First();
            tree.SelectedNode = Walk(tree.Nodes[0].Nodes, folder);
            Find<Button>(dialog).First(b => b.Text == "OK").PerformClick();
        }));
    }

    /// <summary>Follows the nodes whose folders lead to the one sought, through "My Computer".</summary>
    private static TreeNode Walk(TreeNodeCollection nodes, string folder)
    {
        foreach (TreeNode node in nodes)
        {
            string path = (string)node.GetType().GetProperty("RealPath").GetValue(node);
            if (path == folder) return node;
            if (!path.Contains("://") && !folder.StartsWith(path.TrimEnd('/') + "/")) continue;
            node.Expand();
            TreeNode found = Walk(node.Nodes, folder);
            if (found != null) return found;
        }
        return null;
    }

    private static IEnumerable<T> Find<T>(Control parent) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T) yield return (T)child;
            foreach (T inner in Find<T>(child)) yield return inner;
        }
    }

    private T On<T>(Func<T> read) { return (T)Window.Invoke(read); }

    /// <summary>Presses a button of the window; a dialog that it opens stays open for the test.</summary>
    public void Click(string text) { Window.BeginInvoke(new Action(() => Find<Button>(Window).First(b => b.Text == text).PerformClick())); }
    public string Log { get { return On(() => Find<TextBox>(Window).First().Text); } }
    public string Status { get { return On(() => Find<Label>(Window).First(l => l.Dock == DockStyle.Fill).Text); } }
    public string[] Profiles { get { return On(() => Find<ComboBox>(Window).First().Items.Cast<string>().ToArray()); } }
    public string Selected { get { return On(() => (string)Find<ComboBox>(Window).First().SelectedItem); } }

    public string WaitLog(string text, int milliseconds = 30000)
    {
        for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(100)) { string log = Log; if (log.Contains(text)) return log; }
        throw new TimeoutException("The log never said \"" + text + "\":\n" + Log);
    }

    /// <summary>Closes what the test left open, dialogs first, then the window.</summary>
    public void Dispose()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToArray())
            if (form.IsHandleCreated && !form.IsDisposed) form.Invoke(new Action(form.Close));
        if (!Ended(60000)) throw new TimeoutException("The updater's window did not close.");
    }
}

[Collection("updater")]
public abstract class UpdaterTest : IDisposable
{
    protected readonly Machine Machine;
    protected readonly string Folder = Path.Combine(Machine.Root, Guid.NewGuid().ToString("N"));
    protected static readonly string Settings = Path.Combine(Machine.Home, ".local", "share", "TallaTix", "WayfinderUpdater");
    protected static readonly string Managers = Path.Combine(Machine.Home, ".config");

    protected UpdaterTest(Machine machine) { Machine = machine; }

    /// <summary>A profile of the r2modman mod manager, which the updater lists.</summary>
    protected string ManagerProfile(string name, string installed = null)
    {
        return Machine.Profile(Path.Combine(Managers, "r2modmanPlus-local", "Valheim", "profiles", name), installed);
    }

    protected static void SaveSettings(string profile) { Directory.CreateDirectory(Settings); File.WriteAllText(Path.Combine(Settings, "settings.json"), "{\"profile\":\"" + profile + "\"}"); }

    public virtual void Dispose()
    {
        foreach (string folder in new[] { Settings, Path.Combine(Managers, "r2modmanPlus-local"), Path.Combine(Managers, "Thunderstore Mod Manager"), Folder })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software", false);
    }
}
