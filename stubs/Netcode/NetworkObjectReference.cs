// Stand-in for Unity Netcode's NetworkObjectReference: a spawned object's id, resolved through the
// SpawnManager.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            if (networkManager == null) networkManager = NetworkManager.Singleton;
            networkObject = null;
            if (networkManager == null || !networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject found) || found == null) return false;
            networkObject = found;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out NetworkObject no) ? no : null;
        public static implicit operator GameObject(NetworkObjectReference r) => r.TryGet(out NetworkObject no) ? no.gameObject : null;
    }
}
