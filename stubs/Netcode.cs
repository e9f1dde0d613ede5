// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections): a host and its
// clients in separate processes exchange named messages as UDP datagrams on the loopback address.
// The host binds Port and a client sends to it; the host numbers clients from 1 as they first send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        Persistent = 4,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        Reliable,
        ReliableSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // The transport's port setting.
        public int Port = 7777;
        private UdpClient _socket;
        private readonly List<IPEndPoint> _clients = new List<IPEndPoint>();

        /// <summary>
        /// This stub lets any code set Singleton, which the tests use to switch sides; Netcode's
        /// Singleton has no public setter.
        /// </summary>
        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            // Port 0 takes a free one, which a client then needs to know.
            Port = ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
            IsServer = true;
            return Begin();
        }

        public bool StartClient()
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            IsServer = false;
            return Begin();
        }

        private bool Begin()
        {
            _clients.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
            return true;
        }

        public void Shutdown()
        {
            if (_socket != null)
            {
                _socket.Close();
            }
            _socket = null;
            IsListening = false;
            IsServer = false;
        }

        // Hands each datagram that arrived to its handler, on the caller's (main) thread.
        public void Update()
        {
            while (_socket != null && _socket.Available > 0)
            {
                IPEndPoint from = null;
                byte[] data = _socket.Receive(ref from);
                ulong sender = ServerClientId;
                if (IsServer)
                {
                    if (!_clients.Contains(from))
                    {
                        _clients.Add(from);
                    }
                    sender = (ulong)_clients.IndexOf(from) + 1;
                }
                CustomMessagingManager.Receive(sender, data);
            }
        }

        internal void Send(ulong clientId, byte[] data)
        {
            IPEndPoint to = IsServer ? _clients[(int)clientId - 1] : new IPEndPoint(IPAddress.Loopback, Port);
            _socket.Send(data, data.Length, to);
        }

        internal int ClientCount
        {
            get { return _clients.Count; }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        /// <summary>
        /// The networkDelivery argument is ignored here, so a message is one UDP datagram that can
        /// be lost or reordered, unlike Netcode's Reliable delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            _owner.Send(clientId, Pack(messageName, messageStream));
        }

        // To every client; the host's own client is this process and needs no datagram.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] data = Pack(messageName, messageStream);
            for (int i = 1; i <= _owner.ClientCount; i++)
            {
                _owner.Send((ulong)i, data);
            }
        }

        private static byte[] Pack(string name, FastBufferWriter payload)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(name);
            writer.Write(payload.ToArray());
            return stream.ToArray();
        }

        internal void Receive(ulong sender, byte[] data)
        {
            MemoryStream stream = new MemoryStream(data);
            string name = new BinaryReader(stream).ReadString();
            HandleNamedMessageDelegate handler;
            if (_handlers.TryGetValue(name, out handler))
            {
                handler(sender, new FastBufferReader(stream));
            }
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;

        /// <summary>
        /// Here size is only a starting capacity and the stream grows; Netcode's writer, with no
        /// maxSize given, throws when a write goes past size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            _stream = new MemoryStream(size);
        }

        public void WriteValueSafe(in int value)
        {
            _stream.Write(BitConverter.GetBytes(value), 0, 4);
        }

        internal byte[] ToArray()
        {
            return _stream.ToArray();
        }

        /// <summary>
        /// This does nothing in the stub, while Netcode's Dispose frees the writer's native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly BinaryReader _reader;

        internal FastBufferReader(Stream stream)
        {
            _reader = new BinaryReader(stream);
        }

        public void ReadValueSafe(out int value)
        {
            value = _reader.ReadInt32();
        }
    }
}
