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
