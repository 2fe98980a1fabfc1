// Stand-in for Unity Netcode's NetworkSpawnManager: the spawned objects of this PC by id.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public NetworkManager NetworkManager { get; }

        private ulong _nextId = 1;

        internal NetworkSpawnManager(NetworkManager manager) { NetworkManager = manager; }

        internal ulong Add(NetworkObject obj)
        {
            ulong id = _nextId++;
            SpawnedObjects[id] = obj;
            return id;
        }

        // The session ended: nothing stays spawned.
        internal void Clear()
        {
            foreach (NetworkObject obj in new List<NetworkObject>(SpawnedObjects.Values))
                if ((object)obj != null) obj.MarkDespawned();
            SpawnedObjects.Clear();
        }
    }
}
