/*
 * Event payload classes for the WebXi communication layer. Each class adds the data for one kind
 * of notification to the timestamp and device identifier kept by EventArgsBase: an application
 * state change, a node change, sequence data, data quality or a message. Sequence data has two
 * parts. An abstract non-generic base stores the vector untyped, and a sealed generic subclass
 * returns that same stored vector cast to IVector<T>.
 */
using System;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Communication.WebXi
{
    // -------------------------- ApplicationStateChangedEventArgs ---------------------------
    public class ApplicationStateChangedEventArgs : EventArgsBase
    {
        public string State { get; }
        public string ApplicationName { get; }

        public ApplicationStateChangedEventArgs(ulong time, Guid deviceId, string applicationName, string newState) : base(time, deviceId)
        {
            ApplicationName = applicationName;
            // The constructor's newState argument becomes State; the name is stored unchanged.
            State = newState;
        }
    }

    // -------------------------- NodeEventArgs ---------------------------
    public class NodeEventArgs : EventArgsBase
    {
        public IWebXiClientNode Node { get; }

        public WebXiNodeEventFlags Flags { get; }

        public NodeEventArgs(ulong time, Guid deviceId, IWebXiClientNode node, WebXiNodeEventFlags flags) : base(time, deviceId)
        {
            Node = node;
            Flags = flags;
        }
    }

    // -------------------------- SequenceDataEventArgs ---------------------------
    public abstract class SequenceDataEventArgs : EventArgsBase
    {
        /// <summary>
        /// The setters are internal, so code in this assembly can replace the ids or data after
        /// construction. Format is fixed once the object is built.
        /// </summary>
        public int[] SequenceIds { get; internal set; }
        public Guid[] UniqueIds { get; internal set; }
        public IVector Data { get; internal set; }
        public WebXiMessageFormat Format { get; }

        /// <summary>
        /// The single id and sequence id are wrapped in one-element arrays, so consumers read
        /// SequenceIds and UniqueIds the same way whichever constructor was used; for example,
        /// sequenceId 7 becomes [7].
        /// </summary>
        public SequenceDataEventArgs(ulong time, Guid deviceId, Guid uniqueId, int sequenceId, WebXiMessageFormat format, IVector data) : base(time, deviceId)
        {
            Format = format;
            Data = data;
            SequenceIds = new int[]{sequenceId};
            UniqueIds = new Guid[]{uniqueId};
        }

        /// <summary>
        /// The arrays are stored as passed, without a length or null check, so pairing UniqueIds[i]
        /// with SequenceIds[i] depends on the caller.
        /// </summary>
        public SequenceDataEventArgs(ulong time, Guid deviceId, Guid[] uniqueIds, int[] sequenceIds, WebXiMessageFormat format, IVector data) : base(time, deviceId)
        {
            SequenceIds = sequenceIds;
            Data = data;
            Format = format;
            UniqueIds = uniqueIds;
        }
    }

    public sealed class SequenceDataEventArgs<T> : SequenceDataEventArgs
    {
        /// <summary>
        /// This hides the base Data and casts it on every read. If the stored vector does not
        /// implement IVector&lt;T&gt;, the read throws InvalidCastException. A null vector reads as
        /// null.
        /// </summary>
        public new IVector<T> Data
        {
            get { return (IVector<T>)base.Data; }
        }

        public SequenceDataEventArgs(ulong time, Guid deviceId, Guid uniqueId, int sequenceId, WebXiMessageFormat format, IVector data) : base(time, deviceId, uniqueId, sequenceId, format, data)
        { }

        public SequenceDataEventArgs(ulong time, Guid deviceId, Guid[] uniqueIds, int[] sequenceIds, WebXiMessageFormat format, IVector data) : base(time, deviceId, uniqueIds, sequenceIds, format, data)
        { }
    }

    // -------------------------- DataQualityEventArgs ---------------------------
    public class DataQualityEventArgs : EventArgsBase
    {
        public int QualityId { get; }

        public DataValidity Validity { get; }

        public DataQualityEventArgs(ulong time, Guid deviceId, int qualityId, DataValidity validity) : base(time, deviceId)
        {
            QualityId = qualityId;
            Validity = validity;
        }
    }

    // -------------------------- EventArgsBase ---------------------------
    public class EventArgsBase : EventArgs
    {
        public ulong Time { get; }

        public Guid DeviceId { get; }

        public EventArgsBase(ulong time, Guid deviceId)
        {
            Time = time;
            DeviceId = deviceId;
        }
    }

    // -------------------------- MessageEventArgs ---------------------------
    public class MessageEventArgs : EventArgsBase
    {
        public string Message { get; }

        public WebXiSeverity Severity { get; }

        public WebXiMessageOrigin Origin { get; }

        public MessageEventArgs(ulong time, Guid deviceId, WebXiSeverity severity, WebXiMessageOrigin origin, string message) : base(time, deviceId)
        {
            Severity = severity;
            Origin = origin;
            Message = message;
        }
    }

}
