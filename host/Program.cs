// The host example: the game with its mod loader. Usage: Host [--dir FOLDER] PLUGIN.dll ...
// Lays out FOLDER/BepInEx, loads the plugins, loads a world, then runs frames at a fixed step;
// each line on standard input goes to the game's console; "quit" or the end of input ends it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = "host-run";
            var plugins = args.ToList();
            int dir = plugins.IndexOf("--dir");
            if (dir >= 0 && dir + 1 < plugins.Count) { folder = plugins[dir + 1]; plugins.RemoveRange(dir, 2); }

            GameHost.Prepare(folder);
            GameHost.Load(plugins.ToArray());
            GameHost.LoadWorld();
            System.Console.WriteLine($"World loaded; game folder {BepInEx.Paths.GameRootPath}");

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double next = 0;
            while (true)
            {
                Frame.Step(GameHost.FrameStep);
                next += GameHost.FrameStep;
                if (lines.TryTake(out string line))
                {
                    if (line.Trim() == "quit") break;
                    System.Console.WriteLine("> " + line);
                    GameHost.Type(line);
                }
                else if (lines.IsCompleted) break;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else next = clock.Elapsed.TotalSeconds;
            }
            GameHost.Stop();
            System.Console.WriteLine("Game closed");
            return 0;
        }
    }
}
