/*
 * Checks whether an instrument answers at its WebXi device-id endpoint and reads that id, with
 * each check bounded by a timeout. Pings go through a shared HttpClient whose server certificates
 * are checked against a root and chain from CertificateValidation. ID lookups create a new client
 * with a default handler on each call. The public methods race the internal request against a
 * delay and turn a timeout or an exception into Unsuccessfull or null. An ID lookup that throws
 * over a non-http scheme is retried once over plain http.
 */
using DORRIBEX.Shared.Core.Helpers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DORRIBEX.Shared.Core.Services
{
    public class PingService : IPingService
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Loaded once in the constructor and captured by the validation callback for the lifetime
        /// of the client.
        /// </summary>
        private X509Certificate2 m_webXiRootCert;
        private X509Chain m_bkChain;

        public PingService()
        {
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler);
            
            (m_webXiRootCert, m_bkChain) = CertificateValidation.GetWebXiCertificateChain();

            // Attached only to this handler, so only SendPingAsync requests use this certificate
            // check.
            handler.ServerCertificateCustomValidationCallback += (sender, cert, chain, errors) => CertificateValidation.CertificateValidationCallback(sender, cert, chain, errors, m_bkChain, m_webXiRootCert);
        }

        /// <summary>
        /// The timeout is in milliseconds and serves both as the race delay and as the cancellation
        /// delay of the request itself.
        /// </summary>
        public async Task<PingStatus> SendPingAsync(Uri address, int timeout, string serialNumber = null)
        {
            if (address == null)
                return PingStatus.Unsuccessfull;

            try
            {
                var pingTask = SendPingInternalAsync(address, timeout, serialNumber);
                var timeoutTask = TimeOutAsync(timeout);

                await Task.WhenAny(pingTask, timeoutTask);

                // If the delay wins, the result is Unsuccessfull even though the request keeps
                // running until its own token fires.
                return pingTask.IsCompleted ? pingTask.Result : PingStatus.Unsuccessfull;
            }
            catch (Exception)
            {
                return PingStatus.Unsuccessfull;
            }
        }

        /// <summary>
        /// The limit is fixed at 2000 ms, whatever token the caller passes.
        /// </summary>
        public async Task<string> GetInstrumentIDAsync(Uri address, CancellationToken? token = null)
        {
            try
            {
                var idTask = GetInstrumentIDInternalAsync(address, token);
                var timeoutTask = TimeOutAsync(2000);

                await Task.WhenAny(idTask, timeoutTask);

                return idTask.IsCompleted ? idTask.Result : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task TimeOutAsync(int timeout)
        {
            await Task.Delay(timeout).ConfigureAwait(false);
        }

        private async Task<PingStatus> SendPingInternalAsync(Uri address, int timeout, string serialNumber = null)
        {
            if (address == null)
                return PingStatus.Unsuccessfull;

            try
            {
                // Cancels the request after timeout milliseconds; e.g. with 1000 the GET is
                // aborted after about one second.
                var cancelationTokenSource = new CancellationTokenSource(timeout);
                var serialNoUrl = new Uri(address, "/webxi/Device/Id");
                var response = await _httpClient.GetAsync(serialNoUrl, cancelationTokenSource.Token).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                    return PingStatus.Unsuccessfull;

                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is a quoted string, so the quotes are stripped: a body of "ABC1"
                // becomes ABC1.
                var instrumentSerialNumber = responseString.Replace("\"", "");

                // When a serial is given, the match is case-sensitive. Without one, any success
                // status counts as a successful ping.
                if (serialNumber != null)
                    return instrumentSerialNumber.Equals(serialNumber, StringComparison.Ordinal) ? PingStatus.Successfull : PingStatus.Unsuccessfull;
            }
            catch (Exception)
            {
                return PingStatus.Unsuccessfull;
            }

            return PingStatus.Successfull;
        }

        private async Task<string> GetInstrumentIDInternalAsync(Uri address, CancellationToken? token = null)
        {
            if (address == null)
                return null;

            try
            {
                // A default handler is used here, so the custom certificate callback does not
                // apply to ID lookups.
                using (var httpClient = new HttpClient(new HttpClientHandler()))
                {
                    Uri serialNoUrl;
                    if (!Uri.TryCreate(address, "/webxi/Device/Id", out serialNoUrl))
                        return null;

                    // Requests are cut off after 2000 ms. A caller token is linked in, so either
                    // one cancels the request.
                    if (!token.HasValue)
                        token = new CancellationTokenSource(2000).Token;
                    else
                        token = CancellationTokenSource.CreateLinkedTokenSource(token.Value, new CancellationTokenSource(2000).Token).Token;

                    var response = await httpClient.GetAsync(serialNoUrl, token.Value).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                        return null;

                    var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return responseString.Replace("\"", "");
                }
            }
            catch (Exception)
            {
                if (address.Scheme != Uri.UriSchemeHttp && !token.Value.IsCancellationRequested)
                {
                    
                    var addr = new UriBuilder(address.ToString())
                    {
                        Scheme = Uri.UriSchemeHttp,
                        Port = -1
                    }.Uri;

                    return await GetInstrumentIDAsync(addr, null).ConfigureAwait(false);
                }
                return null;
            }
        }
    }
}
