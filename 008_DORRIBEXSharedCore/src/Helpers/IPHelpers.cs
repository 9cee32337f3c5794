/*
 * Splits a host string into optional IP text and optional port, then turns that into an IPAddress
 * with a fallback port. SplitAndCleanAddress accepts "host:port", bracketed IPv6 such as
 * "[::1]:80", a bare host or a bare port, and CleanStringAddress builds on it.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

using Validation;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class IPHelpers
    {
        public static (string address, int? port) SplitAndCleanAddress(string address)
        {
            Requires.NotNullOrEmpty(address,
                                    nameof(address));
            address = address.Trim();
            // Only hex digits, dots, colons and square brackets pass, so host names and embedded
            // spaces are rejected with an exception.
            var containsRequiredCharacters = Regex.IsMatch(address,
                                                           @"^[\[\]0-9a-fA-F:.]+$");
            Requires.That(containsRequiredCharacters,
                          nameof(address),
                          "Address contained invalid characters");

            var parts = Regex.Split(address,
                                    @"^([0-9.]+|(\[[0-9a-fA-F:]+\])|(\[::ffff:(?:[0-9.]+)\]))(:[0-9]+)$");
            var addressRaw = parts.FirstOrDefault(s => !string.IsNullOrEmpty(s) && (s.Contains(":") || s.Contains(".")))
                                  ?.Replace("[", "")
                                   .Replace("]", "");
            // The "::" test keeps IPv6 text such as "::1" from being read as a port.
            var portRaw = parts.LastOrDefault(s => !string.IsNullOrEmpty(s) && s.StartsWith(":") && !s.StartsWith("::"))
                               ?.Replace(":", "");
            // A single part means the pattern did not match: five or fewer digits with at most
            // one leading colon is taken as a bare port, longer as a bare address.
            if (parts.Length == 1)
            {
                var first = parts.First()
                                 .TrimStart(':')
                                 .TrimStart('-');
                if (first.Length <= 5 && first.All(char.IsDigit) && !parts.First().StartsWith("::"))
                {
                    addressRaw = null;
                    portRaw = first;
                }
                else if (first.Length > 5)
                {
                    portRaw = null;
                }
            }

            if (string.IsNullOrEmpty(portRaw))
            {
                return (addressRaw, default);
            }

            // A port too large for Int32 makes Convert throw before this range check runs.
            var portNumber = System.Convert.ToInt32(portRaw);
            Verify.Operation(portNumber >= 0 && portNumber <= 65535,
                             "Port should be between 0 and 65535");
            return (addressRaw, portNumber);
        }

        public static (IPAddress address, int port) CleanStringAddress(string address,
                                                                       int defaultPort = 80)
        {
            var (a, p) = SplitAndCleanAddress(address);
            var port = p.GetValueOrDefault(defaultPort);

            if (IPAddress.TryParse(a,
                                   out var ip))
            {
                return (ip,
                        port);
            }

            // A bare port such as "8080" has no host, so this returns a null address with port
            // 8080.
            return (null,
                    port);
        }
    }
}
