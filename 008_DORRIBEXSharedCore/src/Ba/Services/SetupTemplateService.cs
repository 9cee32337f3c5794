/*
 * Keeps an observable list of setup templates and keeps it in step with the device, through
 * IWebXiService for files and the upload service for the list itself. AddTemplate reads the
 * device's current setup.xml and stores four files under the template: the setup, the markers as
 * JSON, an unchecked copy of the checklist and, when a project is open, the project settings file.
 * ApplySetupTemplateAsync loads the same files back in the same order and applies each one.
 * RefreshListAsync replaces the list with SetupTemplates.json read from the device. One
 * cancellation source field is shared by all operations, and each device read or apply replaces
 * it.
 */
namespace DORRIBEX.Shared.Core.Ba.Services
{
    using Acr.UserDialogs;

    using MvvmCross.Base;
    using MvvmCross.Localization;
    using MvvmCross.ViewModels;

    using Newtonsoft.Json;

    using DORRIBEX.Shared.Core.Enums;
    using DORRIBEX.Shared.Core.Helpers;
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Services;
    using DORRIBEX.Shared.Core.Services.WebXi;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Ba.ViewModels;

    public class SetupTemplateService : MvxNotifyPropertyChanged, ISetupTemplateService, IDisposable
    {
        /// <summary>
        /// Name of the device setup file; the other template files (Markers.json, CheckList.json,
        /// projectTemplate.dat) are named inline.
        /// </summary>
        private const string SetupFileName = "setup.xml";
        /// <summary>
        /// Replaced at the start of AddTemplate, DeleteTemplate and every
        /// LoadSetupFromDorribexAsync and ApplySetupToDorribexAsync call. AddTemplate's cancel
        /// button reads this field when pressed, so it cancels whichever source is current at that
        /// moment.
        /// </summary>
        private CancellationTokenSource _cancellationSource;
        private readonly IBaUploadService _envUploadService;
        private readonly IProjectService _projectService;
        private readonly IMarkerService _markerService;
        private readonly IWebXiService _webXiService;
        private readonly IUserDialogs _userDialogs;
        private readonly IMvxTextProvider _textProvider;

        /// <summary>
        /// Bound by the UI. RefreshListAsync replaces the instance, so bindings depend on the
        /// SetupTemplates property-changed notification, not only on collection events.
        /// </summary>
        public ObservableCollection<ImportMetadata> SetupTemplates { get; private set; } = new ObservableCollection<ImportMetadata>();

        public SetupTemplateService(IBaUploadService envUploadService, IProjectService projectService,
            IMarkerService markerService, IWebXiService webXiService,
            IMvxJsonConverter jsonConverter, IBKUserDialogs userDialogs, IMvxTextProvider textProvider)
        {
            _envUploadService = envUploadService;
            _projectService = projectService;
            _markerService = markerService;
            _webXiService = webXiService;
            _userDialogs = userDialogs;
            _textProvider = textProvider;
        }

        /// <summary>
        /// Empties the list only while connected; with a temporarily lost connection or no
        /// connection, the existing entries are kept.
        /// </summary>
        public void ClearList()
        {
            if (_webXiService.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost ||
                _webXiService.ConnectionQuality == ConnectionQuality.Unconnected)
                return;
            SetupTemplates.Clear();
            RaisePropertyChanged("SetupTemplates");
        }

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions. It adds the template if
        /// the list does not already contain it (by ImportMetadata equality) and uploads the list
        /// before any template file exists. If the device setup then comes back null, it hides the
        /// dialog and stops, and the template stays listed without files.
        /// </summary>
        public async void AddTemplate(ImportMetadata templateToAdd)
        {
            string newSetup;
            if (templateToAdd == null)
                return;
            _cancellationSource = new CancellationTokenSource();
            var dialog = _userDialogs.Progress(
                new ProgressDialogConfig { CancelText = GetText("Cancel"), Title = GetText("SavingTemplate"), OnCancel = () => _cancellationSource.Cancel() });
            dialog.Show();

            if (!SetupTemplates.Contains(templateToAdd))
                SetupTemplates.Add(templateToAdd);

            UploadTemplates();
            await RaisePropertyChanged("SetupTemplates").ConfigureAwait(false);

            var currentSetup = await LoadSetupFromDorribexAsync(null, SetupFileName).ConfigureAwait(false);
            // newSetup and currentSetup hold the same value, so this is a single null check; an
            // empty string passes and is uploaded as it is.
            if ((newSetup = currentSetup) is null || currentSetup is null)
            {
                dialog.Hide();
                return;
            }

            // The setup location becomes the app data path, then "UnAttached", then the template's
            // creation time in the device date format, with backslashes turned into forward
            // slashes; ApplySetupTemplateAsync builds the same path.
            if ((_projectService.CurrentProject != null))
                _projectService.CurrentProject.SetupLocation = Path.Combine(_webXiService.GetAppDataPath(), "UnAttached", templateToAdd.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined)).Replace('\\', '/');

