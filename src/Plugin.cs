/*
 * Loads community maps on every connected player at once. At start the plugin validates the API,
 * discovers manifests, and patches NetworkManager.Awake so each network manager is hooked.
 * GMMapRuntime holds one asset bundle and its additively loaded scene at a time. GMMapNetwork runs
 * both sides of a load. Clients send their map ids and versions on authenticating. The server
 * offers only maps every client holds at the same version, broadcasts a numbered load request and
 * collects one result per client. Then it either reports all loaded or broadcasts an abort. All
 * state is static, so there is one manager and one pending request per process.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GMMapLoader;

[BepInPlugin("GMMapLoader", "GM Map Loader", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Null until Awake runs, so logging before the plugin starts throws.
    /// </summary>
    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        Log = Logger;
        // Discovery runs before the patch, so the catalog is filled before any hooked
        // NetworkManager reads it in Attach.
        GMMapApi.Validate();
        GMMapManifestDiscovery.Discover();
        new Harmony("GMMapLoader").PatchAll(typeof(Plugin).Assembly);
    }
}

[HarmonyPatch(typeof(NetworkManager), "Awake")]
internal static class NetworkManagerAwakePatch
{
    /// <summary>
    /// Runs after every NetworkManager.Awake; a later manager replaces _manager and adds its own
    /// handlers, while Hellos keeps earlier entries.
    /// </summary>
    private static void Postfix(NetworkManager __instance) => GMMapNetwork.Attach(__instance);
}

internal static class GMMapRuntime
{
    private static AssetBundle? _bundle;

    public static GMMapDefinition? ActiveMap { get; private set; }
    public static bool IsLoading { get; private set; }

    /// <summary>Returns the error of a load that fails to start, else calls loaded when done.</summary>
    internal static string? Load(GMMapDefinition definition, Action loaded)
    {
        // Releasing the previous bundle and scene first keeps at most one map held.
        Unload();
        _bundle = AssetBundle.LoadFromFile(definition.BundlePath);
        // A null operation while the bundle did load is read as the scene being absent from it.
        var operation = _bundle is null ? null : SceneManager.LoadSceneAsync(definition.SceneName, LoadSceneMode.Additive);
        if (operation is null)
        {
            var error = _bundle is null
                ? $"Could not load the bundle '{definition.BundlePath}'."
                : $"The bundle holds no scene '{definition.SceneName}'.";
            // Releases a bundle that loaded but had no scene, so a failed start leaves nothing
            // held.
            Unload();
            return error;
        }

        IsLoading = true;
        // ActiveMap is set only on completion, so during a load it stays null while IsLoading is
        // true.
        operation.completed += _ =>
        {
            ActiveMap = definition;
            IsLoading = false;
            loaded();
        };
        return null;
    }

    internal static void Unload()
    {
        if (ActiveMap is not null)
        {
            SceneManager.UnloadSceneAsync(ActiveMap.SceneName);
        }

        // Passing true also destroys the objects already loaded from the bundle.
        _bundle?.Unload(true);
        _bundle = null;
        ActiveMap = null;
    }
}

internal static class GMMapNetwork
{
    /// <summary>
    /// Server side: the last hello of each connection, replaced when a client sends another.
    /// </summary>
    private static readonly Dictionary<NetworkConnection, MapCatalogHello> Hellos = new();
    /// <summary>
    /// Server side: ids of clients that still owe a result for the current request.
    /// </summary>
    private static readonly HashSet<int> Waiting = new();
    private static NetworkManager? _manager;
    private static GMMapDefinition? _requested;
    /// <summary>
    /// Pre-incremented on each request, so the first id sent is 1; results carrying any older id
    /// are ignored.
    /// </summary>
    private static int _requestId;
    /// <summary>
    /// Client side: the id of the last request received, used to match an abort to it.
    /// </summary>
    private static int _receivedRequestId;

    public static bool IsWaitingForClients => Waiting.Count > 0;

    internal static void Attach(NetworkManager manager)
    {
        _manager = manager;
        manager.ServerManager.RegisterBroadcast<MapCatalogHello>((client, hello, _) => Hellos[client] = hello);
        manager.ServerManager.RegisterBroadcast<MapLoadResult>(OnLoadResult);
        manager.ClientManager.RegisterBroadcast<MapLoadRequest>(OnLoadRequest);
        manager.ClientManager.RegisterBroadcast<MapAbortRequest>(OnAbortRequest);
        manager.ClientManager.RegisterBroadcast<MapUnloadRequest>((_, _) =>
        {
            GMMapRuntime.Unload();
            GMMapApi.NotifyUnloaded();
        });
        var maps = GMMapApi.Catalog.All;
        manager.ClientManager.OnAuthenticated += () => manager.ClientManager.Broadcast(
            new MapCatalogHello(maps.Select(map => map.Id).ToArray(), maps.Select(map => map.NetworkVersion).ToArray()));
    }

    /// <summary>
    /// A map is kept only if every connected client's hello lists its id with the same version. For
    /// example, hello ids [a, b] with versions [1, 2] keep b only at version 2. A map missing from
    /// one hello is dropped. With no clients at all, every map of the mode passes.
    /// </summary>
    public static IReadOnlyList<GMMapDefinition> SessionMaps(string gameModeId) =>
        _manager?.IsServerStarted != true
            ? Array.Empty<GMMapDefinition>()
            : GMMapApi.Catalog.ForMode(gameModeId).Where(map => _manager.ServerManager.Clients.Values.All(client =>
                Hellos.TryGetValue(client, out var hello) && Array.IndexOf(hello.MapIds, map.Id) is var i && i >= 0 &&
                hello.NetworkVersions[i] == map.NetworkVersion)).ToArray();

    public static bool TryLoadForAll(string mapId, out string error)
    {
        var registered = GMMapApi.Catalog.TryGet(mapId, out var map);
        // The checks run in order and the first failing message wins; map is read only after
        // registered proves it was found.
        error = Refusal() ?? (GMMapRuntime.ActiveMap is not null ? "A map is active."
            : !registered ? $"Map '{mapId}' is not registered."
            : !SessionMaps(map.GameModeId).Contains(map) ? $"Not every player has map '{mapId}'."
            : "");
        if (error.Length == 0)
        {
            // Waiting and _requested are set before the broadcast because a client's result may
            // arrive before Broadcast returns.
            _requested = map;
            // Includes the host's own client, which must answer like any other.
            Waiting.UnionWith(_manager!.ServerManager.Clients.Keys);
            _manager.ServerManager.Broadcast(new MapLoadRequest(++_requestId, map.Id, map.NetworkVersion));
        }

        return error.Length == 0;
    }

    public static bool TryUnloadForAll(out string error)
    {
        error = Refusal() ?? (GMMapRuntime.ActiveMap is null ? "No map is active." : "");
        if (error.Length == 0)
        {
            // Every client, the host's included, unloads and raises the unloaded event.
            _manager!.ServerManager.Broadcast(new MapUnloadRequest());
        }

        return error.Length == 0;
    }

    private static string? Refusal() => _manager?.IsServerStarted != true ? "The server is not started."
        : GMMapApi.IsLoading ? "A map is loading." : null;

    private static void OnLoadRequest(MapLoadRequest request, Channel channel)
    {
        _receivedRequestId = request.RequestId;
        // An unknown id or a different version is answered at once. Otherwise the success answer
        // waits for the scene to finish loading.
        var error = !GMMapApi.Catalog.TryGet(request.MapId, out var map) || map.NetworkVersion != request.NetworkVersion
            ? $"Map '{request.MapId}' at network version {request.NetworkVersion} is not installed."
            : GMMapRuntime.Load(map, () =>
            {
                GMMapApi.NotifyLocalLoaded(map);
                Answer(request, null);
            });
        if (error is not null)
        {
            Answer(request, error);
        }
    }

    private static void Answer(MapLoadRequest request, string? error) => _manager!.ClientManager.Broadcast(
        new MapLoadResult(request.RequestId, request.MapId, error is null, error ?? ""));

    private static void OnLoadResult(NetworkConnection client, MapLoadResult result, Channel channel)
    {
        // Drops results for an older request and second answers from the same client, since Remove
        // fails for them.
        if (result.RequestId != _requestId || !Waiting.Remove(client.ClientId))
        {
            return;
        }

        if (!result.Success)
        {
            // One failure ends the request: Waiting is emptied, so later results are ignored, and
            // every client is told to abort.
            Waiting.Clear();
            _manager!.ServerManager.Broadcast(new MapAbortRequest(result.RequestId, result.MapId, result.Error));
        }
        else if (Waiting.Count == 0)
        {
            GMMapApi.NotifyAllLoaded(_requested!);
        }
    }

    private static void OnAbortRequest(MapAbortRequest abort, Channel channel)
    {
        // An abort for an older request is ignored. Clients that do not hold the aborted map keep
        // their state but still report the failure.
        if (abort.RequestId == _receivedRequestId)
        {
            if (GMMapRuntime.ActiveMap?.Id == abort.MapId)
            {
                GMMapRuntime.Unload();
            }

            GMMapApi.NotifyFailed(abort.MapId, abort.Error);
        }
    }
}
