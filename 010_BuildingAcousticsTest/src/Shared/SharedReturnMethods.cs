/*
 * Returns the lines of one reference text file for a project by matching the project's folder
 * against the folders in TestHelper.AllTestRefFiles, or null when none matches.
 */
using BuildingAcoustics_Test;
using System.IO;

namespace BuildingAcoustics_Test.Shared
{
    public class SharedReturnMethods
    {
        public static string[] FindRefProject(string projectToImport, int fileIdToFind)
        {
            TestBase.Trace("Gets referance .txt file to compare with");
            var files = TestHelper.AllTestRefFiles;
            string[] referenceRows = null;
            foreach (System.Collections.DictionaryEntry file in files)
            {
                // The folder is the path up to its last backslash, and it must equal a key
                // exactly. A project two folders deep under TestData therefore matches no key.
                var projectFolder = projectToImport.Remove(projectToImport.LastIndexOf("\\"));
                if (file.Key.ToString() == projectFolder)
                {
                    // Index into the .txt files found under that folder; an index past the end
                    // throws IndexOutOfRangeException.
                    var pathValue = (file.Value as string[])[fileIdToFind];
                    referenceRows = File.ReadAllLines(pathValue);
                    TestBase.Trace("Successfully found file: " + Path.GetFileName(pathValue));
                    break;
                }
            }
            return referenceRows;
        }
    }
}
