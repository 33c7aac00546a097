/*
 * Builds a temporary plugin folder of manifests and a file used as a map bundle, registers maps,
 * then starts the plugin once. The tests check manifest discovery and its logged faults, catalog
 * order and duplicate refusal. They also cover the load handshake between a hooked host and a
 * second in-process client, and a hooked client answering another server.
 */
using BepInEx;
using FishNet.Managing;
using GMMapLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The API is static: the tests of one class run one at a time, and the plugin starts once.
public class PluginTests
{
    /// <summary>
    /// One folder for the whole run, shared by every test.
    /// </summary>
    private static readonly string Root = Directory.CreateTempSubdirectory().FullName;
    private static readonly StringWriter Log = new();

    static PluginTests()
    {
        // A good manifest, nested, then one a fault: schema, rooted, escaping, no id, duplicate id, empty.
        Directory.CreateDirectory(Path.Combine(Root, "a", "b"));
        // Each entry is a manifest path and the JSON text from the schemaVersion value on; the
        // fixed fields come first. For example, a/b/n gets schemaVersion 1 and id n.
        foreach (var (name, fields) in new[] { ("a/b/n", "1,'id':'n'"), ("v", "2,'id':'v'"), ("r", "1,'id':'r','bundle':'/m'"),
                     ("e", "1,'id':'e','bundle':'../m'"), ("i", "1"), ("d", "1,'id':'shared'") })
        {
            File.WriteAllText(Path.Combine(Root, name + ".gmmap.json"), $"{{'gameModeId':'m','displayName':'D','scene':'S','bundle':'m','schemaVersion':{fields}}}");
        }

        File.WriteAllText(Path.Combine(Root, "x.gmmap.json"), "null");
        File.WriteAllText(Path.Combine(Root, "arena"), "Assets/Maps/Arena.unity");
        foreach (var id in new[] { "shared", "lacking", "versioned", "missing", "noscene" })
        {
            // missing points at a file that does not exist and noscene names scene S. Every other
            // map points at arena with scene Arena. These maps are registered before the plugin
            // starts, so manifest d's id shared is a duplicate.
            GMMapApi.Register(new(id, "net", id, Path.Combine(Root, id == "missing" ? id : "arena"), id == "noscene" ? "S" : "Arena"));
        }

        // Console output is kept in Log, which the discovery test searches for fault messages.
        Console.SetOut(Log);
        Paths.PluginPath = Root;
        new GameObject().AddComponent<Plugin>();
    }

    private static bool ArenaLoaded => SceneManager.GetSceneByName("Arena").isLoaded;

    [Fact]
    public void DiscoversNestedManifestsAndLogsEachFault()
    {
        Assert.True(GMMapApi.Catalog.TryGet("n", out var map));
        // The bundle path is taken relative to the manifest's folder a/b, and the version is 1
        // without one in the manifest.
        Assert.Equal((Path.Combine(Root, "a", "b", "m"), 1), (map.BundlePath, map.NetworkVersion));
        Assert.All(["schemaVersion 2", "relative", "escapes", "non-empty", "'shared' is already", "empty."],
            fault => Assert.Contains(fault, Log.ToString()));
    }

    [Fact]
    public void RegisterKeepsOrderAndRefusesDuplicateIds()
    {
        var count = GMMapApi.Catalog.All.Count;
        GMMapDefinition b = new("o.b", "o", "B", "b", "B"), a = new("o.a", "o", "A", "a", "A");
        GMMapApi.Register(b);
        GMMapApi.Register(a);
        Assert.Throws<InvalidOperationException>(() => GMMapApi.Register(new("o.a", "p", "A", "a", "A")));
        // Skip(count) passes over maps registered earlier; b stays before a, so order is by
        // registration.
        Assert.Equal([b, a], GMMapApi.Catalog.All.Skip(count));
        Assert.Equal([b, a], GMMapApi.Catalog.ForMode("o"));
        // Lookup is case-sensitive: O.A is not found.
        Assert.True(GMMapApi.Catalog.TryGet("o.a", out var found) && found == a && !GMMapApi.Catalog.TryGet("O.A", out _));
    }

