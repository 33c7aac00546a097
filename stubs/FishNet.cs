// Stand-in for FishNet 4, the networking library, in process: a client joins the server started last, and
// a broadcast reaches its handlers at once.
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}

namespace FishNet.Transporting
{
    public enum Channel
    {
        Reliable
    }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection(int clientId, ClientManager client)
    {
        public int ClientId { get; } = clientId;
        internal ClientManager Client { get; } = client;
    }
}

namespace FishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; } = new();
        public ClientManager ClientManager { get; } = new();
        public bool IsServerStarted => ServerManager.Started;

        /// <summary>
        /// Awake is empty in this stub; in FishNet it initializes the manager.
        /// </summary>
        private void Awake()
        {
        }
    }

    public sealed class ServerManager
    {
        internal static ServerManager? LastStarted;
        internal readonly List<Delegate> Handlers = new();
        internal bool Started;

        public Dictionary<int, NetworkConnection> Clients { get; } = new();

        public bool StartConnection()
        {
            LastStarted = this;
            return Started = true;
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast =>
            Handlers.Add(handler);

        public void Broadcast<T>(T message) where T : struct, IBroadcast
        {
            foreach (var client in Clients.Values.ToArray())
            {
                client.Client.Handlers.OfType<Action<T, Channel>>().ToList().ForEach(handler => handler(message, default));
            }
        }
    }

    public sealed class ClientManager
    {
        internal readonly List<Delegate> Handlers = new();
        private ServerManager? _server;
        private NetworkConnection? _connection;

        public event Action? OnAuthenticated;

        public bool StartConnection()
        {
            _server = ServerManager.LastStarted;
            if (_server is null)
            {
                return false;
            }

            _connection = new NetworkConnection(_server.Clients.Count, this);
            _server.Clients.Add(_connection.ClientId, _connection);
            // OnAuthenticated fires inside StartConnection in this stub. In FishNet it fires
            // later, once the server has authenticated the connection.
            OnAuthenticated?.Invoke();
            return true;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => Handlers.Add(handler);

        public void Broadcast<T>(T message) where T : struct, IBroadcast =>
            _server?.Handlers.OfType<Action<NetworkConnection, T, Channel>>().ToList().ForEach(handler => handler(_connection!, message, default));
    }
}
