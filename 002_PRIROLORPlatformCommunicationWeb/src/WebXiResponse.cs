/*
 * Response that copies the originating request's method, path and value, adding the HTTP status
 * and a settable error message.
 */
using System.Net;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Represents a response to a request
    /// </summary>
    public class WebXiResponse : WebXiRequest, IWebXiResponse
    {
        public HttpStatusCode Status { get; }

        public string ErrorMessage { get; set; }

        public WebXiResponse(IWebXiRequest request, HttpStatusCode status) : base(request.Type, request.Path, request.Value)
        {
            Status = status;
        }
    }

}
