/*
 * Maps the parts of a Storage to separate files named by the storage path followed by the part
 * name; for example, path C:\d\run1 and part .xml give C:\d\run1.xml. Streams come from the
 * injected StreamCreator, which receives the storage, the full path and the mode; Open and Create
 * pass these on identically. Listing parts and deleting a whole storage search the storage's
 * directory for every file whose name starts with the storage file name.
 */
using System.IO;

namespace PRIROLOR.Platform.Data.Peltavel {
    internal class FileSystem : IFileSystem {

        private Storage.StreamCreator m_creator;

        public FileSystem(Storage.StreamCreator creator) {
            m_creator = creator;
        }
                
        public Stream Open(Storage storage, string partName, StreamMode streamMode) {
            string fullPath = FullPath(storage, partName);
            return m_creator(storage, fullPath, streamMode);
        }

        public Stream Create(Storage storage, string partName, StreamMode streamMode) {
            string fullPath = FullPath(storage, partName);
            return m_creator(storage, fullPath, streamMode);
        }
        
        public void Delete(Storage storage) {
            string[] fullPaths = FullPaths(storage);
            foreach (string fPath in fullPaths) File.Delete(fPath);
        }

        public void Delete(Storage storage, string partName) {
            File.Delete(FullPath(storage, partName));
        }
        
        public string[] PartNames(Storage storage) {
            string filename = System.IO.Path.GetFileName(storage.Path);
            string[] partNames = FullPaths(storage);
            // Strips the storage file name prefix, so with storage file name run1 the file
            // run1.xml yields the part name .xml.
            for (int i = 0; i < partNames.Length; i++) partNames[i] = System.IO.Path.GetFileName(partNames[i]).Substring(filename.Length);
            return partNames;
        }
                
        private string FullPath(Storage storage, string partName) {
            return storage.Path + partName;
        }

        private string[] FullPaths(Storage storage) {
            string directory = System.IO.Path.GetDirectoryName(storage.Path);
            string searchPattern = System.IO.Path.GetFileName(storage.Path);
            string[] fullPaths = Directory.GetFiles(directory, searchPattern + "*");
            return fullPaths;
        }
    }
}