    [Fact]
    public void LoadsOnEveryPlayerOnlyWhenItCan()
    {
        var events = new List<string>();
        GMMapApi.LocalMapLoaded += map => events.Add("local");
        GMMapApi.AllClientsLoaded += map => events.Add("all");
        GMMapApi.MapLoadFailed += (id, error) => events.Add(error);
        GMMapApi.MapUnloaded += () => events.Add("unloaded");
        var host = new GameObject().AddComponent<NetworkManager>();
        host.ServerManager.StartConnection();
        host.ClientManager.StartConnection();
        var requests = new List<MapLoadRequest>();
        // Built with new rather than AddComponent, so no Awake or patch runs; the peer has only
        // the test's handlers and sends its hello by hand.
        var peer = new NetworkManager().ClientManager;
        peer.RegisterBroadcast<MapLoadRequest>((request, _) => requests.Add(request));
        peer.StartConnection();
        peer.Broadcast(new MapCatalogHello(["shared", "versioned", "missing"], [1, 2, 1]));
        // Answers for the peer, echoing the id of the request it received at that index.
        var answer = (int request, bool success) =>
            peer.Broadcast(new MapLoadResult(requests[request].RequestId, "shared", success, "boom"));
        // versioned is dropped because the peer holds version 2, and lacking is absent from the
        // hello. missing stays because only hellos are checked.
        Assert.Equal(["shared", "missing"], GMMapApi.SessionMaps("net").Select(map => map.Id));
        var refusals = new[] { "unknown", "lacking" }.Select(Refusal).ToList();
        refusals.Add(GMMapApi.TryUnloadForAll(out var error) ? "" : error);
        // The host's client loads at once, but the peer has not answered, so the request stays
        // open.
        Assert.True(GMMapApi.TryLoadForAll("shared", out _) && ArenaLoaded);
        refusals.Add(Refusal("shared"));
        // The peer's failure aborts the request, so the host unloads Arena and reports boom.
        answer(0, false);
        Assert.False(ArenaLoaded || GMMapApi.IsLoading);
        Assert.True(GMMapApi.TryLoadForAll("shared", out _));
        // Reuses the first request's id, now stale, so it is ignored and the second load stays
        // pending.
        answer(0, false);
        Assert.True(GMMapApi.IsLoading);
        answer(1, true);
        // Refused now because a map is active.
        refusals.Add(Refusal("shared"));
        Assert.True(GMMapApi.TryUnloadForAll(out _) && !ArenaLoaded);
        Assert.Equal(["local", "boom", "local", "all", "unloaded"], events);
        Assert.Matches("not registered.*Not every.*No map.*loading.*active", string.Join(" ", refusals));
    }

    private static string Refusal(string mapId) => GMMapApi.TryLoadForAll(mapId, out var error) ? "loaded" : error;

    [Fact]
    public void AnswersTheRequestsOfAnotherServer()
    {
        // A separate unhooked server; the hooked client below joins it because it was started
        // last.
        var server = new NetworkManager().ServerManager;
        var results = new List<MapLoadResult>();
        server.RegisterBroadcast<MapLoadResult>((_, result, _) => results.Add(result));
        server.StartConnection();
        new GameObject().AddComponent<NetworkManager>().ClientManager.StartConnection();
        // The hooked manager's own server never started, so loads are refused and no maps are
        // offered.
        Assert.Contains("not started", Refusal("shared"));
        Assert.Empty(GMMapApi.SessionMaps("net"));
        // Expected outcomes: unknown id and wrong version are not installed, missing has no bundle
        // file, noscene lacks its scene, and the last loads. Each answer arrives at once, so
        // results.Count numbers the requests 0 to 4.
        foreach (var (mapId, version) in new[] { ("unknown", 1), ("shared", 2), ("missing", 1), ("noscene", 1), ("shared", 1) })
        {
            server.Broadcast(new MapLoadRequest(results.Count, mapId, version));
        }

        // Unloads the map the last request loaded, so Arena is not left loaded.
        server.Broadcast(new MapUnloadRequest());
        Assert.Equal([false, false, false, false, true], results.Select(result => result.Success));
        Assert.Matches("installed.*installed.*Could not load.*no scene", string.Join(" ", results.Select(result => result.Error)));
    }
}
