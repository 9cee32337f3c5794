/*
 * Immutable request description holding the HTTP method, target path and optional payload value;
 * WebXiResponse extends it with a status. Disposal holds no resources and only records that it
 * happened, returning early on repeat calls.
 */
using System;
using System.Net.Http;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Class representing a web request
    /// </summary>
    public class WebXiRequest : IWebXiRequest
    {
        #region Fields
        bool m_disposed;
        #endregion

        #region Properties

        public string Path { get; }

        public object Value { get; }

        public HttpMethod Type { get; }
        #endregion


        /// <summary>
        /// Argument order is method, path, value; none of them is checked for null.
        /// </summary>
        public WebXiRequest(HttpMethod requestType, string path, object value)
        {
            Path = path;
            Value = value;
            Type = requestType;
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            if (disposing)
            {
            }

            m_disposed = true;
        }

        #endregion
    }
}
