using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Metadata of a node (see <see cref="WebXiMetadata"/>).
    /// </summary>
    public interface IWebXiMetadata
    {
        IWebXiNode Node { get; }
        Type DataType { get; }
        bool IsVector { get; }
        WebXiNodeFlags Flags { get; }
        string Description { get; }
        IList<IWebXiMetadataAction> Actions { get; }
        IWebXiMetadataDomain Domain { get; }
        string LocalName { get; }
        string DisplayHint { get; }
    }

    public interface IWebXiMetadataAction
    {
        string Name { get; }
        string Argument { get; }
        string Description { get; }
    }

    public interface IWebXiMetadataDomain
    {
        IEnumerable<IWebXiMetadataDomainInterval> Intervals { get; }
        IWebXiMetadataDomainList List { get; }
    }

    public interface IWebXiMetadataDomainInterval
    {
        object Low { get; }
        object High { get; }
        object StepSize { get; }
        WebXiDomainIntervalType Type { get; }
    }

    public interface IWebXiMetadataDomainList
    {
        IEnumerable<object> Values { get; }
        IEnumerable<string> Names { get; }
    }
}
