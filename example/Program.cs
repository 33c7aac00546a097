// The example host: BepInEx's part and the game's, then the commands of README.md.
using BepInEx;
using FishNet.Managing;
using GMMapLoader;
using UnityEngine;

// The first argument is required and names the plugin folder; without it the host throws before
// starting.
Paths.PluginPath = Path.GetFullPath(args[0]);
var game = new GameObject();
// The plugin comes first so its Harmony patch on NetworkManager.Awake is in place when the manager
// below wakes and gets hooked.
game.AddComponent<Plugin>();
var network = game.AddComponent<NetworkManager>();
// The server starts before the client, which joins it and sends its catalog hello on
// authenticating.
network.ServerManager.StartConnection();
network.ClientManager.StartConnection();
GMMapApi.LocalMapLoaded += map => Console.WriteLine($"LocalMapLoaded {map.Id}");
GMMapApi.AllClientsLoaded += map => Console.WriteLine($"AllClientsLoaded {map.Id}");
GMMapApi.MapLoadFailed += (mapId, error) => Console.WriteLine($"MapLoadFailed {mapId}: {error}");
GMMapApi.MapUnloaded += () => Console.WriteLine("MapUnloaded");

// End of input ends the loop. An empty line leaves words empty, so words[0] throws and the catch
// prints the message.
while (Console.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { } words)
{
    try
    {
        var error = "";
        IReadOnlyList<GMMapDefinition> maps = [];
        switch (words[0])
        {
            case "list":
                maps = GMMapApi.Catalog.All;
                break;
            case "session":
                maps = GMMapApi.SessionMaps(words[1]);
                break;
            case "register":
                // Too few words, or a non-number sixth word, throw into the catch. Without a sixth
                // word the version is 1.
                GMMapApi.Register(new GMMapDefinition(words[1], words[2], words[3], words[4], words[5],
                    words.Length > 6 ? int.Parse(words[6]) : 1));
                break;
            case "load":
                GMMapApi.TryLoadForAll(words[1], out error);
                break;
            case "unload":
                GMMapApi.TryUnloadForAll(out error);
                break;
            default:
                error = "Unknown command.";
                break;
        }

        foreach (var map in maps)
        {
            Console.WriteLine($"{map.Id} {map.GameModeId} {map.DisplayName} v{map.NetworkVersion} {map.BundlePath} {map.SceneName}");
        }

        Console.Write(error.Length > 0 ? error + "\n" : "");
    }
    catch (Exception e)
    {
        Console.WriteLine(e.Message);
    }

    Console.WriteLine($"ActiveMap: {GMMapApi.ActiveMap?.Id ?? "none"}, IsLoading: {GMMapApi.IsLoading}");
}
