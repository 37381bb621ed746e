// Loads Wayfinder as the host does, on a free loopback port, and talks to its bridge as the map
// page in a browser would.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Host;
using UnityEngine;
using ValheimWayfinder;

public abstract class BridgeTest : HostTest
{
    protected const string Guid = "local.bram.valheimwayfinder";
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    protected readonly int Port;
    protected readonly string Observations = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "observations");
    protected Plugin Plugin;

    protected BridgeTest()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        if (Directory.Exists(Observations)) Directory.Delete(Observations, true);
    }

    protected string Url(string path) => $"http://127.0.0.1:{Port}{path}";
    protected string Origin => $"http://127.0.0.1:{Port}";

    /// <summary>Writes the settings file (bridge port first) and loads the plugin.</summary>
    protected Plugin Load(string settings = "", params System.Reflection.Assembly[] alongside)
    {
        File.WriteAllText(ConfigFile(Guid), $"[Bridge]\nPort = {Port}\n[Scan performance]\nFrameBudgetMilliseconds = 2\n{settings}");
        return Plugin = GameHost.Load(alongside.Append(typeof(Plugin).Assembly).ToArray()).OfType<Plugin>().Single();
    }

    protected HttpResponseMessage Send(HttpRequestMessage request) => Http.SendAsync(request).GetAwaiter().GetResult();
    protected HttpResponseMessage Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, Url(path)));
    protected static byte[] Bytes(HttpResponseMessage response) => response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    protected static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    protected JsonElement Json(string path) => JsonDocument.Parse(Text(Get(path))).RootElement;
    protected JsonElement State => Json("/api/state");

    /// <summary>A POST from the local map page, with the write token and a request id.</summary>
    protected HttpResponseMessage Post(string path, string json, string id = null, string token = null, string contentType = "application/json")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(json)) };
        request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        request.Headers.Add("Origin", Origin);
        request.Headers.Add("X-Wayfinder-Token", token ?? State.GetProperty("pinWriteToken").GetString());
        request.Headers.Add("X-Wayfinder-Request", id ?? System.Guid.NewGuid().ToString());
        return Send(request);
    }

    /// <summary>The world, seed and player fields that every write repeats.</summary>
    protected string Identity()
    {
        JsonElement state = State;
        return $"\"protocol\":1,\"worldId\":\"{state.GetProperty("worldId").GetString()}\",\"seed\":\"{state.GetProperty("seed").GetString()}\",\"playerId\":\"{state.GetProperty("playerId").GetString()}\"";
    }

    /// <summary>
    /// Lets the game run while the map page polls the bridge once a second. Each simulated second
    /// also leaves the plugin's background worker a little real time, as a real second would.
    /// </summary>
    protected void Play(float seconds)
    {
        for (float t = 0f; t < seconds; t += 1f)
        {
            GameHost.Run(1f);
            Get("/api/state").Dispose();
            System.Threading.Thread.Sleep(10);
        }
    }

    /// <summary>Plays until the condition holds, at most the given seconds.</summary>
    protected bool PlayUntil(Func<bool> done, float seconds = 60f)
    {
        for (float t = 0f; t < seconds; t += 1f)
        {
            Play(1f);
            if (done()) return true;
        }
        return false;
    }

    /// <summary>Plays until the queued job's status leaves "queued".</summary>
    protected JsonElement Finish(string jobs, HttpResponseMessage accepted)
    {
        string id = JsonDocument.Parse(Text(accepted)).RootElement.GetProperty("id").GetString();
        JsonElement job = default;
        PlayUntil(() => (job = Json($"{jobs}/{id}")).GetProperty("status").GetString() != "queued", 30f);
        return job;
    }

    protected static GameObject Spawn(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    public override void Dispose()
    {
        base.Dispose();
        if (Directory.Exists(Observations)) Directory.Delete(Observations, true);
    }
}
