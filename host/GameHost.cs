// The host's part: lays out the mod loader's folders, loads a world in the stand-in game, loads
// plugins through the Chainloader and runs frames. Tests use it the same way as Program does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class GameHost
    {
        public const float FrameStep = 0.02f;

        /// <summary>Lays out BepInEx/config and BepInEx/plugins under the game folder and loads a world.</summary>
        public static Player Start(string gameFolder, string playerName = "Stranger")
        {
            Prepare(gameFolder);
            return LoadWorld(playerName);
        }

        /// <summary>Lays out BepInEx/config and BepInEx/plugins under the game folder, as the game's start does.</summary>
        public static void Prepare(string gameFolder)
        {
            Paths.SetGameRoot(gameFolder);
            Application.persistentDataPath = Paths.GameRootPath;
        }

        /// <summary>Loads a world with one local player, as from the main menu.</summary>
        public static Player LoadWorld(string playerName = "Stranger")
        {
            Player player = StandInGame.Start(playerName);
            HostCommands.Register();
            return player;
        }

        /// <summary>Loads the plugins in the given assemblies, as the mod loader does at game start.</summary>
        public static List<BaseUnityPlugin> Load(params string[] assemblyPaths) =>
            Chainloader.Load(assemblyPaths.Select(p => Chainloader.LoadAssembly(Path.GetFullPath(p))).ToArray());

        public static List<BaseUnityPlugin> Load(params Assembly[] assemblies) => Chainloader.Load(assemblies);

        /// <summary>Runs frames for the given simulated seconds.</summary>
        public static void Run(float seconds) => Frame.Run(seconds, FrameStep);

        /// <summary>A line typed in the game's console.</summary>
        public static void Type(string line) => global::Console.instance.TryRunCommand(line);

        /// <summary>Unloads every plugin and the world.</summary>
        public static void Stop()
        {
            foreach (BaseUnityPlugin plugin in Chainloader.Plugins) UnityEngine.Object.Destroy(plugin);
            Chainloader.PluginInfos.Clear();
            StandInGame.Shutdown();
        }
    }
}