            // AdditionalInformation is reused as the payload for each upload in turn and is set
            // back to the creation time string afterwards.
            try
            {
                templateToAdd.AdditionalInformation = newSetup;
                await _webXiService.UploadSetupAsync(templateToAdd, SetupFileName, _cancellationSource.Token).ConfigureAwait(false);
                // Second file: the current marker list serialized as JSON.
                var markers = _markerService.Markers;
                templateToAdd.AdditionalInformation = JsonConvert.SerializeObject(markers);
                await _webXiService.UploadSetupAsync(templateToAdd, "Markers.json", _cancellationSource.Token).ConfigureAwait(false);

                // The checklist is copied with text, version and ID kept and every item unchecked,
                // so the template holds the list but not its progress.
                var checkListItems = BaCheckListViewModel.ChecklistsStatic.ToList();
                List<ChecklistItem> templateCheckList = new List<ChecklistItem>();
                foreach (var item in checkListItems)
                    templateCheckList.Add(new ChecklistItem(null, false) { Checked = false, Text = item.Text, Version = item.Version, ID = item.ID });
                templateToAdd.AdditionalInformation = JsonConvert.SerializeObject(templateCheckList);
                await _webXiService.UploadSetupAsync(templateToAdd, "CheckList.json", _cancellationSource.Token).ConfigureAwait(false);

                if ((_projectService.CurrentProject != null))
                {
                    // The raw text of the project's settings file becomes projectTemplate.dat.
                    // ApplySetupTemplateAsync reads it back only when a project is open, the same
                    // condition as here.
                    var file = new StreamReader(_projectService.CurrentProject.SettingsFile);
                    templateToAdd.AdditionalInformation = file.ReadToEnd();
                    await _webXiService.UploadSetupAsync(templateToAdd, "projectTemplate.dat", _cancellationSource.Token).ConfigureAwait(false);
                    file.Dispose();
                }
            }
            catch (Exception e)
            {
                // A failure in any upload is tracked and swallowed; files uploaded before the
                // failure are not removed here.
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToSaveSetupTemplate", e), null, null, true);
            }
            finally
            {
                // Puts back the creation time string, which UploadTemplates also writes and
                // ApplySetupTemplateAsync parses back into CreationTime.
                templateToAdd.AdditionalInformation = templateToAdd.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined);
                dialog.Hide();
            }
        }

        /// <summary>
        /// Removes the template locally and uploads the shortened list before asking the device to
        /// delete the template's files. A failed delete is only tracked, and the template stays off
        /// the list.
        /// </summary>
        public async void DeleteTemplate(ImportMetadata templateItem)
        {
            _cancellationSource = new CancellationTokenSource();
            SetupTemplates.Remove(templateItem);
            UploadTemplates();
            await RaisePropertyChanged("SetupTemplates").ConfigureAwait(false);
            try
            {
                await _webXiService.DeleteSetupAsync(templateItem, _cancellationSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToDeleteSetupTemplate", e), null, null, true);
            }
        }

        /// <summary>
        /// Looks up localized text by key, with empty namespace and type names; returns null when
        /// there is no text provider.
        /// </summary>
        private string GetText(string text)
        {
            return _textProvider?.GetText("", "", text);
        }

        /// <summary>
        /// Fills any empty AdditionalInformation with the creation time in the device date format,
        /// then uploads the whole list for the current project, so each entry carries a string that
        /// ApplySetupTemplateAsync can parse.
        /// </summary>
        private void UploadTemplates()
        {
            foreach (var setupTemplate in SetupTemplates)
            {
                if (string.IsNullOrEmpty(setupTemplate.AdditionalInformation))
                    setupTemplate.AdditionalInformation = setupTemplate.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined);
            }
            _envUploadService.UploadSetupTemplatelist(_projectService.CurrentProject, SetupTemplates.ToList());
        }
        /// <summary>
        /// Each call puts a fresh source into the shared field. A null templateItem is passed on to
        /// GetSetupAsync, as AddTemplate does to read the device's current setup.
        /// </summary>
        private async Task<string> LoadSetupFromDorribexAsync(ImportMetadata templateItem = null, string fileName = "")
        {
            _cancellationSource = new CancellationTokenSource();

            return await _webXiService.GetSetupAsync(_cancellationSource.Token, templateItem, fileName).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies a setup string on the device with two fixed true flags and a fresh shared
        /// cancellation source, and returns the device's success result.
        /// </summary>
        private async Task<bool> ApplySetupToDorribexAsync(string setup)
        {
            _cancellationSource = new CancellationTokenSource();

            return await _webXiService.ApplySetupAsync(setup, _cancellationSource.Token, true, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads setup.xml, then the markers, the checklist and the project settings file. With
        /// setupOnly, no progress dialog is shown and the method returns right after a non-empty
        /// setup has been applied. If setup.xml is empty, the other files are still loaded, even
        /// with setupOnly.
        /// </summary>
        public async Task ApplySetupTemplateAsync(ImportMetadata templateItem, bool setupOnly = false)
        {
            // Only the dialog's cancel and the alert below use this local source; the device calls
            // take their tokens from _cancellationSource.
            var token = new CancellationTokenSource();
            IProgressDialog dialog = null;

            try
            {
                if (!setupOnly)
                {
                    dialog = _userDialogs.Progress(
                        new ProgressDialogConfig { CancelText = GetText("Cancel"), Title = GetText("LoadingTemplate"), OnCancel = () => token.Cancel() });
                    dialog.Show();
                }
                DateTime newDate;

                // Restores CreationTime when AdditionalInformation parses in the device date
                // format, as AddTemplate and UploadTemplates write it. Otherwise the existing
                // CreationTime is used for the folder path below.
                if (!string.IsNullOrEmpty(templateItem.AdditionalInformation) && DateTime.TryParseExact(templateItem.AdditionalInformation, WebXiServiceClient.DorribexDateTimeStringFormatCombined, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out newDate))
                    templateItem.CreationTime = newDate;

                var setup = await LoadSetupFromDorribexAsync(templateItem, SetupFileName).ConfigureAwait(false);

                if ((_projectService.CurrentProject != null))
                    _projectService.CurrentProject.SetupLocation = Path.Combine(_webXiService.GetAppDataPath(), "UnAttached", templateItem.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined)).Replace('\\', '/');
                if (!string.IsNullOrEmpty(setup))
                {
                    var setupApplied = await ApplySetupToDorribexAsync(setup).ConfigureAwait(false);

                    // A rejected setup only triggers an alert; the method then returns if
                    // setupOnly is set, or goes on to load markers and the checklist.
                    if (!setupApplied)
                    {
                        dialog?.Hide();
                        await _userDialogs.AlertAsync(GetText("NotSupportedUpgrade"), GetText("Error"), GetText("OK"), token.Token).ConfigureAwait(false);
                    }

                    if (setupOnly)
                        return;
                }

                var markersJson = await LoadSetupFromDorribexAsync(templateItem, "Markers.json").ConfigureAwait(false);
                if (!string.IsNullOrEmpty(markersJson))
                {
                    var markers = JsonConvert.DeserializeObject<IList<Marker>>(markersJson);
                    _markerService.UpdateMarkerSetupOnPhone(markers.ToList());
                }

                var checkListJson = await LoadSetupFromDorribexAsync(templateItem, "CheckList.json").ConfigureAwait(false);
                if (!string.IsNullOrEmpty(checkListJson))
                {
                    var checkList = JsonConvert.DeserializeObject<IList<ChecklistItem>>(checkListJson);
                    // The static checklist of the view model is replaced and uploaded for the
                    // current project inside InvokeOnMainThread.
                    InvokeOnMainThread(() =>
                    {
                        BaCheckListViewModel.SetChecklistsStatic(checkList);
                        _envUploadService?.UploadChecklist(_projectService.CurrentProject, checkList);
                    }, true);
                }

                if (_projectService.CurrentProject != null)
                {
                    // The settings text is passed to AddPostProcessingParametersSettings. Then, if
                    // the project service is a BaProjectService, the settings are read back and
                    // uploaded as the current project's post-processing parameters.
                    var projectDat = await LoadSetupFromDorribexAsync(templateItem, "projectTemplate.dat").ConfigureAwait(false);
                    _projectService.CurrentProject.AddPostProcessingParametersSettings(projectDat);
                    var envProjectService = _projectService as BaProjectService;
                    envProjectService?.SetAndUploadCurrentProjectPostProcessingParameters(_projectService.CurrentProject.ReadPostProcessingParametersSettings());
                }
            }
            catch (Exception e)
            {
                // Any failing step is tracked and swallowed; steps already done are not undone,
                // and the finally block hides the dialog.
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadSetupTemplates", e), null, null, true);
            }
            finally
            {
                dialog?.Hide();
            }
        }

        /// <summary>
        /// Returns false when there is no connection. It reads SetupTemplates.json from a folder
        /// named after DateTime.MaxValue in yyyy_MM_dd_HH_mm_ss, which is 9999_12_31_23_59_59, and
        /// replaces the list with its entries.
        /// </summary>
        public async Task<bool> RefreshListAsync()
        {
            if (_webXiService.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost ||
                _webXiService.ConnectionQuality == ConnectionQuality.Unconnected)
                return false;
            var token = new CancellationTokenSource();
            Stream stream = null;
            try
            {
                var path = Path.Combine(_webXiService.GetAppDataPath(), "UnAttached", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "SetupTemplates.json").Replace('\\', '/');

                stream = await _webXiService.GetFileStreamAsync(path, token.Token).ConfigureAwait(false);

                // No file: returns true if nothing was cancelled and the device is still
                // connected, and the list is left unchanged.
                if (stream == null)
                    return !token.IsCancellationRequested && _webXiService.Connected;

                var setupTemplates = new List<ImportMetadata>();
                using (var reader = new StreamReader(stream))
                {
                    var setupTemplatesJson = reader.ReadToEnd();

                    var items = JsonConvert.DeserializeObject<ICollection<ImportMetadata>>(setupTemplatesJson);

                    setupTemplates.AddRange(items);

                    // OrderBy followed by Reverse puts the newest CreationTime first. Because the
                    // property gets a new collection instance, the notification below is what
                    // refreshes the bindings.
                    SetupTemplates = new MvxObservableCollection<ImportMetadata>(setupTemplates.OrderBy(p => p.CreationTime).Reverse().ToList());
                    await RaisePropertyChanged("SetupTemplates").ConfigureAwait(false);
                }
                return true;
            }
            catch (Exception e)
            {

                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadSetupTemplates", e), null, null, true);
                return false;
            }
            finally
            {
                // Also disposes the stream when an exception is thrown before the reader takes
                // ownership of it.
                stream?.Dispose();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes only the cancellation source currently held in the shared field.
                _cancellationSource?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
