using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Models;

/// <summary>
/// Builds a Word report from the template in the project's cache folder and points the view model
/// at a rendered preview.
/// </summary>
public class ReportGeneration : OfficeTask
{
    protected ReportViewModel _reportViewModel;
    protected IProject _project;

    protected readonly MvvmCross.Localization.IMvxTextProvider _textProvider;

    protected bool Canceled;

    protected string _fileName;

    protected string _measurementPlotPath;
    protected string _measurementTable;
    protected string _spectrumPlotPath;
    protected string _spectrumTable;
    protected string _toneTable;
    protected string _fftPlotPath;
    protected List<(string,string,string)> _reportElements;

    public ReportGeneration(List<(string, string, string)> reportElements, MvvmCross.Localization.IMvxTextProvider textProvider, ReportViewModel reportViewModel, IProject project, string filename)
    {
        _textProvider = textProvider;
        _reportViewModel = reportViewModel;
        _project = project;
        _fileName = filename;
        _reportElements = reportElements;

        Name = _textProvider.GetText("", "", "GeneratingReportPreview");
    }
    private static readonly object fileLock = new();

    public override void Execute(object arguments)
    {
        try
        {
            // Runs are serialized across instances because all of them copy into the shared cache
            // file and overwrite it.
            lock (fileLock)
            {
                var reportTemplate = "";
                // The preview is cleared first so a failed or cancelled run never leaves the
                // previous report showing.
                _reportViewModel.Source = new Uri("about:blank");

                // Cancel can arrive between any two steps; each step checks again so later stages
                // are skipped.
                if (!Canceled)
                    reportTemplate = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", "ReportTemplateSvg.docx");
                if (!Canceled)
                    File.Copy(reportTemplate, TempFileFullPath(_fileName), true);

                if (!Canceled)
                    WordExport.CreateReport(_reportElements, TempFileFullPath(_fileName), _project, _textProvider);
                if (!Canceled)
                {
                    var newUri = _reportViewModel.GeneratePreviewFromDocument(TempFileFullPath(_fileName));
                    if (Uri.TryCreate(newUri, UriKind.Absolute, out var uri))
                        _reportViewModel.Source = uri;
                }
            }
            if (!Canceled)
                Progress = 100;
            if (!Canceled)
                Name = _textProvider.GetText("", "", "GenerateReportPreviewCompleted");
            // Dropped after a successful run; a second Execute would then fail in
            // TempFileFullPath.
            _project = null;
        }
        catch (Exception e)
        {
            if (!Canceled)
            {
                var message = e.Message;
                Application.Current.Dispatcher.BeginInvoke(() => {
                    MessageBox.Show(message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK);
                });
                
                Name = _textProvider.GetText("", "", "GenerateReportPreviewFailed");
            }
            // Rethrown even after the message box, so the task runner still sees the failure.
            throw;
        }
    }

    public override void Cancel()
    {
        base.Cancel();

        Canceled = true;
        Name = _textProvider.GetText("", "", "GenerateReportPreviewCancelled");
    }

    /// <summary>
    /// Creates "cache" beside the project settings file if needed and returns
    /// "&lt;fileName&gt;.docx" inside it. This is the same folder that Compress leaves out.
    /// </summary>
    private string TempFileFullPath(string fileName)
    {
        var folder = Path.GetDirectoryName(_project.SettingsFile);
        var tempfolder = Path.Combine(folder, "cache");
        Directory.CreateDirectory(tempfolder);
        fileName += ".docx";
        var tempFilenameAndPath = Path.Combine(tempfolder, fileName);
        return tempFilenameAndPath;
    }
}
