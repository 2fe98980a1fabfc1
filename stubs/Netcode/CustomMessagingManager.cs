// Stand-in for Unity Netcode's CustomMessagingManager: named messages. The NetworkManager makes a
// new one per session, carries the bytes, and hands received ones back here on the main thread.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            byte[] payload = messageStream.ToArray();
            for (int i = 0; i < clientIds.Count; i++) _manager.SendNamed(messageName, clientIds[i], payload);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsServer) { Debug.LogError("[Netcode] Only the server can send a named message to all clients."); return; }
            SendNamedMessage(messageName, new List<ulong>(_manager.ConnectedClientsIds), messageStream, networkDelivery);
        }

        // Called from NetworkManager.Update for each message received (or sent to itself).
        internal void Dispatch(string name, ulong sender, byte[] payload)
        {
            if (!_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return;
            var reader = new FastBufferReader(payload, Allocator.None);
            try { handler(sender, reader); }
            catch (Exception e) { Debug.LogError("[Netcode] Named message handler \"" + name + "\" threw: " + e); }
            finally { reader.Dispose(); }
        }
    }
}
