using System.IO;

namespace PRIROLOR.Platform.Data.Peltavel
{

  /// <summary>
  /// Interface which defines functions that are used when reading and writing to a Peltavel Storage on the disk.
  /// </summary>
  public interface IFileSystem
  {
    /// <summary>
    /// Create a new file on the device containing the peltavel
    /// </summary>
    /// <param name="storage">Parent storage for creating a directory if necessary</param>
    /// <param name="partName">full name of the file, including root folder</param>
    /// <param name="accessMode">What access mode to grant to the stream</param>
    Stream Create(Storage storage, string partName, StreamMode accessMode);

    /// <summary>
    /// Open a file from the device containing the peltavel
    /// </summary>
    /// <param name="storage">Parent storage</param>
    /// <param name="partName">full name of the file, including root folder</param>
    /// <param name="accessMode">What access mode to grant to the stream type</param>
    Stream Open(Storage storage, string partName, StreamMode accessMode);

    /// <summary>
    /// Deletes the directory containing the peltavel
    /// </summary>
    /// <param name="storage">The parent storage</param>
    void Delete(Storage storage);

    /// <summary>
    /// Deletes a storagepart inside the directory containing the peltavel
    /// </summary>
    void Delete(Storage storage, string partName);

    /// <summary>
    /// Parts of the data storage (file/blobs)
    /// </summary>
    string[] PartNames(Storage storage);
  }
}
