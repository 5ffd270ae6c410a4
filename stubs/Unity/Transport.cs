// Stand-in for Unity Transport: TCP on 127.0.0.1 carrying only a client's connection data, the server's approval
// answer (approved or not, its active scene, whether a player object is made) and disconnects with the server's reason,
// one JSON per line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Unlike Unity Transport, this is a plain MonoBehaviour rather than a NetworkTransport, and it
    /// ignores the addresses in ConnectionData: it listens and connects only on the loopback
    /// address at ConnectionData.Port. Socket work runs on background tasks, and each result
    /// reaches the NetworkManager as an action queued in inbox, which runs only when Poll drains it
    /// on the main thread.
    /// </summary>
    public class UnityTransport : MonoBehaviour
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        class Packet
        {
            public string type;
            public string data;
            public bool approved;
            public ulong clientId;
            public string scene;
            public bool player;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = "127.0.0.1" };

        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<ulong, TcpClient> clients = new Dictionary<ulong, TcpClient>();
        TcpListener listener;
        TcpClient server;

        NetworkManager manager => GetComponent<NetworkManager>();

        /// <summary>
        /// Delivers what arrived since the last frame, on the main thread.
        /// </summary>
        internal void Poll()
        {
            while (inbox.TryDequeue(out Action action)) action();
        }

        internal void Listen()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, ConnectionData.Port);
                listener.Start();
                Debug.Log($"Listening on 127.0.0.1:{ConnectionData.Port}");
                TcpListener l = listener;
                _ = Task.Run(() => Accept(l));
            }
            catch (SocketException e)
            {
                Debug.LogError($"Port {ConnectionData.Port}: {e.Message}");
                listener = null;
            }
        }

        async Task Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await l.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            ulong clientId = 0;
            StreamReader reader = new StreamReader(client.GetStream());
            string line = await Read(reader);
            if (line == null)
            {
                client.Close();
                return;
            }
            Packet request = JsonConvert.DeserializeObject<Packet>(line);
            TaskCompletionSource<bool> approvedTask = new TaskCompletionSource<bool>();
            inbox.Enqueue(() =>
            {
                clientId = manager.NextClientId();
                (bool approved, bool player) = manager.Approve(clientId, Convert.FromBase64String(request.data));
                string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                if (approved) clients[clientId] = client;
                Send(client, new Packet { type = "approval", approved = approved, clientId = clientId, scene = scene, player = player });
                approvedTask.SetResult(approved);
            });
            if (!await approvedTask.Task)
            {
                client.Close();
                return;
            }
            while (await Read(reader) != null) { }
            inbox.Enqueue(() =>
            {
                if (clients.Remove(clientId)) manager.Disconnected(clientId);
            });
        }

        internal void Connect(byte[] connectionData)
        {
            _ = Task.Run(() => Client(connectionData));
        }

        async Task Client(byte[] connectionData)
        {
            TcpClient client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, ConnectionData.Port);
            }
            catch (SocketException e)
            {
                inbox.Enqueue(() =>
                {
                    Debug.LogError($"Cannot connect to 127.0.0.1:{ConnectionData.Port}: {e.Message}");
                    manager.Disconnected(manager.LocalClientId);
                });
                return;
            }
            server = client;
            Send(client, new Packet { type = "connect", data = Convert.ToBase64String(connectionData) });
            StreamReader reader = new StreamReader(client.GetStream());
            string line = await Read(reader), reason = null;
            if (line != null)
            {
                Packet answer = JsonConvert.DeserializeObject<Packet>(line);
                inbox.Enqueue(() => manager.Approved(answer.approved, answer.clientId, answer.scene, answer.player));
                if (!answer.approved) return;
                while ((line = await Read(reader)) != null) reason = JsonConvert.DeserializeObject<Packet>(line).data;
            }
            if (server == client) inbox.Enqueue(() => manager.Disconnected(manager.LocalClientId, reason));
        }

        static async Task<string> Read(StreamReader reader)
        {
            try
            {
                return await reader.ReadLineAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        static void Send(TcpClient client, Packet packet)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packet) + "\n");
            try
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception) { }
        }

        internal void DisconnectRemoteClient(ulong clientId, string reason)
        {
            if (!clients.TryGetValue(clientId, out TcpClient client)) return;
            Send(client, new Packet { type = "disconnect", data = reason });
            client.Close();
        }

        internal void Close()
        {
            listener?.Stop();
            listener = null;
            foreach (TcpClient c in clients.Values) c.Close();
            clients.Clear();
            TcpClient s = server;
            server = null;
            s?.Close();
        }

        void OnDestroy() => Close();
    }
}
