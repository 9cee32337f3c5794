/*
 * Each call wraps a fresh HttpClientHandler in a DiagnosticsHandler.
 */
using System.Net.Http;

using DORRIBEX.Shared.Core.Factories;

namespace DORRIBEX.Shared.WPF.Factories;

public class HttpClientHandlerFactory : IHttpClientHandlerFactory
{
    public DelegatingHandler GetHttpClientHandler()
    {
        return new DiagnosticsHandler(new HttpClientHandler());
    }
}
