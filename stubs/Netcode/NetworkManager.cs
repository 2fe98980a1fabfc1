// Stand-in for Unity Netcode's NetworkManager: a host (client id 0) or a client, with a real
// loopback transport. Port 0 is a single-process session without sockets; with a Port the host
// listens on 127.0.0.1:Port and clients connect there, getting ids 1, 2, 3 in join order.
// Network threads only queue what arrives; NetworkManager.Update (run by the player loop) raises
// the callbacks and the message handlers on the main thread.
//
// Frame on the wire: [int length][byte kind][ulong id][string name][payload]. The id is the
// target on the way to the host and the sender on the way to a client. Client to client is not
// routed (as in Netcode, a client talks to the server only).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        // Stand-in only: the loopback TCP port (0 = one process, no sockets).
        public int Port;

        public bool IsHost { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }

        private readonly List<ulong> _connected = new List<ulong>();
        /// <summary>
        /// On a client this stub returns every id it knows (the host, the others present at
        /// joining, later joiners and itself), while Netcode only lets the server read
        /// ConnectedClientsIds and throws a NotServerException on a client.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        private const byte KindWelcome = 1, KindJoined = 2, KindLeft = 3, KindNamed = 4, KindLost = 5;

        private sealed class Peer
        {
            internal ulong Id;
            internal TcpClient Tcp;
            internal NetworkStream Stream;
            internal readonly object WriteLock = new object();

            internal void Send(byte[] frame)
            {
                try { lock (WriteLock) Stream.Write(frame, 0, frame.Length); }
                catch (Exception) { } // a dead connection is noticed by its read loop
            }
        }

        private sealed class Session
        {
            internal TcpListener Listener;
            internal Peer Server;                                       // a client's connection to the host
            internal readonly Dictionary<ulong, Peer> Clients = new Dictionary<ulong, Peer>();   // the host's connections
            internal ulong NextId = 1;
            internal volatile bool Closed;
        }

        private struct Incoming
        {
            internal Session Session;
            internal byte Kind;
            internal ulong Id;
            internal string Name;
            internal byte[] Payload;
        }

        private Session _session;
        private readonly ConcurrentQueue<Incoming> _inbox = new ConcurrentQueue<Incoming>();

        private void Awake()
        {
            Singleton = this;
            SpawnManager = new NetworkSpawnManager(this);
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Cannot start host while an instance is already running."); return false; }
            var s = new Session();
            if (Port > 0)
            {
                try
                {
                    s.Listener = new TcpListener(IPAddress.Loopback, Port);
                    s.Listener.Start();
                }
                catch (SocketException e) { Debug.LogError("[Netcode] Host can't listen on 127.0.0.1:" + Port + ": " + e.Message); return false; }
                new Thread(() => AcceptLoop(s)) { IsBackground = true, Name = "Netcode accept" }.Start();
            }
            _session = s;
            LocalClientId = ServerClientId;
            IsHost = IsServer = IsClient = IsListening = IsConnectedClient = true;
            _connected.Clear();
            _connected.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>
        /// In this stub StartClient blocks until the host's welcome frame arrives (up to five
        /// seconds), and it is already connected when it returns true, with IsConnectedClient set
        /// and the callbacks raised. Netcode's StartClient only starts the transport and connects
        /// later, with IsConnectedClient and OnClientConnectedCallback following on a later frame.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Cannot start client while an instance is already running."); return false; }
            if (Port <= 0) { Debug.LogError("[Netcode] A client needs a Port to connect to."); return false; }
            var s = new Session();
            var peer = new Peer { Id = ServerClientId };
            ulong myId;
            var known = new List<ulong>();
            try
            {
                peer.Tcp = new TcpClient { NoDelay = true };
                peer.Tcp.Connect(IPAddress.Loopback, Port);
                peer.Stream = peer.Tcp.GetStream();
                peer.Tcp.ReceiveTimeout = 5000;
                Incoming welcome = ReadFrame(peer.Stream, s);
                peer.Tcp.ReceiveTimeout = 0;
                if (welcome.Kind != KindWelcome) throw new IOException("the host didn't say who we are");
                myId = welcome.Id;
                for (int i = 0; i + 8 <= welcome.Payload.Length; i += 8) known.Add(BitConverter.ToUInt64(welcome.Payload, i));
            }
            catch (Exception e)
            {
                try { peer.Tcp?.Close(); } catch (Exception) { }
                Debug.LogError("[Netcode] Client can't connect to 127.0.0.1:" + Port + ": " + e.Message);
                return false;
            }
            s.Server = peer;
            _session = s;
            LocalClientId = myId;
            IsHost = IsServer = false;
            IsClient = IsListening = IsConnectedClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(() => ReadLoop(s, peer)) { IsBackground = true, Name = "Netcode client" }.Start();
            _connected.Clear();
            known.Add(myId);
            // A client in this stub raises OnClientConnectedCallback for the host and each client
            // already present, then for every later joiner (from Update), and
            // OnClientDisconnectCallback for each one that leaves. Netcode raises these on a
            // client only for the client's own id.
            foreach (ulong id in known) Join(id);
            return true;
        }

        /// <summary>
        /// In this stub, shutdown happens at once and discardMessageQueue is ignored, since the
        /// inbox is always emptied. Netcode finishes a shutdown later in the frame and, unless told
        /// to discard, can still send the messages that were queued.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            Session s = _session;
            _session = null;
            if (s != null)
            {
                s.Closed = true;
                try { s.Listener?.Stop(); } catch (Exception) { }
                try { s.Server?.Tcp.Close(); } catch (Exception) { }
                lock (s.Clients) { foreach (Peer p in s.Clients.Values) try { p.Tcp.Close(); } catch (Exception) { } s.Clients.Clear(); }
            }
            IsHost = IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            _connected.Clear();
            CustomMessagingManager = null;
            SpawnManager?.Clear();
            while (_inbox.TryDequeue(out _)) { }
        }

        // What arrived since the last frame, in order, on the main thread.
        private void Update()
        {
            while (_inbox.TryDequeue(out Incoming m))
            {
                if (m.Session != _session) continue;    // from a session already shut down
                switch (m.Kind)
                {
                    case KindJoined: Join(m.Id); break;
                    case KindLeft:
                        if (_connected.Remove(m.Id)) OnClientDisconnectCallback?.Invoke(m.Id);
                        break;
                    case KindLost:
                        ulong me = LocalClientId;
                        Shutdown();
                        OnClientDisconnectCallback?.Invoke(me);
                        return;
                    case KindNamed:
                        CustomMessagingManager?.Dispatch(m.Name, m.Id, m.Payload);
                        break;
                }
            }
        }

        private void Join(ulong id)
        {
            if (_connected.Contains(id)) return;
            _connected.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        // CustomMessagingManager's way out: to itself (queued for the next Update), from the host
        // to a client, or from a client to the host.
        internal void SendNamed(string name, ulong target, byte[] payload)
        {
            Session s = _session;
            if (s == null || !IsListening) throw new InvalidOperationException("NetworkManager is not listening; start a host or client first.");
            if (target == LocalClientId) { _inbox.Enqueue(new Incoming { Session = s, Kind = KindNamed, Id = target, Name = name, Payload = (byte[])payload.Clone() }); return; }
            if (IsServer)
            {
                Peer p;
                lock (s.Clients) s.Clients.TryGetValue(target, out p);
                if (p == null) { Debug.LogWarning("[Netcode] No connected client " + target + " for message \"" + name + "\"."); return; }
                p.Send(Frame(KindNamed, ServerClientId, name, payload));
                return;
            }
            if (target != ServerClientId) { Debug.LogError("[Netcode] A client can only send named messages to the server (not to client " + target + ")."); return; }
            s.Server.Send(Frame(KindNamed, ServerClientId, name, payload));
        }

        private void AcceptLoop(Session s)
        {
            while (!s.Closed)
            {
                TcpClient tcp;
                try { tcp = s.Listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                tcp.NoDelay = true;
                var peer = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
                var known = new List<byte>();
                List<Peer> others;
                lock (s.Clients)
                {
                    if (s.Closed) { tcp.Close(); return; }
                    peer.Id = s.NextId++;
                    known.AddRange(BitConverter.GetBytes(ServerClientId));
                    foreach (ulong id in s.Clients.Keys) known.AddRange(BitConverter.GetBytes(id));
                    others = new List<Peer>(s.Clients.Values);
                    s.Clients[peer.Id] = peer;
                }
                peer.Send(Frame(KindWelcome, peer.Id, "", known.ToArray()));
                foreach (Peer o in others) o.Send(Frame(KindJoined, peer.Id, "", Array.Empty<byte>()));
                _inbox.Enqueue(new Incoming { Session = s, Kind = KindJoined, Id = peer.Id });
                new Thread(() => ReadLoop(s, peer)) { IsBackground = true, Name = "Netcode client " + peer.Id }.Start();
            }
        }

        // One connection's incoming frames. On the host `peer` is a client; on a client it is the host.
        private void ReadLoop(Session s, Peer peer)
        {
            bool onHost = peer != s.Server;
            try
            {
                while (!s.Closed)
                {
                    Incoming m = ReadFrame(peer.Stream, s);
                    if (onHost)
                    {
                        if (m.Kind != KindNamed) continue;
                        if (m.Id != ServerClientId) continue;   // client to client isn't routed
                        m.Id = peer.Id;                          // from here on: the sender
                    }
                    _inbox.Enqueue(m);
                }
            }
            catch (Exception) { }
            if (s.Closed) return;
            if (!onHost) { _inbox.Enqueue(new Incoming { Session = s, Kind = KindLost }); return; }
            List<Peer> others;
            lock (s.Clients)
            {
                if (!s.Clients.Remove(peer.Id)) return;
                others = new List<Peer>(s.Clients.Values);
            }
            try { peer.Tcp.Close(); } catch (Exception) { }
            foreach (Peer o in others) o.Send(Frame(KindLeft, peer.Id, "", Array.Empty<byte>()));
            _inbox.Enqueue(new Incoming { Session = s, Kind = KindLeft, Id = peer.Id });
        }

        private static byte[] Frame(byte kind, ulong id, string name, byte[] payload)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write(kind);
            w.Write(id);
            w.Write(name);
            w.Write(payload);
            w.Flush();
            byte[] frame = ms.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), frame.Length - 4);
            return frame;
        }

        private static Incoming ReadFrame(Stream stream, Session s)
        {
            byte[] head = new byte[4];
            stream.ReadExactly(head, 0, 4);
            int length = BitConverter.ToInt32(head, 0);
            if (length < 9 || length > 16 * 1024 * 1024) throw new IOException("bad frame length " + length);
            byte[] body = new byte[length];
            stream.ReadExactly(body, 0, length);
            var r = new BinaryReader(new MemoryStream(body));
            var m = new Incoming { Session = s, Kind = r.ReadByte(), Id = r.ReadUInt64(), Name = r.ReadString() };
            m.Payload = r.ReadBytes(length - (int)r.BaseStream.Position);
            return m;
        }
    }
}
