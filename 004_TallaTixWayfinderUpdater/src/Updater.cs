/*
 * Starts the updater window at most once per user. Launch arguments are checked first: only an
 * empty list or the exact update-button URI pair gets through. A named mutex then turns away a
 * second copy, and the form is told whether the launch came from the URI.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TallaTix.WayfinderUpdater
{
    static class Program
    {
        /// <summary>
        /// Per-user folder under local application data; the settings file path is built from it.
        /// </summary>
        internal static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TallaTix", "WayfinderUpdater");
        internal static readonly string SettingsFile = Path.Combine(Home, "settings.json");

        [STAThread]
        static void Main(string[] args)
        {
            // No arguments means a plain setup launch; anything else must be exactly "--uri" plus
            // the update address, or the updater exits without opening its window.
            if (args.Length != 0 && !UpdaterCore.IsUpdateUri(args))
            {
                MessageBox.Show("This updater accepts only the Wayfinder update button or a normal setup launch.", "Wayfinder updater");
                return;
            }
            bool instanceOwned;
            // The mutex name carries the user's SID (the user name where the platform has no SIDs),
            // so one copy runs per user while other users on the machine are unaffected.
            using (var mutex = new System.Threading.Mutex(true, @"Local\TallaTix.WayfinderUpdater." + (Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Security.Principal.WindowsIdentity.GetCurrent().User.Value : Environment.UserName), out instanceOwned))
            {
                if (!instanceOwned)
                {
                    MessageBox.Show("The Wayfinder updater is already open. Check its window for progress.", "Wayfinder updater");
                    return;
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new UpdaterForm(UpdaterCore.IsUpdateUri(args)));
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Lowercase property name matches the JSON key, since JavaScriptSerializer maps members by
    /// name.
    /// </summary>
    public sealed class UpdaterSettings { public string profile { get; set; } }
}
