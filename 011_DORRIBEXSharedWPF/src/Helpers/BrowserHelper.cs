using System.Diagnostics;
using System.IO;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Opens web and local pages in the user's default program, and answers path questions the
    /// project-open code asks.
    /// </summary>
    public static class BrowserHelper
    {
        /// <summary>Opens a web address in the default browser.</summary>
        public static void OpenUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens a file given relative to the program folder (or absolute) in its default program.
        /// A file URL cannot carry the arguments (such as "#cshid=..." of the help pages), so with
        /// arguments the page goes to the default browser as a file URL with them appended.
        /// </summary>
        public static void OpenLocalUrl(string path, string arguments = null)
        {
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
            if (string.IsNullOrEmpty(arguments))
            {
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
                return;
            }
            OpenUrl(new Uri(fullPath).AbsoluteUri + arguments);
        }

        /// <summary>Gives the folder name with a trailing separator, as a file dialog's InitialDirectory wants it.</summary>
        public static string EnsureNameIsFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder) || folder.EndsWith(Path.DirectorySeparatorChar) || folder.EndsWith(Path.AltDirectorySeparatorChar))
                return folder;
            return folder + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// A shared project is a package received from another user: sharing writes the package
        /// under a new GUID as its file name, so such a name marks it.
        /// </summary>
        public static bool IsSharedProject(string projectFile)
        {
            return Guid.TryParse(Path.GetFileNameWithoutExtension(projectFile), out _);
        }
    }
}
