using System.IO;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// Stream creators for <see cref="Storage.DefaultCreator"/>.
    /// </summary>
    public static class StorageCreator
    {
        /// <summary>
        /// Opens the file at path for the reading modes, creates it for the writing modes and opens
        /// it for reading and writing in RandomModify.
        /// </summary>
        public static Stream FileStreamCreate(Storage storage, string path, StreamMode mode)
        {
            switch (mode)
            {
                case StreamMode.SequentialRead:
                case StreamMode.RandomRead:
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                case StreamMode.RandomModify:
                    return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                default:
                    return new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            }
        }
    }
}
