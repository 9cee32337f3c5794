/*
 * A file stream that raises Reading after each read call, handing itself to handlers as sender,
 * and clears its handlers when disposed.
 */
using System;
using System.IO;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public class UploadProgressStream : FileStream
    {
        public UploadProgressStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
        }

        public event EventHandler Reading;

        public override int Read(byte[] array, int offset, int count)
        {
            int progress = base.Read(array, offset, count);
            // The event also fires when the read returns 0 at end of file, and the byte count is
            // returned unchanged.
            if (Reading != null)
                Reading(this, EventArgs.Empty);
            return progress;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Reading = null;
        }
    }
}
