using System.IO;
using System.Windows;
using MvvmCross;
using MvvmCross.Localization;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// The external audio tools (ffplay plays recordings, ffmpeg converts and merges them): the
    /// paths set in the program settings, else the copies shipped beside the program.
    /// </summary>
    public static class ExternalAudioTools
    {
        public static string DefaultFFplayPath => Path.Combine(AppContext.BaseDirectory, "ffplay.exe");

        public static string DefaultFFmpegPath => Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");

        /// <summary>True when both tools are shipped beside the program.</summary>
        public static bool ToolsAreBundled => File.Exists(DefaultFFplayPath) && File.Exists(DefaultFFmpegPath);

        public static string FFplayPath => Configured(Settings?.FFplayPath) ?? DefaultFFplayPath;

        public static string FFmpegPath => Configured(Settings?.FFmpegPath) ?? DefaultFFmpegPath;

        public static bool IsFFplayAvailable => File.Exists(FFplayPath);

        public static bool IsFFmpegAvailable => File.Exists(FFmpegPath);

        /// <summary>True when ffplay can be run; otherwise tells the user where to set it.</summary>
        public static bool EnsureFFplay() => IsFFplayAvailable || ReportMissing("ffplay.exe");

        /// <summary>True when ffmpeg can be run; otherwise tells the user where to set it.</summary>
        public static bool EnsureFFmpeg() => IsFFmpegAvailable || ReportMissing("ffmpeg.exe");

        private static IProgramSettings Settings =>
            Mvx.IoCProvider != null && Mvx.IoCProvider.TryResolve(out IProgramSettings settings) ? settings : ProgramSettings.Instance;

        private static string Configured(string path) => string.IsNullOrWhiteSpace(path) ? null : path;

        private static bool ReportMissing(string tool)
        {
            IMvxTextProvider textProvider = null;
            Mvx.IoCProvider?.TryResolve(out textProvider);
            var text = textProvider?.GetText("", "", "ExternalAudioToolsDescription") ?? string.Empty;
            if (Application.Current != null)
                EnvMessageBox.Show(tool + Environment.NewLine + text, textProvider?.GetText("", "", "Warning") ?? "Warning",
                    MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return false;
        }
    }
}
