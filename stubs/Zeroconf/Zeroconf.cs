// Stand-in for the Zeroconf package, written from 011's callers (Services/DiscoveryService.cs).
// mDNS discovery reaches instruments on the host's network, which this stand-in does not query:
// browsing lasts its scan time (or until cancelled) and finds no host; listening for
// announcements lasts until cancelled and hears none.
namespace Zeroconf
{
    public interface IService
    {
        string Name { get; }
        int Port { get; }
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
    }

    public interface IZeroconfHost
    {
        string DisplayName { get; }
        string Id { get; }
        string IPAddress { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    public class ServiceAnnouncement
    {
        public ServiceAnnouncement(IZeroconfHost host) => Host = host;

        public IZeroconfHost Host { get; }
    }

    public static class ZeroconfResolver
    {
        /// <summary>Browses for the protocol for scanTime; a cancelled browse ends early. retries and retryDelayMilliseconds
        /// concern failed network sends, which a stand-in that sends nothing never has.</summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default, int retries = 2,
            int retryDelayMilliseconds = 2000, Action<IZeroconfHost> callback = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await Task.Delay(scanTime == default ? TimeSpan.FromSeconds(2) : scanTime, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            return Array.Empty<IZeroconfHost>();
        }

        /// <summary>Listens until cancelled; callback runs for each announcement heard.</summary>
        public static async Task ListenForAnnouncementsAsync(Action<ServiceAnnouncement> callback, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
