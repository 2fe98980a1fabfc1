// Stand-in for Unity Netcode's NetworkDelivery. The loopback transport is
// one ordered TCP stream, so every delivery kind arrives reliably and in order.
namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }
}
