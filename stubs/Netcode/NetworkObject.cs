// Stand-in for Unity Netcode's NetworkObject: an id in the session's SpawnManager and an owner.
// Spawning is the server's: it registers the object and tells its NetworkBehaviours; the copies
// on other PCs are the game stand-in's business (each PC keeps its own world).
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        private NetworkManager ServerOrThrow(string what)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before " + what + ".");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can " + what + ".");
            return nm;
        }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = ServerOrThrow("spawning objects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
            OwnerClientId = NetworkManager.ServerClientId;
            NetworkObjectId = nm.SpawnManager.Add(this);
            IsSpawned = true;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = ServerOrThrow("despawn objects");
            if (!IsSpawned) return;
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            MarkDespawned();
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            ServerOrThrow("change ownership");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            OwnerClientId = newOwnerClientId;
        }

        internal void MarkDespawned()
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkDespawn();
        }

        // Destroying a spawned object takes it out of the session too.
        private void OnDestroy()
        {
            if (!IsSpawned) return;
            NetworkManager nm = NetworkManager;
            if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, this))
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }
}
