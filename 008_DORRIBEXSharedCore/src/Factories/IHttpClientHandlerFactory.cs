/*
 * Factory contract returning a DelegatingHandler for building HttpClient handler chains.
 */
using System.Net.Http;

namespace DORRIBEX.Shared.Core.Factories
{
    public interface IHttpClientHandlerFactory
    {
        DelegatingHandler GetHttpClientHandler();
    }
}
