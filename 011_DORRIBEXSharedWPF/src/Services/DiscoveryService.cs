/*
 * Finds instruments on the local network over mDNS and reports each one through
 * OnDiscoveredInstrument. StartDiscovery cancels any earlier run, creates a fresh cancellation
 * source, starts a background announcement listener, then runs an active query for the web-xi
 * service. Both paths turn hosts into instrument information, or null, through
 * ZeroConfHostToInstrument. StopDiscovery cancels the shared token, ending both.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using Zeroconf;

namespace DORRIBEX.Shared.WPF.Services
{
    public class DiscoveryService : IDiscoveryService
    {
        /// <summary>
        /// Shared by the active query and the announcement listener, and replaced on every
        /// StartDiscovery call.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        public event EventHandler<DorribexInstrumentInformation> OnDiscoveredInstrument;
        public Task<bool> IsOnThisNetwork(string ssid)
        {
            return Task.FromResult(true);
        }

        public async Task StartDiscovery()
        {
            StopDiscovery();
            _cancellationToken = new CancellationTokenSource();

            StartAnnouncmentListening();

            // Scans for 10 seconds with 2 retries 2000 ms apart, and the callback runs once for
            // each responding host.
            await ZeroconfResolver.ResolveAsync(
                $"_web-xi._tcp.local.",
                TimeSpan.FromSeconds(10),
                2,
                2000,
                host =>
                {
                    // Only names that start with BK2245 or BK2255 and contain a hyphen are
                    // reported here, but the announcement path has no such filter, so it can raise
                    // the event with null.
                    if ((host.DisplayName.StartsWith("BK2245") || host.DisplayName.StartsWith("BK2255")) && host.DisplayName.Contains("-"))
                        OnDiscoveredInstrument?.Invoke(this, ZeroConfHostToInstrument(host));
                },
                cancellationToken: _cancellationToken.Token).ConfigureAwait(false);
        }

        public void StopDiscovery()
        {
            _cancellationToken?.Cancel();
        }

        private void StartAnnouncmentListening()
        {
            Task.Run(async () =>
            {
                await ZeroconfResolver.ListenForAnnouncementsAsync(serviceAnnouncement =>
                {
                    OnDiscoveredInstrument?.Invoke(this, ZeroConfHostToInstrument(serviceAnnouncement.Host));
                }, _cancellationToken.Token).ConfigureAwait(false);
            }
            );
        }

        private DorribexInstrumentInformation ZeroConfHostToInstrument(IZeroconfHost host)
        {
            var webXiService = host.Services.FirstOrDefault(p => p.Value.Name.StartsWith("_web-xi._tcp.", StringComparison.InvariantCulture));
            if (webXiService.Value == null)
                return null;

            if (host.DisplayName == null) return null;

            if
            (!(host.DisplayName.StartsWith("BK2245", StringComparison.InvariantCulture)
            || host.DisplayName.StartsWith("BK2255", StringComparison.InvariantCulture))
            || !host.DisplayName.Contains("-"))
                return null;


            var serialnumber = host.DisplayName.Split('-')[1];
            var ip = host.IPAddress;

            var nickName = webXiService.Value.Properties?.FirstOrDefault(p => p.ContainsKey("name"))?["name"];
            nickName = nickName?.Replace("&quot;", "\"");

            // For a name such as "BK2245-100234", the first segment "BK2245" becomes type "2245"
            // after its first two characters are dropped, and the serial number is "100234".
            var type = host.DisplayName.Split('-')[0];
            type = type.Length > 2 ? type.Substring(2) : null;

            // uri stays null if the scheme and address do not form an absolute URI.
            var addressUri = Uri.TryCreate("Https://" + ip, UriKind.Absolute, out var uri);

            return new DorribexInstrumentInformation()
            {
                NickName = nickName,
                Address = uri,
                SerialNumber = serialnumber,
                Id = host.DisplayName,
                DetectionMethod = MethodOfDetection.Announcement,
                LastSeenHttp = DateTime.Now,
                Type = type
            };
        }
    }
}
