// Stand-in for Netcode for GameObjects (Unity.Netcode, its UTP transport) and Unity.Collections: host and clients over loopback TCP, named messages.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode.Transports.UTP
{
    // Holds where the host listens and where a client connects.
    public class UnityTransport : MonoBehaviour
    {
        public struct ConnectionAddressData { public string Address; public ushort Port; public string ServerListenAddress; }
        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1" };

        public void SetConnectionData(string address, ushort port, string listenAddress = null)
            => ConnectionData = new ConnectionAddressData { Address = address, Port = port, ServerListenAddress = listenAddress };
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced }

    // Grows from size up to maxSize; writing beyond throws.
    public class FastBufferWriter : IDisposable
    {
        byte[] _buf; int _len; readonly int _max;
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1) { _buf = new byte[size]; _max = Math.Max(size, maxSize); }

        Span<byte> Take(int n)
        {
            if (_len + n > _max) throw new OverflowException("FastBufferWriter is full");
            if (_len + n > _buf.Length) Array.Resize(ref _buf, Math.Min(_max, Math.Max(_buf.Length * 2, _len + n)));
            _len += n;
            return _buf.AsSpan(_len - n, n);
        }

        public void WriteValueSafe(string v)
        {
            byte[] b = Encoding.UTF8.GetBytes(v ?? "");
            WriteValueSafe(b.Length);
            b.CopyTo(Take(b.Length));
        }
        public void WriteValueSafe(byte v) => Take(1)[0] = v;
        public void WriteValueSafe(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void WriteValueSafe(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
        internal byte[] ToArray() => _buf.AsSpan(0, _len).ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] _buf; int _pos;
        internal FastBufferReader(byte[] data) { _buf = data; }

        ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || _pos + n > _buf.Length) throw new OverflowException("FastBufferReader: past the end");
            _pos += n;
            return _buf.AsSpan(_pos - n, n);
        }

        public void ReadValueSafe(out string v) { ReadValueSafe(out int n); v = Encoding.UTF8.GetString(Take(n)); }
        public void ReadValueSafe(out byte v) => v = Take(1)[0];
        public void ReadValueSafe(out int v) => v = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out float v) => v = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager _nm;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => _nm.SendTo(name, clientId, writer.ToArray());

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => _nm.SendToAll(name, writer.ToArray());

        internal void Dispatch(string name, ulong sender, byte[] data)
        { if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate h)) h(sender, new FastBufferReader(data)); }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action OnServerStarted, OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<bool> OnServerStopped, OnClientStopped;

        // One TCP link; frames are [string name][int length][payload]; the first frame to a client holds its id.
        sealed class Link
        {
            public TcpClient Tcp; public Stream Stream; public BinaryReader Reader; public ulong Id;
            public Link(TcpClient tcp) { Tcp = tcp; tcp.NoDelay = true; Stream = tcp.GetStream(); Reader = new BinaryReader(Stream); }
            public void Send(string name, byte[] data)
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                w.Write(name); w.Write(data.Length); w.Write(data);
                lock (this) try { Stream.Write(ms.GetBuffer(), 0, (int)ms.Length); } catch (Exception) { }
            }
            public void Close() { try { Tcp.Close(); } catch (Exception) { } }
        }

        readonly ConcurrentQueue<(int gen, Action act)> _queue = new ConcurrentQueue<(int, Action)>();
        readonly Dictionary<ulong, Link> _clients = new Dictionary<ulong, Link>();
        volatile int _gen; // bumped by each start and shutdown; stale queued work is dropped
        TcpListener _listener;
        Link _server;

        void Awake() { if (Singleton == null) Singleton = this; }

        void OnDestroy() { Shutdown(); if (ReferenceEquals(Singleton, this)) Singleton = null; }

        // Runs what the socket threads queued, in order; work queued meanwhile waits a frame.
        void Update()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var it); n--)
                if (it.gen == _gen)
                    try { it.act(); } catch (Exception e) { Debug.LogError(e); }
        }

        void Post(int gen, Action act) => _queue.Enqueue((gen, act));
        void Post(int gen, string name, ulong sender, byte[] data) => Post(gen, () => CustomMessagingManager?.Dispatch(name, sender, data));
        static IPAddress Parse(string a) => IPAddress.TryParse(a, out IPAddress ip) ? ip : IPAddress.Loopback;
        void Go(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();

        UnityTransport Transport()
        {
            UnityTransport t = IsListening ? null : GetComponent<UnityTransport>();
            if (t == null) Debug.LogWarning("NetworkManager: already running, or no UnityTransport");
            return t;
        }

        void Begin(ulong id, bool server)
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            LocalClientId = id;
            IsServer = IsHost = server;
            IsClient = IsListening = true;
            Post(_gen, () => OnClientConnectedCallback?.Invoke(id));
            if (server) OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
        }

        public bool StartHost()
        {
            UnityTransport t = Transport();
            if (t == null) return false;
            TcpListener listener = new TcpListener(Parse(t.ConnectionData.ServerListenAddress ?? t.ConnectionData.Address), t.ConnectionData.Port);
            try { listener.Start(); }
            catch (Exception e) { Debug.LogWarning("Host could not listen: " + e.Message); return false; }
            _listener = listener;
            t.ConnectionData.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            int gen = ++_gen;
            Go(() => AcceptLoop(listener, gen));
            Begin(ServerClientId, true);
            return true;
        }

        void AcceptLoop(TcpListener listener, int gen)
        {
            for (ulong next = 1; ; next++)
            {
                Link link;
                try { link = new Link(listener.AcceptTcpClient()) { Id = next }; }
                catch (Exception) { return; }
                link.Send("", BitConverter.GetBytes(next));
                lock (_clients)
                {
                    if (gen != _gen) { link.Close(); return; }
                    _clients[next] = link;
                }
                Go(() => ReadLoop(link, gen, link.Id));
                Post(gen, () => OnClientConnectedCallback?.Invoke(link.Id));
            }
        }

        // On a socket thread until the link closes. A client whose server goes away shuts down.
        void ReadLoop(Link link, int gen, ulong sender)
        {
            try
            {
                while (true)
                {
                    string name = link.Reader.ReadString();
                    Post(gen, name, sender, link.Reader.ReadBytes(link.Reader.ReadInt32()));
                }
            }
            catch (Exception) { }
            link.Close();
            if (sender == ServerClientId) Post(gen, () => { Debug.Log("Disconnected from the host"); Shutdown(); });
            else lock (_clients) if (_clients.TryGetValue(sender, out Link l) && l == link) _clients.Remove(sender);
        }

        public bool StartClient()
        {
            UnityTransport t = Transport();
            if (t == null) return false;
            TcpClient tcp = new TcpClient { ReceiveTimeout = 5000 };
            Link link;
            try
            {
                tcp.Connect(Parse(t.ConnectionData.Address), t.ConnectionData.Port);
                link = new Link(tcp);
                link.Reader.ReadString(); // the welcome frame: our id
                link.Reader.ReadInt32();
                link.Id = link.Reader.ReadUInt64();
                tcp.ReceiveTimeout = 0;
            }
            catch (Exception e) { tcp.Close(); Debug.LogWarning("Client could not connect: " + e.Message); return false; }
            int gen = ++_gen;
            _server = link;
            Go(() => ReadLoop(link, gen, ServerClientId));
            Begin(link.Id, false);
            return true;
        }

        internal void SendTo(string name, ulong clientId, byte[] data)
        {
            if (!IsListening) return;
            if (clientId == LocalClientId) Post(_gen, name, LocalClientId, data);
            else if (IsServer) { Link link; lock (_clients) _clients.TryGetValue(clientId, out link); link?.Send(name, data); }
            else if (clientId == ServerClientId) _server?.Send(name, data);
            else throw new InvalidOperationException("A client can only send to the server");
        }

        internal void SendToAll(string name, byte[] data)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can send to all");
            List<Link> links;
            lock (_clients) links = new List<Link>(_clients.Values);
            foreach (Link l in links) l.Send(name, data);
            Post(_gen, name, ServerClientId, data);
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (CustomMessagingManager == null) return;
            bool wasHost = IsHost, server = IsServer;
            lock (_clients) { _gen++; foreach (Link l in _clients.Values) l.Close(); _clients.Clear(); }
            _listener?.Stop();
            _server?.Close();
            _listener = null; _server = null;
            IsListening = IsServer = IsHost = IsClient = false;
            OnClientStopped?.Invoke(wasHost);
            if (server) OnServerStopped?.Invoke(wasHost);
            CustomMessagingManager = null; LocalClientId = 0;
        }
    }
}
