// Stand-in for Unity Netcode's NetworkBehaviour: a MonoBehaviour that answers the session
// questions (host, server, owner) from its NetworkObject and the NetworkManager.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>();
                return _networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
