/*
 * Exception for failed frontend requests that records the HTTP method used, the returned status
 * code and the round-trip time, so callers can report or branch on them; the second constructor
 * also keeps the underlying exception.
 */
using System;
using System.Net;
using System.Net.Http;

namespace PRIROLOR.Platform.Communication.WebXi 
{
    [Serializable]
    public class FrontendException : Exception
    {
        public long RoundTripTime { get; }
        public HttpMethod RequestType { get; }
        public HttpStatusCode StatusCode { get; }

        public FrontendException(long roundTripTime, string message, HttpMethod requestType, HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
            RequestType = requestType;
            RoundTripTime = roundTripTime;
        }

        /// <summary>
        /// Same fields as the first constructor, plus innerException chained as the original cause.
        /// </summary>
        public FrontendException(long roundTripTime, string message, HttpMethod requestType, HttpStatusCode statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            RequestType = requestType;
            RoundTripTime = roundTripTime;
        }

    }

}
