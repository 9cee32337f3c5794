/*
 * Packs a project folder into a 7-Zip archive and unpacks it again by running the bundled 7z.exe
 * as a child process and parsing its progress lines. The static ProjectFolder holds the archive
 * path: Extract always opens it, and Compress writes to it when no destination is given. Files
 * whose names contain "logging" go through a separate inner archive. Compress first packs them
 * into CompressedRecordings.7z, stores that file uncompressed in the main archive and then deletes
 * it; Extract unpacks the main archive first and the inner one afterwards. Progress goes to
 * IProgressService in two halves of 50 points each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;

namespace DORRIBEX.Shared.WPF.Models;

public class ProjectArchiver : MvxNotifyPropertyChanged
{
    /// <summary>
    /// Share of the 0–100 progress bar given to one phase. With 0.5, each phase maps 7-Zip's own
    /// 0–100 onto 50 points.
    /// </summary>
    private static float _compressedLoggedProgressPercentage = 0.5f;
    public enum ArchiveResult
    {
        Ok,

        PasswordNeeded,

        OtherError,

        IsZipFile
    }
    private static string PathTo7Z
    {
        get
        {
            // Resolves to <assembly folder>\7z\x64\7z.exe or ...\x86\7z.exe, matching the bitness
            // of the running process.
            var directory = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))?.LocalPath;
            return directory == null ? string.Empty : Path.Combine(directory, "7z", Environment.Is64BitProcess ? "x64" : "x86", "7z.exe");
        }
    }
    /// <summary>
    /// Path of the archive file itself. Extract passes it to 7z as the archive to open, and
    /// Compress writes to it when destination is empty.
    /// </summary>
    public static string ProjectFolder { get; set; }
    public event EventHandler CompressionFinished;

    /// <summary>
    /// Compressed logged recordings from ProjectFolder.
    /// </summary>
    /// <returns></returns>
    public string CompressLoggedRecordings(string projectFolder)
    {
        var dataDirectory  = projectFolder;
        var pathTo7Z = PathTo7Z;
        if (string.IsNullOrEmpty(pathTo7Z))
            return null;
        // Any earlier recordings archive is deleted first, because 7z's "a" command adds to an
        // existing archive instead of starting a fresh one.
        string loggedRecordingsZipFile = Path.Combine(projectFolder, "CompressedRecordings.7z");
        if (File.Exists(loggedRecordingsZipFile))
            File.Delete(loggedRecordingsZipFile);

        // Adds every file matching *logging* under the folder, searching subfolders (-r), as a 7z
        // archive at level 5, with progress written to stdout (-bsp1).
        string args = $"a \"{loggedRecordingsZipFile}\" \"{dataDirectory}\\*logging*\" -r -t7z -mx=5 -bsp1";
        Process process = null;
        try
        {
            process = new Process();
            process.StartInfo.FileName = pathTo7Z;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    // 7z progress lines start with the percentage. For " 40% 12 + name", the first
                    // five characters contain "%", and the text before it parses as 40 because
                    // int.TryParse accepts the leading spaces. This phase, the first half, then
                    // reports 0.5 × 40 = 20.
                    if (e.Data.Length > 4 && e.Data.Substring(0, 5).Contains("%"))
                    {
                        if (int.TryParse(e.Data.Substring(0, e.Data.IndexOf("%")), out var parseResult))
                        {
                            parseResult = (int)(_compressedLoggedProgressPercentage * parseResult);

                            Mvx.IoCProvider.Resolve<IProgressService>().Report(parseResult, ProgressDialogType.Files);
                        }
                    }
                }
            };
            // Output is read on a background callback while WaitForExit blocks this thread until
            // 7z ends. The archive path is returned whatever the exit code was.
            process.Start();
            process.BeginOutputReadLine();
            process.WaitForExit();
            return loggedRecordingsZipFile;
        }
        catch (Exception)
        {
            // Null tells Compress that there is no recordings archive to delete afterwards.
            return null;
        }
        finally
        {
            process?.Close();
        }
    }

    public void ExtractLoggedRecordings(string projectfolder)
    {
        // Unpacks CompressedRecordings.7z into the project folder, overwriting existing files
        // (-y). It does nothing when the 7z path is empty or the inner archive is absent.
        string pathTo7Z = PathTo7Z;
        if (string.IsNullOrEmpty(pathTo7Z))
            return;

        string loggedRecordingsZipFile = Path.Combine(projectfolder, "CompressedRecordings.7z");
        string args = $"x \"{loggedRecordingsZipFile}\" -r -o\"{projectfolder}\" -bsp1 -y";
        if (!File.Exists(loggedRecordingsZipFile))
            return;

        Process process = null;
        try
        {
            process = new Process();
            process.StartInfo.FileName = pathTo7Z;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    if (e.Data.Length > 4 && e.Data.Substring(0, 5).Contains("%"))
                    {
                        if (int.TryParse(e.Data.Substring(0, e.Data.IndexOf("%")), out var parseResult))
                        {
                            // Second half of the bar: 50 + 0.5 × p, so 7z's 40% shows as 70.
                            parseResult = (int)((1 - _compressedLoggedProgressPercentage) * 100)
                                + (int)(_compressedLoggedProgressPercentage * parseResult);
                            Mvx.IoCProvider.Resolve<IProgressService>().Report(parseResult, ProgressDialogType.Files);
                        }
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.WaitForExit();
            // The inner archive is deleted only after an exit code of 0, so a failed run leaves it
            // in place.
            if (process.ExitCode == 0)
            {
                if (File.Exists(loggedRecordingsZipFile))
                    File.Delete(loggedRecordingsZipFile);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            process?.Close();
            // After the handle is closed, any process matching "7z.exe" is killed by KillProcess.
            KillProcess("7z.exe");
        }
    }

    /// <summary>
    /// Builds the project archive. It stores (-mx=0) everything under projectFolder except
    /// *logging* files and the cache folder, plus the recordings archive made just before. It
    /// returns true only if 7z exits with 0, and false if 7z is missing or the run throws.
    /// </summary>
    public bool Compress(string projectFolder, string password = "", string destination = "")
    {
        var dataDirectory = projectFolder;

        var pathTo7Z = PathTo7Z;
        if (string.IsNullOrEmpty(pathTo7Z))
            return false;

        // An existing archive at the target is deleted so the result holds only the current folder
        // contents.
        var destinationFileName = string.IsNullOrEmpty(destination) ? ProjectFolder : destination;
        if (!string.IsNullOrEmpty(destinationFileName) && File.Exists(destinationFileName))
            File.Delete(destinationFileName);

        // ArgumentList passes each entry as its own argument, so paths and the password need no
        // manual quoting.
        var args = new List<string> { "a", destinationFileName, dataDirectory + "\\*", "-r", "-t7z", "-mx=0", "-bsp1" };
        if (!string.IsNullOrEmpty(password))
            args.Add("-p" + password);
        args.Add("-x!*logging*");
        args.Add("-x!cache");

        // This must run before the main 7z call. It creates CompressedRecordings.7z in the folder,
        // and the main archive picks that file up because its name does not match the *logging*
        // exclusion.
        var loggedRecordingZipPath = CompressLoggedRecordings(projectFolder);

        Process process = null;
        try
        {
            process = new Process();
            process.StartInfo.FileName = pathTo7Z;
            foreach (var arg in args)
                process.StartInfo.ArgumentList.Add(arg);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    if (e.Data.Length > 4 && e.Data.Substring(0, 5).Contains("%"))
                    {
                        if (int.TryParse(e.Data.Substring(0, e.Data.IndexOf("%")), out var parseResult))
                        {
                            // Main phase covers 50–100: 50 + 0.5 × p.
                            parseResult = (int)(_compressedLoggedProgressPercentage * 100)
                                + (int)((1 - _compressedLoggedProgressPercentage) * parseResult);

                            Mvx.IoCProvider.Resolve<IProgressService>().Report(parseResult, ProgressDialogType.Files);
                        }
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.WaitForExit();
            // Forces the bar to 100 even if the last progress line was lower.
            Mvx.IoCProvider.Resolve<IProgressService>().Report(100, ProgressDialogType.Files);
            return process.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            process?.Close();
            // CompressionFinished fires on success and on failure. The temporary recordings
            // archive is then deleted, and a failed delete is ignored.
            CompressionFinished?.Invoke(EventArgs.Empty, EventArgs.Empty);
            try
            {
                if (!string.IsNullOrEmpty(loggedRecordingZipPath) && File.Exists(loggedRecordingZipPath))
                    File.Delete(loggedRecordingZipPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Adds each named file to archiveName with a separate 7z run and reports the raw percentages.
    /// A failing run is swallowed and the loop goes on. Once 7z is found the method returns true. A
    /// null list returns true at once and raises no CompressionFinished.
    /// </summary>
    public bool CompressFiles(string archiveName, string[] fileNames)
    {
        if (fileNames == null)
            return true;

        string pathTo7Z = PathTo7Z;
        if (string.IsNullOrEmpty(pathTo7Z))
            return false;

        foreach (var file in fileNames)
        {
            string args = $"a \"{archiveName}\" \"{file}\"";
            Process process = null;
            try
            {
                process = new Process();
                process.StartInfo.FileName = pathTo7Z;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        if (e.Data.Length > 4 && e.Data.Substring(0, 5).Contains("%"))
                        {
                            if (int.TryParse(e.Data.Substring(0, e.Data.IndexOf("%")), out var parseResult))
                                Mvx.IoCProvider
                                    .Resolve<IProgressService>()
                                    .Report(parseResult, ProgressDialogType.Files);
                        }
                        // Every non-empty output line, and below it every error line, is written
                        // to the log at error level.
                        Mvx.IoCProvider.Resolve<ILogger>().LogError("=====> Extract: Data = " + e.Data);
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Mvx.IoCProvider.Resolve<ILogger>().LogError("=====> Extract: ERROR = " + e.Data);
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
            }
            catch (Exception)
            {
            }
            finally
            {
                process?.Close();
            }
        }
        CompressionFinished?.Invoke(EventArgs.Empty, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Unpacks the archive at ProjectFolder into projectfolder, overwriting files, and then the
    /// inner recordings archive. Output lines are also used to detect a zip container or AES
    /// encryption; either one kills 7z and is returned instead of Ok. When the 7z path is empty it
    /// returns Ok without extracting and without raising ExtractionFinished.
    /// </summary>
    public ArchiveResult Extract(string projectfolder, string password = "")
    {
        Process process = null;
        var processResult = ArchiveResult.Ok;
        var pathTo7Z = PathTo7Z;
        if (string.IsNullOrEmpty(pathTo7Z))
            return ArchiveResult.Ok;

        var args = new List<string> { "x", ProjectFolder, "-r", "-o" + projectfolder, "-bsp1", "-y" };
        if (!string.IsNullOrEmpty(password))
            args.Add("-p" + password);

        try
        {
            process = new Process();
            process.StartInfo.FileName = pathTo7Z;
            foreach (var arg in args)
                process.StartInfo.ArgumentList.Add(arg);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            process.StartInfo.CreateNoWindow = true;
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    // When a password is given, output is ignored entirely: no progress and no zip
                    // or AES detection. The result then comes only from the error stream and the
                    // exit code.
                    if (!string.IsNullOrEmpty(password))
                        return;
                    if (e.Data.Length > 4 && e.Data.Substring(0, 5).Contains("%"))
                    {
                        if (int.TryParse(e.Data.Substring(0, e.Data.IndexOf("%")), out var parseResult))
                        {
                            // Main phase covers 0–50 here; the recordings extraction that follows
                            // covers 50–100.
                            parseResult = (int)((1 - _compressedLoggedProgressPercentage) * parseResult);

                            Mvx.IoCProvider.Resolve<IProgressService>()
                                .Report(parseResult, ProgressDialogType.Files);
                        }
                    }

                    // A line starting with "Type" and ending with "zip" gives IsZipFile, which
                    // ExtractWithPassword retries with a password.
                    if (e.Data.StartsWith("Type", StringComparison.InvariantCultureIgnoreCase) &&
                        e.Data.EndsWith("zip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        processResult = ArchiveResult.IsZipFile;
                        process.Kill();
                    }
                    else if (e.Data.StartsWith("Method", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // When the fourth space-separated token of a "Method" line contains "AES"
                        // (for example "7zAES" in "Method = LZMA2:24 7zAES"), the archive is
                        // reported as needing a password.
                        var values = e.Data.Split(new[] { ' ' },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length > 3
                            && values[3].Contains("AES"))
                        {
                            processResult = ArchiveResult.PasswordNeeded;
                            process.Kill();
                        }
                    }
                }
            };
            process.ErrorDataReceived += (sender, e) =>
                                         {
                                             // A wrong-password message on stderr also gives
                                             // PasswordNeeded. HasExited is checked because the
                                             // output handler may already have killed 7z.
                                             if (!string.IsNullOrEmpty(e.Data) &&
                                                 (e.Data.Contains("Password wrong?")
                                                  || e.Data.Contains("Wrong password")))
                                             {
                                                 processResult = ArchiveResult.PasswordNeeded;
                                                 if (!process.HasExited)
                                                     process.Kill();
                                             }
                                         };
            process.Start();

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();

            // Recordings are unpacked only when no detection fired. The result then depends on the
            // main run's exit code.
            if (processResult == ArchiveResult.Ok)
            {
                ExtractLoggedRecordings(projectfolder);
                return process.ExitCode == 0 ? ArchiveResult.Ok : ArchiveResult.OtherError;
            }
            else
            {
                return processResult;
            }
        }
        catch (Exception)
        {
            return ArchiveResult.OtherError;
        }
        finally
        {
            process?.Close();
            // Runs on every path through the try: the handle is closed, KillProcess looks for a
            // leftover "7z.exe", and ExtractionFinished is raised.
            KillProcess("7z.exe");
            ExtractionFinished?.Invoke(EventArgs.Empty, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Scans the running processes for the first whose ProcessName equals procces exactly,
    /// comparing case-sensitively. In finally it kills that process and waits for it to end. Errors
    /// while listing are swallowed, and with no match nothing happens.
    /// </summary>
    private static void KillProcess(string procces)
    {
        Process p = null;
        try
        {
            var list = Process.GetProcesses();
            for (var i = 0; i < list.Length; i++)
            {
                var processName = list[i].ProcessName;
                if (string.Compare(processName, procces, StringComparison.InvariantCulture) == 0)
                {
                    p = list[i];
                    return;
                }
            }
        }
        catch { }
        finally
        {
            p?.Kill();
            p?.WaitForExit();
        }
    }

    /// <summary>
    /// Tries Extract without a password. A zip container is retried with the password "dummy";
    /// since Extract skips output detection whenever a password is set, that result comes from
    /// stderr and the exit code. While a password is needed, it asks through PasswordView until
    /// Extract returns Ok or the user cancels. It returns false on cancel, and otherwise true
    /// unless the last automatic result was OtherError.
    /// </summary>
    public bool ExtractWithPassword(IMvxTextProvider textProvider, string projectFolder, string name)
    {
        var result = Extract(projectFolder, "");
        if (result == ArchiveResult.IsZipFile)

        {
            result = Extract(projectFolder, "dummy");
        }

        if (result == ArchiveResult.PasswordNeeded)
        {
            var doRetry = true;
            var pw = string.Empty;
            while (doRetry)
            {
                pw = string.Empty;

                InvokeOnMainThread(() =>
                {
                    // The password dialog is owned by the window named "Dialog", or else by the
                    // first open window.
                    var parentWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(X => X.Name == "Dialog");

                    parentWindow ??= Application.Current.Windows.OfType<Window>().FirstOrDefault();
                    var passwordView = new PasswordView(parentWindow);
                    passwordView.ViewModel.PasswordTitle = string.Format(textProvider.GetText("", "", "ProjectPasswordTitle"), name);
                    passwordView.ViewModel.PasswordExplanation = textProvider.GetText("", "", "ProjectPasswordExplanation");
                    var dialogResult = passwordView.ShowDialog();
                    // A null dialog result leaves doRetry set and pw empty, so the dialog is shown
                    // again.
                    if (dialogResult != null)
                    {
                        if (!dialogResult.Value)
                        {
                            doRetry = false;
                        }
                        else
                        {
                            pw = passwordView.ViewModel.NewPassword;
                            // Only a password that contains a double quote is rewritten: each
                            // space becomes "!$!" and each quote "!%!". For example, a"b c becomes
                            // a!%!b!$!c.
                            if (!string.IsNullOrEmpty(pw) && pw.Contains("\""))
                            {
                                pw = pw.Replace(" ", "!$!");
                                pw = pw.Replace("\"", "!%!");
                            }
                        }
                    }
                });

                // Each non-empty password starts a new full Extract, and the loop ends once it
                // returns Ok.
                if (!string.IsNullOrEmpty(pw))
                    doRetry = Extract(projectFolder, pw) != ArchiveResult.Ok;
            }

            if (string.IsNullOrEmpty(pw))
            {
                return false;
            }
        }
        // After a password succeeds, result still holds PasswordNeeded, which counts as success
        // here.
        return result != ArchiveResult.OtherError;
    }

    /// <summary>
    /// Raised at the end of each Extract call that reaches its try block, so one
    /// ExtractWithPassword call can raise it several times.
    /// </summary>
    public event EventHandler ExtractionFinished;
}
