using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Defines a WebXi data handler.
    /// </summary>
    internal interface IDataHandler : IDisposable
    {
        /// <summary>
        /// Processes the content from WebXi.
        /// </summary>
        /// <param name="time">Time of event.</param>
        /// <param name="reader">Buffer.</param>
        /// <param name="contentLength">Length of content.</param>
        void Process(ulong time, BufferReader reader, int contentLength);

        /// <summary>
        /// Called on every registered handler after a stream's sequences change on the WebXi, with
        /// the new connected list.
        /// </summary>
        void ChangeMappedUniqueIds(IReadOnlyList<WebXiSequence> sequences);
    }
}
