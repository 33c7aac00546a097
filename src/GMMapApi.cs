/*
 * Sets up the map registry that game-mode plugins share, and the message types used to publish
 * maps over the network. A definition checks its fields once, in its constructor. Register then
 * adds it to a static list, which keeps registration order, and to an ordinal dictionary keyed by
 * Id. The catalog wraps those same two collections, so it sees every later registration. At
 * discovery, each *.gmmap.json manifest under the plugin folder becomes a definition. Loading,
 * unloading and load state are passed to GMMapRuntime and GMMapNetwork, which report back through
 * the internal Notify methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using FishNet.Broadcast;
using FishNet.Managing;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BepInEx
{
    /// <summary>
    /// Because of Conditional("CodeGeneration"), uses of this attribute are dropped from compiled
    /// metadata unless that symbol is defined, and its constructor arguments are ignored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [Conditional("CodeGeneration")]
    internal sealed class BepInAutoPluginAttribute : Attribute
    {
        public BepInAutoPluginAttribute(string? id = null, string? name = null, string? version = null)
        {
        }
    }
}

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [Conditional("CodeGeneration")]
    internal sealed class PatcherAutoPluginAttribute : Attribute
    {
        public PatcherAutoPluginAttribute(string? id = null, string? name = null, string? version = null)
        {
        }
    }
}

namespace GMMapLoader
{
    /// <summary>Describes a scene bundle available for publication by a game mode.</summary>
    public sealed class GMMapDefinition
    {
        /// <summary>
        /// A null or whitespace id, game mode, display name, bundle path or scene name throws
        /// ArgumentException. A networkVersion of 0 or less throws ArgumentOutOfRangeException, so
        /// 1 is the lowest accepted value.
        /// </summary>
        public GMMapDefinition(string id, string gameModeId, string displayName,
            string bundlePath, string sceneName, int networkVersion = 1)
        {
            Id = Required(id, nameof(id));
            GameModeId = Required(gameModeId, nameof(gameModeId));
            DisplayName = Required(displayName, nameof(displayName));
            // GetFullPath resolves a relative path against the process's current directory, so the
            // stored BundlePath is always absolute.
            BundlePath = Path.GetFullPath(Required(bundlePath, nameof(bundlePath)));
            SceneName = Required(sceneName, nameof(sceneName));
            if (networkVersion < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(networkVersion));
            }

            NetworkVersion = networkVersion;
        }

        public string Id { get; }
        public string GameModeId { get; }
        public string DisplayName { get; }
        public string BundlePath { get; }
        public string SceneName { get; }
        public int NetworkVersion { get; }

        private static string Required(string value, string parameter)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A non-empty value is required.", parameter);
            }
            return value;
        }
    }

    /// <summary>Cross-plugin API for registering and publishing maps.</summary>
    public static class GMMapApi
    {
        /// <summary>
        /// Both collections hold the same definitions, and Register is the only method here that
        /// writes to them.
        /// </summary>
        private static readonly List<GMMapDefinition> Ordered = new();
        private static readonly Dictionary<string, GMMapDefinition> Definitions = new(StringComparer.Ordinal);

        public static GMMapCatalog Catalog { get; } = new(Ordered, Definitions);
        public static GMMapDefinition? ActiveMap => GMMapRuntime.ActiveMap;
        /// <summary>True while loading locally or waiting for clients to finish loading.</summary>
        public static bool IsLoading => GMMapRuntime.IsLoading || GMMapNetwork.IsWaitingForClients;

        /// <summary>
        /// These events fire only from the internal Notify methods below. Handlers run
        /// synchronously on the caller's thread, and with no subscribers the ?. call does nothing.
        /// </summary>
        public static event Action<GMMapDefinition>? LocalMapLoaded;
        public static event Action<GMMapDefinition>? AllClientsLoaded;
        public static event Action<string, string>? MapLoadFailed;
        public static event Action? MapUnloaded;

        public static void Register(GMMapDefinition definition)
        {
            if (definition is null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            // The duplicate check comes before the list add, so a rejected definition leaves both
            // collections unchanged. Because the comparison is ordinal, "a.map" and "A.map" count
            // as different ids.
            if (!Definitions.TryAdd(definition.Id, definition))
            {
                throw new InvalidOperationException($"Map '{definition.Id}' is already registered.");
            }

            Ordered.Add(definition);
        }

        public static IReadOnlyList<GMMapDefinition> SessionMaps(string gameModeId) =>
            GMMapNetwork.SessionMaps(gameModeId);

        public static bool TryLoadForAll(string mapId, out string error) =>
            GMMapNetwork.TryLoadForAll(mapId, out error);

        public static bool TryUnloadForAll(out string error) => GMMapNetwork.TryUnloadForAll(out error);

        internal static void NotifyLocalLoaded(GMMapDefinition definition) =>
            LocalMapLoaded?.Invoke(definition);

        internal static void NotifyAllLoaded(GMMapDefinition definition) =>
            AllClientsLoaded?.Invoke(definition);

        internal static void NotifyFailed(string mapId, string error) =>
            MapLoadFailed?.Invoke(mapId, error);

        internal static void NotifyUnloaded() => MapUnloaded?.Invoke();

        /// <summary>
        /// Builds a separate catalog from local collections, so this self-check never touches the
        /// static registry. The bundle path is only made absolute, so no file needs to exist there.
        /// </summary>
        internal static void Validate()
        {
            var path = Path.Combine(Path.GetTempPath(), "gmmaploader-validation");
            var map = new GMMapDefinition("test.map", "test.mode", "Test", path, "Arena", 2);
            var ordered = new List<GMMapDefinition> { map };
            var definitions = new Dictionary<string, GMMapDefinition>(StringComparer.Ordinal) { [map.Id] = map };
            var catalog = new GMMapCatalog(ordered, definitions);
            // Single throws if "test.mode" does not match exactly one map, and the check fails if
            // an unrelated mode returns any map.
            if (catalog.ForMode("test.mode").Single().NetworkVersion != 2 ||
                catalog.ForMode("other.mode").Count != 0)
            {
                throw new InvalidOperationException("GM Map Loader catalog validation failed.");
            }
        }
    }

    public sealed class GMMapCatalog
    {
        private readonly List<GMMapDefinition> _ordered;
        private readonly Dictionary<string, GMMapDefinition> _definitions;
        private readonly ReadOnlyCollection<GMMapDefinition> _readOnly;

        internal GMMapCatalog(List<GMMapDefinition> ordered, Dictionary<string, GMMapDefinition> definitions)
        {
            _ordered = ordered;
            _definitions = definitions;
            // AsReadOnly wraps the list rather than copying it, so All shows maps registered after
            // the catalog was built.
            _readOnly = ordered.AsReadOnly();
        }

        public IReadOnlyList<GMMapDefinition> All => _readOnly;
        public bool TryGet(string id, out GMMapDefinition definition) => _definitions.TryGetValue(id, out definition);
        /// <summary>
        /// Returns a new array on each call, in registration order; a game mode with no maps gets
        /// an empty array, not null.
        /// </summary>
        public IReadOnlyList<GMMapDefinition> ForMode(string gameModeId) =>
            _ordered.Where(map => string.Equals(map.GameModeId, gameModeId, StringComparison.Ordinal)).ToArray();
    }

    internal sealed class GMMapManifest
    {
        public int SchemaVersion { get; set; }
        public string Id { get; set; } = "";
        public string GameModeId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Bundle { get; set; } = "";
        public string Scene { get; set; } = "";
        public int NetworkVersion { get; set; } = 1;
    }

    internal static class GMMapManifestDiscovery
    {
        /// <summary>
        /// Scans every subdirectory of the plugin folder. An error while the files are being listed
        /// (for example, access denied) is caught by the outer catch, which stops the rest of the
        /// scan.
        /// </summary>
        internal static void Discover()
        {
            if (!Directory.Exists(Paths.PluginPath))
            {
                return;
            }

            try
            {
                foreach (var manifest in Directory.EnumerateFiles(Paths.PluginPath, "*.gmmap.json",
                             SearchOption.AllDirectories))
                {
                    // Each manifest is handled in its own try, so one bad file is logged and
                    // skipped without blocking the others.
                    TryRegister(manifest);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not scan map manifests: {e.Message}");
            }
        }

        private static void TryRegister(string manifestPath)
        {
            try
            {
                // A file containing only the JSON literal null gives a null result, which is
                // turned into an exception here.
                var manifest = JsonConvert.DeserializeObject<GMMapManifest>(File.ReadAllText(manifestPath))
                    ?? throw new InvalidDataException("The manifest is empty.");
                // Only schema 1 is accepted. A manifest that leaves out schemaVersion deserializes
                // to 0 and is rejected.
                if (manifest.SchemaVersion != 1)
                {
                    throw new InvalidDataException($"Unsupported schemaVersion {manifest.SchemaVersion}; expected 1.");
                }
                if (Path.IsPathRooted(manifest.Bundle))
                {
                    throw new InvalidDataException("Manifest bundle paths must be relative to the manifest.");
                }

                // GetDirectoryName returns null for a root path; in that case the plugin folder is
                // used as the base.
                var directory = Path.GetDirectoryName(manifestPath) ?? Paths.PluginPath;
                var bundle = Path.GetFullPath(Path.Combine(directory, manifest.Bundle));
                // Adds a trailing separator so that a sibling folder such as "maps2" cannot pass
                // the prefix check meant for "maps".
                var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) +
                           Path.DirectorySeparatorChar;
                // A bundle value such as "../other/x.bundle" resolves outside the manifest's
                // folder and is rejected.
                if (!bundle.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The bundle path escapes the manifest directory.");
                }

                // Properties missing from the JSON keep their "" defaults, so Required throws for
                // them here. That exception, and a duplicate-id exception from Register, both
                // reach the catch below and are logged.
                GMMapApi.Register(new GMMapDefinition(manifest.Id, manifest.GameModeId, manifest.DisplayName,
                    bundle, manifest.Scene, manifest.NetworkVersion));
                Plugin.Log.LogInfo($"Registered map '{manifest.Id}' from {Path.GetFileName(manifestPath)}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Invalid map manifest '{manifestPath}': {e.Message}");
            }
        }
    }
}

namespace GMMapLoader
{
    /// <summary>
    /// Each record implements FishNet's IBroadcast so it can be sent as a broadcast. As readonly
    /// record structs they compare by value, not by reference.
    /// </summary>
    internal readonly record struct MapCatalogHello(string[] MapIds, int[] NetworkVersions) : IBroadcast;

    internal readonly record struct MapLoadRequest(int RequestId, string MapId, int NetworkVersion) : IBroadcast;

    internal readonly record struct MapLoadResult(int RequestId, string MapId, bool Success, string Error) : IBroadcast;

    internal readonly record struct MapAbortRequest(int RequestId, string MapId, string Error) : IBroadcast;

    /// <summary>
    /// Has no fields, so the message type alone carries its meaning.
    /// </summary>
    internal readonly record struct MapUnloadRequest : IBroadcast;
}
