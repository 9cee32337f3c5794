/*
 * Derives the test data folder from the location of the running test assembly by swapping known
 * build-output path endings for "TestData". From there it lists the .ba test projects, the
 * reference .txt files grouped by data folder, and the application executable path. Each property
 * recomputes its result on every access.
 */
using System.Collections;
using System.IO;
using System.Reflection;

namespace BuildingAcoustics_Test
{
    public class TestHelper
    {
        /// <summary>
        /// Gets all the ba files in test data
        /// </summary>
        public static string[] TestProjects
        {
            get
            {
                var baseLocation = Assembly.GetExecutingAssembly().Location;
                // Builds under a BuildingAcoustics.WPF output folder sit in another project tree,
                // so the test project's TestData folder is reached from there.
                if (baseLocation.Contains("BuildingAcoustics.WPF"))
                {
                    baseLocation = baseLocation.Replace("BuildingAcoustics.WPF\\bin\\x64\\WPF\\BuildingAcoustics-Test.dll", "BuildingAcoustics-Test\\TestData");
                }
                else
                {
                    // Both the x64 Release and the Debug output endings are replaced; if the
                    // location matches neither, the path still names the dll rather than a folder.
                    baseLocation = baseLocation.Replace("bin\\x64\\Release\\net10.0\\BuildingAcoustics-Test.dll", "TestData");
                    baseLocation = baseLocation.Replace("bin\\Debug\\net10.0\\BuildingAcoustics-Test.dll", "TestData");
                }
                // Searches all subfolders, so tests pick projects by their position in this array.
                return Directory.GetFiles(baseLocation, "*.ba", SearchOption.AllDirectories);
            }
        }

        public static Hashtable AllTestRefFiles
        {
            get
            {
                var baseLocation = Assembly.GetExecutingAssembly().Location;
                if (baseLocation.Contains("BuildingAcoustics.WPF"))
                {
                    baseLocation = baseLocation.Replace("BuildingAcoustics.WPF\\bin\\x64\\WPF\\BuildingAcoustics-Test.dll", "BuildingAcoustics-Test\\TestData");
                }
                else
                {
                    baseLocation = baseLocation.Replace("bin\\x64\\Release\\net10.0\\BuildingAcoustics-Test.dll", "TestData");
                    baseLocation = baseLocation.Replace("bin\\Debug\\net10.0\\BuildingAcoustics-Test.dll", "TestData");
                }
                var dir = Directory.GetDirectories(baseLocation);
                var list = new Hashtable();
                foreach (var item in dir)
                {
                    // Each key is the full path of one folder directly under TestData. Its value
                    // holds every .txt file at any depth beneath that folder, which FindRefProject
                    // indexes by position.
                    list.Add(item, Directory.GetFiles(item, "*.txt", SearchOption.AllDirectories));
                }
                return list;
            }
        }

        public static string InstallPath
        {
            get
            {
                // Expects the application executable in the same folder as the test assembly.
                return Assembly.GetExecutingAssembly().Location.Replace("BuildingAcoustics-Test.dll", "BuildingAcoustics.exe");
            }
        }
    }
}
