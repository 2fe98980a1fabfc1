// Stand-in for Unity Netcode's NetworkDelivery and the Rpc attributes. The loopback transport is
// one ordered TCP stream, so every delivery kind arrives reliably and in order; game Rpcs apply
// their change where they are called, so the attributes only mark the methods.
using System;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public abstract class RpcAttribute : Attribute { }

    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    public class ClientRpcAttribute : RpcAttribute { }
}
