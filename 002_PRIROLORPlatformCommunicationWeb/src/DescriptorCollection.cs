/*
 * Dictionary mapping WebXiDescriptorId keys to untyped values, exposed through
 * IDescriptorCollection; disposal holds no resources and only sets a flag.
 */
using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Communication.WebXi
{
    [Serializable]
    public class DescriptorCollection : Dictionary<WebXiDescriptorId, object>, IDescriptorCollection, IDisposable
    {
        #region Fields

        private bool m_disposed;

        #endregion


        #region Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here; nothing is released and the entries stay in the
            // dictionary.
            if (m_disposed) return;
            if (disposing)
            {
            }
            m_disposed = true;
        }

        #endregion
    }
}
