using System;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// An event that is triggered when the WebXi Core server sends a status event
    /// </summary>
    public class StatusEventArgs : EventArgsBase {
        /// <summary>
        /// Gets the type of the channel.
        /// </summary>
        /// <value>The type of the channel.</value>
        public ChannelType ChannelType { get; }
        /// <summary>
        /// Gets the channel identifier.
        /// </summary>
        /// <value>The channel identifier.</value>
        public int ChannelId { get; }
        /// <summary>
        /// Gets the type of the status.
        /// </summary>
        /// <value>The type of the status.</value>
        public WebXiStatusType StatusType { get; }
        /// <summary>
        /// Gets the 1st value.
        /// </summary>
        /// <value>The value1.</value>
        public int Value1 { get; }
        /// <summary>
        /// Gets the 2nd value.
        /// </summary>
        /// <value>The value2.</value>
        public int Value2 { get; }
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusEventArgs"/> class.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="status">The status.</param>
        public StatusEventArgs(Guid deviceId, IWebXiStatus status)
            : base(status.Time, deviceId) {
            // Copies every field out of the status so the event args stay fixed even if the status
            // object changes after the event is raised.
            ChannelType = status.ChannelType;
            ChannelId = status.ChannelId;
            StatusType = status.StatusType;
            Value1 = status.Value1;
            Value2 = status.Value2;
            // Message is the status text read from the stream and can be an empty string when the
            // server sent no text.
            Message = status.Message;
        }
    }
}
