// Stand-in for the mod loader's plugin model: the plugin attributes, BaseUnityPlugin, PluginInfo,
// Paths, and the Chainloader that finds, orders and starts plugins.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // A type without BepInPlugin fails here with a NullReferenceException on metadata,
            // whereas BepInEx throws an InvalidOperationException that names the missing
            // attribute.
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info.Type == GetType()
                ? info
                : new PluginInfo { Metadata = metadata, Type = GetType(), Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        /// <summary>
        /// This is a fixed name under the game folder that nothing checks exists, whereas BepInEx
        /// takes this path from the running game process.
        /// </summary>
        public static string ExecutablePath => Path.Combine(GameRootPath, "valheim");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");

        /// <summary>Points the loader at a game folder and lays out BepInEx/config and BepInEx/plugins.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    /// <summary>Runs work queued from other threads on the main thread, in the next frame.</summary>
    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private static readonly Queue<Action> s_queue = new Queue<Action>();
        private static int s_mainThread = Thread.CurrentThread.ManagedThreadId;
        public static ThreadingHelper Instance { get; internal set; }
        public static ISynchronizeInvoke SynchronizingObject => Instance;

        private void Awake() { Instance = this; s_mainThread = Thread.CurrentThread.ManagedThreadId; }

        private void Update()
        {
            lock (s_queue)
                while (s_queue.Count > 0)
                {
                    try { s_queue.Dequeue()(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        public bool InvokeRequired => Thread.CurrentThread.ManagedThreadId != s_mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var task = new System.Threading.Tasks.TaskCompletionSource<object>();
            lock (s_queue) s_queue.Enqueue(() => task.SetResult(method.DynamicInvoke(args)));
            return task.Task;
        }

        public object EndInvoke(IAsyncResult result) => ((System.Threading.Tasks.Task<object>)result).Result;
        public object Invoke(Delegate method, object[] args) => InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(i => i.Instance).Where(p => p).ToList();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plugin DLL in a plugins folder (and its subfolders).</summary>
        public static List<BaseUnityPlugin> LoadFolder(string pluginsFolder) =>
            Load(Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories).Select(LoadAssembly).ToArray());

        public static Assembly LoadAssembly(string path) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.Location == Path.GetFullPath(path))
            ?? Assembly.LoadFrom(path);

        /// <summary>Finds the plugins of the given assemblies, orders them by dependency and starts them.</summary>
        public static List<BaseUnityPlugin> Load(params Assembly[] assemblies)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                ManagerObject.AddComponent<ThreadingHelper>();
            }

            var found = new Dictionary<string, PluginInfo>();
            // BepInProcess attributes are never read here, so a plugin found is started whatever
            // the process, whereas BepInEx skips a plugin whose process filters do not include the
            // running game.
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    // Of several plugins sharing one GUID, the first met in the assemblies given
                    // wins, whereas BepInEx keeps the one with the highest version and skips the
                    // others.
                    if (found.ContainsKey(metadata.GUID) || PluginInfos.TryGetValue(metadata.GUID, out var old) && old.Instance)
                    {
                        Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}] because a plugin with GUID {metadata.GUID} is already loaded.");
                        continue;
                    }
                    found[metadata.GUID] = new PluginInfo
                    {
                        Metadata = metadata,
                        Type = type,
                        Location = assembly.Location,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                        Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>().ToList(),
                    };
                }

            var loaded = new List<BaseUnityPlugin>();
            foreach (PluginInfo info in Order(found))
            {
                string missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !Available(d.DependencyGUID, out var dep) || d.MinimumVersion != null && dep.Metadata.Version < d.MinimumVersion)
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {missing}");
                    continue;
                }
                string clash = info.Incompatibilities.Select(i => i.IncompatibilityGUID)
                    .FirstOrDefault(g => Available(g, out _) || found.ContainsKey(g) && Order(found).TakeWhile(p => p != info).Any(p => p.Metadata.GUID == g));
                if (clash != null)
                {
                    Log.LogError($"Could not load [{info}] because it is incompatible with: {clash}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                    loaded.Add(plugin);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e.InnerException ?? e}");
                }
            }
            Log.LogMessage($"Chainloader startup complete");
            return loaded;
        }

        private static bool Available(string guid, out PluginInfo info) => PluginInfos.TryGetValue(guid, out info) && info.Instance;

        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var ordered = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                // A dependency cycle is cut here with no message, and its members are then ordered
                // and checked as usual, whereas BepInEx skips plugins with cyclic dependencies and
                // logs it.
                if (ordered.Contains(info) || !visiting.Add(info.Metadata.GUID)) return;
                foreach (var dep in info.Dependencies)
                    if (found.TryGetValue(dep.DependencyGUID, out var first)) Visit(first);
                ordered.Add(info);
            }
            foreach (PluginInfo info in found.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info);
            return ordered;
        }
    }
}
