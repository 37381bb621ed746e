/*
 * Validates a published manifest, checks the ZIP bytes against its size and SHA-256, and unpacks
 * the archive into memory under path, size and content rules before any disk change. Install
 * builds a full copy of the plugin folder in staging, overlays the new files, checks the DLL's
 * assembly version, and swaps folders through the caller's move callback. A pending.json record
 * written before the swap lets Recover restore the old folder later. Path helpers that refuse
 * reparse points and escapes from a parent folder guard the file operations throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TallaTix.WayfinderUpdater
{
    public sealed class UpdateManifest
    {
        public int schemaVersion { get; set; }
        public string modVersion { get; set; }
        public string siteVersion { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
    }

    public sealed class RecoveryRecord { public string plugin { get; set; } public string backup { get; set; } }

    public static class UpdaterCore
    {
        public const string AppUrl = "https://wayfinder.example/";
        public const string ManifestUrl = "https://wayfinder.example/update-manifest.json";
        public const string PackageUrl = "https://wayfinder.example/Wayfinder-Mod.zip";
        /// <summary>
        /// Caps of 32 MiB for the download and 128 MiB for the summed uncompressed entry lengths.
        /// </summary>
        public const long MaxDownload = 32 * 1024 * 1024;
        public const long MaxExpanded = 128 * 1024 * 1024;
        public readonly static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };

        /// <summary>
        /// Trailing separators are trimmed so two spellings of one folder compare equal, which
        /// Within and FindPlugin rely on.
        /// </summary>
        public static string Full(string value) { return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        public static string Within(string parent, string value)
        {
            string root = Full(parent), full = Full(value);
            // Requiring root plus a separator stops a sibling such as "pluginsX" from passing as
            // inside "plugins", and also rejects the root itself; case is ignored.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A file path escaped its allowed folder.");
            return full;
        }
        public static void NoLinks(string value)
        {
            // Climbs from the path through every ancestor to the drive root, so a link anywhere
            // above the target is refused; parts that do not exist yet are skipped.
            for (string path = Full(value); !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
                if ((Directory.Exists(path) || File.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked folders/files are not supported by the updater. Use the manual download for this profile.");
        }
        public static string ValidateProfile(string value)
        {
            string full = Full(value); NoLinks(full);
            // The profile must hold BepInEx/core/BepInEx.dll and BepInEx/plugins, which rejects
            // the BepInEx folder chosen by mistake.
            if (!File.Exists(Path.Combine(full, "BepInEx", "core", "BepInEx.dll")) || !Directory.Exists(Path.Combine(full, "BepInEx", "plugins"))) throw new InvalidDataException("Choose the Valheim profile folder containing BepInEx, not the BepInEx folder itself.");
            return full;
        }
        public static bool GameRunning()
        {
            var processes = Process.GetProcessesByName("valheim");
            try { return processes.Length != 0; }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
        /// <summary>
        /// Lazily yields files depth-first, checking each folder and file for links, so a link deep
        /// in the tree throws only when enumeration reaches it.
        /// </summary>
        private static IEnumerable<string> WalkFiles(string root)
        {
            NoLinks(root);
            foreach (string file in Directory.GetFiles(root)) { NoLinks(file); yield return file; }
            foreach (string directory in Directory.GetDirectories(root))
                foreach (string path in WalkFiles(directory)) yield return path;
        }
        public static string FindPlugin(string profile)
        {
            string plugins = Path.Combine(ValidateProfile(profile), "BepInEx", "plugins");
            // Take(3) ends the walk once three copies are found; any count above one aborts.
            var dlls = WalkFiles(plugins).Where(p => string.Equals(Path.GetFileName(p), "ValheimWayfinder.dll", StringComparison.OrdinalIgnoreCase)).Take(3).ToArray();
            if (dlls.Length > 1) throw new InvalidDataException("More than one Wayfinder DLL was found. Remove the duplicate mod installation before using the updater.");
            // One DLL makes its own folder the target, e.g.
            // plugins/Wayfinder/bin/ValheimWayfinder.dll selects plugins/Wayfinder/bin; with none,
            // plugins/Wayfinder is used.
            string folder = dlls.Length == 1 ? Path.GetDirectoryName(dlls[0]) : Path.Combine(plugins, "Wayfinder");
            // A DLL lying directly in plugins would make the whole plugins folder the swap target,
            // so that case throws.
            if (string.Equals(Full(folder), Full(plugins), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Wayfinder needs its own folder under BepInEx/plugins. The updater will not replace the whole plugins folder.");
            return Within(plugins, folder);
        }
        public static bool IsUpdateUri(string[] args) { return args.Length == 2 && args[0] == "--uri" && (args[1] == "wayfinder-update://update" || args[1] == "wayfinder-update://update/"); }
        /// <summary>
        /// Lowercase hex without dashes, 64 characters, the form ValidateManifest demands of the
        /// published sha256.
        /// </summary>
        public static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public static void ValidateManifest(UpdateManifest manifest)
        {
            // The URL must equal PackageUrl exactly, the size must be 1 to MaxDownload bytes, and
            // both versions three dotted numbers such as 1.4.2; null strings count as empty and
            // fail.
            if (manifest == null || manifest.schemaVersion != 1 || manifest.downloadUrl != PackageUrl || manifest.bytes <= 0 || manifest.bytes > MaxDownload || !Regex.IsMatch(manifest.sha256 ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(manifest.modVersion ?? "", @"^\d+\.\d+\.\d+$") || !Regex.IsMatch(manifest.siteVersion ?? "", @"^\d+\.\d+\.\d+$"))
                throw new InvalidDataException("The published update information is invalid. No files were changed.");
        }
        public static Dictionary<string, byte[]> ReadPackage(byte[] bytes, UpdateManifest manifest)
        {
            ValidateManifest(manifest);
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Size and hash are checked on the raw bytes before the archive is opened, so no
            // unverified ZIP is parsed.
            if (bytes.LongLength != manifest.bytes || Hash(bytes) != manifest.sha256) throw new InvalidDataException("The downloaded ZIP did not match its published size/hash. No files were changed.");
            long expanded = 0;
            using (var source = new MemoryStream(bytes, false))
            using (var zip = new ZipArchive(source, ZipArchiveMode.Read))
            {
                if (zip.Entries.Count > 2000) throw new InvalidDataException("Too many files in the update.");
                foreach (var entry in zip.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Refuses absolute paths, colons, "." and ".." segments, and entries whose
                    // upper 16 external-attribute bits carry the Unix symbolic-link file type.
                    if (name.StartsWith("/") || name.Contains(":") || name.Split('/').Any(p => p == ".." || p == ".") || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Unsafe ZIP entry.");
                    // Subtracting instead of adding keeps the total from overflowing; e.g. with
                    // 100 MiB counted, a 40 MiB entry fails because 100 > 128 - 40.
                    if (entry.Length < 0 || entry.Length > MaxExpanded || expanded > MaxExpanded - entry.Length) throw new InvalidDataException("The update expands beyond its size limit.");
                    expanded += entry.Length;
                    // Entries outside Wayfinder/ and directory entries are skipped but still count
                    // toward the size limit.
                    if (!name.StartsWith("Wayfinder/", StringComparison.Ordinal) || name.EndsWith("/")) continue;
                    // 10 is the length of "Wayfinder/", so "Wayfinder/web/app.mjs" becomes
                    // "web/app.mjs".
                    string relative = name.Substring(10);
                    // Empty segments, names ending in a dot or space, and reserved device names
                    // such as NUL or COM1, bare or with an extension, are refused.
                    if (relative.Length == 0 || relative.Split('/').Any(p => p.Length == 0 || p.EndsWith(".") || p.EndsWith(" ")) || Regex.IsMatch(relative, @"(^|/)(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|/|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Invalid Windows file name in update.");
                    // Keeping these paths out of the package means the overlay in Install cannot
                    // overwrite local settings or observations in the staged copy.
                    if (relative.StartsWith("observations/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("config/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("_state/", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("An update must not contain player settings or observations.");
                    // The dictionary ignores case, so "Web/App.mjs" and "web/app.mjs" count as
                    // duplicates.
                    if (files.ContainsKey(relative)) throw new InvalidDataException("Duplicate file in ZIP.");
                    using (Stream input = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        byte[] chunk = new byte[32768]; int count; long read = 0;
                        // Bytes are counted independently of the declared length, so a stream
                        // yielding more than declared stops at the first extra chunk.
                        while ((count = input.Read(chunk, 0, chunk.Length)) != 0) { read += count; if (read > entry.Length || read > MaxExpanded) throw new InvalidDataException("Invalid ZIP entry size."); buffer.Write(chunk, 0, count); }
                        if (read != entry.Length) throw new InvalidDataException("Incomplete ZIP entry.");
                        files.Add(relative, buffer.ToArray());
                    }
                }
            }
            if (!files.ContainsKey("ValheimWayfinder.dll") || !files.ContainsKey("web/index.html") || !files.ContainsKey("web/app.mjs") || !files.ContainsKey("web/core.mjs") || !files.ContainsKey("RELEASE.json")) throw new InvalidDataException("The package is missing required Wayfinder files.");
            var release = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(files["RELEASE.json"]));
            // RELEASE.json versions must equal the manifest's, tying unpacked content to the
            // verified metadata.
            if (!release.ContainsKey("modVersion") || !release.ContainsKey("siteVersion") || Convert.ToString(release["modVersion"]) != manifest.modVersion || Convert.ToString(release["siteVersion"]) != manifest.siteVersion) throw new InvalidDataException("The package's release versions do not match the update information.");
            return files;
        }
        /// <summary>
        /// Recursive copy that refuses links, never overwrites, and calls ensureClosed before every
        /// file.
        /// </summary>
        private static void CopyTree(string source, string destination, Action ensureClosed)
        {
            NoLinks(source); Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source)) { ensureClosed(); NoLinks(file); File.Copy(file, Within(destination, Path.Combine(destination, Path.GetFileName(file))), false); }
            foreach (string directory in Directory.GetDirectories(source)) CopyTree(directory, Within(destination, Path.Combine(destination, Path.GetFileName(directory))), ensureClosed);
        }

        private static string RecoveryPath(string profile) { return Path.Combine(profile, "WayfinderUpdaterStaging", "pending.json"); }

        /// <summary>
        /// Install calls this first, so a record left by an interrupted swap is settled before
        /// anything else; with no record it returns at once.
        /// </summary>
        public static void Recover(string profile, Action ensureClosed, Action<string> log)
        {
            profile = ValidateProfile(profile);
            string recovery = RecoveryPath(profile);
            if (!File.Exists(recovery)) return;
            NoLinks(recovery);
            var record = Json.Deserialize<RecoveryRecord>(File.ReadAllText(recovery));
            // Both recorded paths must still lie inside their expected folders, so the record
            // cannot direct a move outside them.
            string plugin = Within(Path.Combine(profile, "BepInEx", "plugins"), record.plugin);
            string backup = Within(Path.Combine(profile, "WayfinderUpdaterBackups"), record.backup);
            NoLinks(plugin); NoLinks(backup); ensureClosed();
            // The old folder had been moved out and nothing was published, so the backup is moved
            // back. If a plugin DLL already exists, the install had finished, and if neither folder
            // exists, a first install stopped before publishing: either way only the record is stale.
            if (!Directory.Exists(plugin) && Directory.Exists(backup)) { Directory.Move(backup, plugin); log("Recovered the previous Wayfinder installation after an interrupted update."); }
            else if ((Directory.Exists(plugin) || Directory.Exists(backup)) && !File.Exists(Path.Combine(plugin, "ValheimWayfinder.dll"))) throw new InvalidDataException("An interrupted update needs attention. Your previous files are in " + backup);
            File.Delete(recovery);
        }

        /// <summary>
        /// Returns the backup path when an existing folder was moved aside, or null when already up
        /// to date or on a first install; critical is set true before the record is written and
        /// false on every exit.
        /// </summary>
        public static string Install(string profile, Dictionary<string, byte[]> files, UpdateManifest manifest, Action ensureClosed, Action<bool> critical, Action<string> log, Action<string, string> move)
        {
            profile = ValidateProfile(profile);
            Recover(profile, ensureClosed, log);
            string plugin = FindPlugin(profile);
            string staging = Within(profile, Path.Combine(profile, "WayfinderUpdaterStaging"));
            string newFolder = Within(staging, Path.Combine(staging, Guid.NewGuid().ToString("N")));
            string backups = Within(profile, Path.Combine(profile, "WayfinderUpdaterBackups"));
            string backup = Within(backups, Path.Combine(backups, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")));
            NoLinks(staging); NoLinks(backups); Directory.CreateDirectory(staging); Directory.CreateDirectory(backups);
            bool oldMoved = false, published = false;
            try
            {
                ensureClosed(); log("Preparing the update and preserving your existing Wayfinder files...");
                // Staging starts from a full copy of the current folder, so files absent from the
                // package survive the swap.
                if (Directory.Exists(plugin)) CopyTree(plugin, newFolder, ensureClosed); else Directory.CreateDirectory(newFolder);
                foreach (var item in files)
                {
                    string target = Within(newFolder, Path.Combine(newFolder, item.Key.Replace('/', Path.DirectorySeparatorChar)));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target, item.Value);
                }
                var dllName = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(newFolder, "ValheimWayfinder.dll"));
                if (dllName.Name != "ValheimWayfinder" || dllName.Version.ToString(3) != manifest.modVersion) throw new InvalidDataException("The mod DLL version does not match the published release.");
                string currentDll = Path.Combine(plugin, "ValheimWayfinder.dll");
                // Only a strictly newer installed DLL blocks the run; equal versions go on to the
                // content comparison.
                if (File.Exists(currentDll) && System.Reflection.AssemblyName.GetAssemblyName(currentDll).Version > dllName.Version) throw new InvalidDataException("Your installed mod is newer than the published version. No downgrade was installed.");
                // When every package file already exists with the same hash, the swap is skipped
                // and the finally block removes the staging copy.
                if (Directory.Exists(plugin) && files.All(item => { string p = Within(plugin, Path.Combine(plugin, item.Key.Replace('/', Path.DirectorySeparatorChar))); return File.Exists(p) && Hash(File.ReadAllBytes(p)) == Hash(item.Value); }))
                { log("Wayfinder and its local map are already up to date."); return null; }
                ensureClosed(); critical(true);
                log("Installing Wayfinder. Keep Valheim closed until this finishes.");
                // Written before the first move, so an interruption between moves leaves Recover
                // what it needs to restore the old folder.
                File.WriteAllText(RecoveryPath(profile), Json.Serialize(new RecoveryRecord { plugin = plugin, backup = backup }));
                if (Directory.Exists(plugin)) { ensureClosed(); move(plugin, backup); oldMoved = true; }
                ensureClosed(); move(newFolder, plugin); published = true;
                File.Delete(RecoveryPath(profile));
                log("Installed mod " + manifest.modVersion + " / local map " + manifest.siteVersion + ". You can launch Valheim now.");
                return oldMoved ? backup : null;
            }
            catch
            {
                // The old folder was moved aside but the new one never arrived, so the backup is
                // moved back.
                if (oldMoved && !published) { log("Restoring the previous Wayfinder files..."); ensureClosed(); if (!Directory.Exists(plugin)) Directory.Move(backup, plugin); }
                // The record is dropped only when no recovery is pending; if plugin is still
                // missing it stays for Recover on the next run.
                if (!oldMoved || Directory.Exists(plugin)) { string recovery = RecoveryPath(profile); if (File.Exists(recovery)) File.Delete(recovery); }
                throw;
            }
            finally
            {
                critical(false);
                // Runs on every exit path, confirming the staging copy still lies inside staging
                // and holds no links before deleting it.
                if (Directory.Exists(newFolder)) { Within(staging, newFolder); NoLinks(newFolder); Directory.Delete(newFolder, true); }
            }
        }
    }
}
