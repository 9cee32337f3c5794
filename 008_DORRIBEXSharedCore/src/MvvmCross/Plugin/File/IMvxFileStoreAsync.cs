/*
 * Asynchronous file-store contract with read and write methods, each offered with and without a
 * CancellationToken. Reads either return a TryResult holding text or bytes, or pass a Stream to a
 * delegate returning Task<bool>, in which case the overload itself yields a bool. Writes take a
 * string, a byte sequence, or a delegate that writes into a Stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MvvmCross.Plugin.File
{
    public interface IMvxFileStoreAsync
    {
        Task<TryResult<string>> TryReadTextFileAsync(string path);

        Task<TryResult<string>> TryReadTextFileAsync(string path, CancellationToken cancellationToken);

        Task<TryResult<byte[]>> TryReadBinaryFileAsync(string path);

        Task<TryResult<byte[]>> TryReadBinaryFileAsync(string path, CancellationToken cancellationToken);

        Task<bool> TryReadBinaryFileAsync(string path, Func<Stream, Task<bool>> readMethod);

        Task<bool> TryReadBinaryFileAsync(string path, Func<Stream, CancellationToken, Task<bool>> readMethod, CancellationToken cancellationToken);

        Task WriteFileAsync(string path, string contents);

        Task WriteFileAsync(string path, string contents, CancellationToken cancellationToken);

        Task WriteFileAsync(string path, IEnumerable<byte> contents);

        Task WriteFileAsync(string path, IEnumerable<byte> contents, CancellationToken cancellationToken);

        /// <summary>
        /// Delegate-based write: the caller's method writes the content into the Stream it is
        /// given.
        /// </summary>
        Task WriteFileAsync(string path, Func<Stream, Task> writeMethod);

        Task WriteFileAsync(string path, Func<Stream, CancellationToken, Task> writeMethod, CancellationToken cancellationToken);
    }
}
