/*
 * A file stream that raises Writing after each buffer write, handing itself to handlers as sender,
 * and clears its handlers when disposed.
 */
using System;
using System.IO;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public class DownloadProgressStream : FileStream
    {
        public DownloadProgressStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
        }

        public event EventHandler Writing;

        public override void Write(byte[] array, int offset, int count)
        {
            // Handlers run only after the base write returns, so the stream already reflects the
            // new bytes.
            base.Write(array, offset, count);
            if (Writing != null)
                Writing(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Writing = null;
        }
    }
}
