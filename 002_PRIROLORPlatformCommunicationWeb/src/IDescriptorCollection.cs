using System.Collections.Generic;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Interface for a collection of descriptors that can be returned by request to Frontend
    /// </summary>
    public interface IDescriptorCollection : IDictionary<WebXiDescriptorId, object>
    {
    }
}
