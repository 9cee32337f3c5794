using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Type of a WebXi message; the number is the type field of the binary message header, the
    /// name is what a stream's MessageTypes list carries.
    /// </summary>
    public enum WebXiMessageType
    {
        SequenceData = 1,
        DataQuality = 2,
        Status = 3,
        State = 4,
        Node = 5,
        Sync = 6,
        Debug = 7,
        Trigger = 8,
        Package = 9
    }

    /// <summary>
    /// Transport of a stream; the name is sent as the stream's ConnectionType.
    /// </summary>
    public enum WebXiStreamConnectionType
    {
        Auto,
        Socket,
        WebSocket
    }

    /// <summary>
    /// Scheme of a WebSocket stream connection; the lower-cased name is the URI scheme.
    /// </summary>
    public enum WebXiWebSocketScheme
    {
        Ws,
        Wss
    }

    /// <summary>
    /// How a node is read: from the cached tree, the node with its direct children, or its whole
    /// branch. The other names are the same three modes under the names the shared core uses.
    /// </summary>
    public enum WebXiRefreshMode
    {
        NoRefresh = 0,
        Node = 1,
        Recursive = 2,
        Static = NoRefresh,
        Automatic = Node,
        Context = Node,
        Direct = Node,
        UpdateDynamicValues = Node,
        Full = Recursive,
        ForceFullUpdate = Recursive,
        RefreshBranch = Recursive,
        ReadRecursive = Recursive,
        RefreshChildren = Recursive,
        RefreshAttributesAndChildren = Recursive,
        ReadChildrenFirst = Recursive
    }

    /// <summary>
    /// Which metadata of a node a request asks for; each bit is one key of a node's Metadata
    /// object (see WebXiMetadata.Update). Values come always.
    /// </summary>
    [Flags]
    public enum WebXiMetadataType
    {
        None = 0,
        Value = 1,
        DataType = 2,
        Flags = 4,
        Description = 8,
        Action = 16,
        Domain = 32,
        LocalName = 64,
        DisplayHint = 128,
        IsVector = 256,
        All = DataType | Flags | Description | Action | Domain | LocalName | DisplayHint | IsVector,
        AllAndValue = All | Value,
        Property = DataType | Flags | Description | LocalName | DisplayHint | IsVector,
        Dynamic = Value,
        Nodes = None,
        Metadata = All,
        MetadataFirst = All,
        WebXi = AllAndValue,
        TabularMetadataAndValue = AllAndValue,
        NameValueMinMaxValuesUnitsAndDataType = Value | DataType | Domain | DisplayHint
    }

    /// <summary>
    /// Message format byte of a sequence data message.
    /// </summary>
    public enum WebXiMessageFormat : byte
    {
        Raw = 0
    }

    /// <summary>
    /// Status type field of a status message.
    /// </summary>
    public enum WebXiStatusType : ushort
    {
        None = 0,
        StatusEventPower = 1,
        StatusEventDisk = 2,
        StatusEventSLM = 3,
        SLM = StatusEventSLM
    }

    public enum WebXiSeverity
    {
        Console
    }

    public enum WebXiMessageOrigin
    {
        Local,
        Remote
    }

    /// <summary>
    /// Flags field of a node message: a node was created, changed or deleted. Added and Removed
    /// are the shared core's names for a changed and a deleted node.
    /// </summary>
    public enum WebXiNodeEventFlags : ushort
    {
        Changed = 0,
        Created = 1,
        Deleted = 2,
        Added = Changed,
        Removed = Deleted
    }

    /// <summary>
    /// Flags of a node's metadata, parsed by name from a comma-separated list.
    /// </summary>
    [Flags]
    public enum WebXiNodeFlags
    {
        None = 0,
        ReadOnly = 1
    }

    public enum WebXiStreamState
    {
        Closed,
        Open
    }

    public enum WebXiDomainIntervalType
    {
        Continous
    }

    /// <summary>
    /// Key of a descriptor in a <see cref="IDescriptorCollection"/>.
    /// </summary>
    public enum WebXiDescriptorId
    {
    }
}
