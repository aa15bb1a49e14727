/*
 * Synchronization connection states, numbered implicitly from 0 in declaration order.
 */
namespace SolvaLio.Services
{
    public enum SyncConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Synchronizing,
        Error
    }
}
