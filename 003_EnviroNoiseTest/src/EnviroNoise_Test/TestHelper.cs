/*
 * Derives the test data, installation and NAS paths from the location of the test assembly by
 * replacing its build output subpath with a data folder name.
 */
using System.Reflection;

namespace EnviroNoise_Test
{
    public class TestHelper
    {
        public static string[] TestProjects
        {
            get
            {
                string folder = Assembly.GetExecutingAssembly().Location;
                // Builds under EnviroNoise.WPF point to the test project's TestData folder. Other
                // builds strip the Release or Debug output path, and only the replacement matching
                // the actual location changes anything.
                if (folder.Contains("EnviroNoise.WPF"))
                    folder = folder.Replace("EnviroNoise.WPF\\bin\\x64\\WPF\\EnviroNoise-Test.dll",
                        "EnviroNoise-Test\\TestData");
                else
                {
                    folder = folder.Replace("bin\\x64\\Release\\net10.0\\EnviroNoise-Test.dll",
                        "TestData");
                    folder = folder.Replace("bin\\Debug\\net10.0\\EnviroNoise-Test.dll",
                        "TestData");
                }

                return Directory.GetFiles(folder, "*.enp", SearchOption.AllDirectories);
            }
        }

        public static string[] ImportTestProjects
        {
            get
            {
                var lst = TestProjects;
                // Takes the first six projects in GetFiles order, and fewer than six files throw
                // IndexOutOfRangeException.
                return [lst[0], lst[1], lst[2], lst[3], lst[4],lst[5]];
            }
            
        }

        public static string InstallPath
        {
            get
            {
                // The application executable is expected beside the test assembly.
                return Assembly.GetExecutingAssembly().Location.Replace("EnviroNoise-Test.dll", "EnviroNoiseOffice.exe");
            }
        }

        public static string NASPath
        {
            get {
                string folder = Assembly.GetExecutingAssembly().Location;
                if (folder.Contains("EnviroNoise.WPF"))
                    folder = folder.Replace("EnviroNoise.WPF\\bin\\x64\\WPF\\EnviroNoise-Test.dll",
                        "EnviroNoise-Test\\NAS disc");
                else
                {
                    folder = folder.Replace("bin\\x64\\Release\\net10.0\\EnviroNoise-Test.dll",
                        "TestData");
                    folder = folder.Replace("bin\\Debug\\net10.0\\EnviroNoise-Test.dll",
                        "TestData");
                }

                // Returns the first subfolder in enumeration order, or null when there is none.
                return Directory.GetDirectories(folder).FirstOrDefault();
            }             
        }

        public static string InstrumentIP = "203.0.113.2";
    }
}
