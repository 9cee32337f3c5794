/*
 * Saves, lists, deletes and applies setup templates kept on the master DORRIBEX device of
 * IMultiWebXiService. RefreshListAsync loads the SetupTemplates list from SetupTemplates.json on
 * the master, and each add or delete writes it back through IEnvUploadService. Saving reads the
 * master's live setup and uploads it, with markers, a cleared checklist and the project's settings
 * file, as separate files in the template's folder. Applying reads those files back, pushes the
 * setup to every device of the master's type, and updates markers, checklist and project settings
 * locally. Each template's AdditionalInformation holds its timestamp folder name.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    using Acr.UserDialogs;
    using MvvmCross.Base;
    using MvvmCross.Localization;
    using MvvmCross.ViewModels;
	using Newtonsoft.Json;
	using DORRIBEX.Shared.Core.Enums;
    using DORRIBEX.Shared.Core.Helpers;
    using DORRIBEX.Shared.Core.Services;
    using DORRIBEX.Shared.Core.Services.WebXi;
    using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
	using System;
	using System.Collections.ObjectModel;
    using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
    using System.Xml;

    public class SetupTemplateService : MvxNotifyPropertyChanged, ISetupTemplateService, IDisposable
    {
        #region Fields, Constructors and Properties
        /// <summary>
        /// Fixed name under which a template's setup is stored and read back, whatever the master's
        /// setup mode.
        /// </summary>
        private const string SetupFileName = "setup.xml";
		/// <summary>
		/// Replaced by AddTemplate, DeleteTemplate and both private device helpers; Dispose
		/// releases only the source held at that moment.
		/// </summary>
		private CancellationTokenSource _cancellationSource;
		private readonly IEnvUploadService _envUploadService;
		private readonly IProjectService _projectService;
		private readonly IMarkerService _markerService;
		private readonly IMultiWebXiService _webXiService;
        private readonly IBKUserDialogs _userDialogs;
		private readonly IMvxTextProvider _textProvider;
        public SetupTemplateService(IEnvUploadService envUploadService, IProjectService projectService, IMarkerService markerService, IMultiWebXiService webXiService, IMvxJsonConverter jsonConverter, IBKUserDialogs userDialogs, IMvxTextProvider textProvider)
        {
            _envUploadService = envUploadService;
            _projectService = projectService;
			_markerService = markerService;
			_webXiService = webXiService;
            _userDialogs = userDialogs;
			_textProvider = textProvider;
		}
		/// <summary>
		/// Starts empty. RefreshListAsync swaps in a new collection, so views must rebind on the
		/// SetupTemplates property change, not only watch CollectionChanged on the old instance.
		/// </summary>
		public ObservableCollection<ImportMetadata> SetupTemplates { get; private set; } = new ObservableCollection<ImportMetadata>();

        /// <summary>
        /// Name of the master's live setup file. It is "setup.xml" when the master has no device
        /// information or is type "2245". Otherwise it contains the SetupMode's integer value, so a
        /// mode with value 1 gives "setup1.xml".
        /// </summary>
        private string SetupModeSetupFileName
        {
            get
            {
                var deviceInformation = _webXiService.Master.DORRIBEXDeviceInformation;
                if (deviceInformation == null || deviceInformation.Type == "2245")
                    return SetupFileName;
                return $"setup{(int)deviceInformation.SetupMode}.xml";
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Clear the list since we do not want to duplicate it.
        /// </summary>
        public void ClearList()
        {
			// While the master is unconnected or its connection is temporarily lost, the list is
			// left as it is and keeps showing the last loaded templates.
			if (_webXiService.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || _webXiService.Master.ConnectionQuality == ConnectionQuality.Unconnected)
				return;
			SetupTemplates.Clear();
            RaisePropertyChanged(nameof(SetupTemplates));
        }

        /// <summary>
        /// Runs as async void, so callers get no task to await. The progress dialog spans the whole
        /// save, and a null template does nothing.
        /// </summary>
        public async void AddTemplate(ImportMetadata templateToAdd)
        {
            string newSetup = null;
            if (templateToAdd == null) return;

            // The OnCancel lambda reads this field only when cancel is pressed.
            // LoadSetupFromDorribexAsync replaces it before the uploads start, so cancel reaches
            // the source whose token the uploads use.
            _cancellationSource = new CancellationTokenSource();
            var dialog = _userDialogs.Progress(new ProgressDialogConfig
            {
                CancelText = GetText("Cancel"),
                Title = GetText("SavingTemplate"),
                OnCancel = () => _cancellationSource.Cancel()
            });
            dialog.Show();

            // Added only when Contains, which relies on ImportMetadata's Equals, finds no match.
            if (!SetupTemplates.Contains(templateToAdd))
                SetupTemplates.Add(templateToAdd);

            // Must run before folderName is read below. It gives every template with blank
            // AdditionalInformation a timestamp folder name from its CreationTime, and that name
            // then marks the upload folder. The list is uploaded even if reading the setup fails
            // next.
            UploadTemplates();

            await RaisePropertyChanged(nameof(SetupTemplates)).ConfigureAwait(false);

            // Get the setup from DORRIBEX
            var currentSetup = await LoadSetupFromDorribexAsync(null, SetupModeSetupFileName).ConfigureAwait(false);
            // The setup is read from the mode-specific live file but stored under SetupFileName,
            // so applying reads one fixed name. If no setup comes back, the template stays in the
            // uploaded list with no files.
            if (currentSetup != null)
                newSetup = currentSetup;
            else
            {
                dialog.Hide();
                return;
            }

            // Navigate to the unattached files folder on DORRIBEX
            if (_projectService.CurrentProject != null)
                _projectService.CurrentProject.SetupLocation = Path.Combine(_webXiService.Master.GetAppDataPath(), "UnAttached", templateToAdd.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined)).Replace('\\', '/');

            var folderName = templateToAdd.AdditionalInformation;
            try
            {
                // Store the setup on DORRIBEX
                templateToAdd.AdditionalInformation = newSetup;
                // AdditionalInformation is reused as the payload for each upload, and the
                // timestamp name is put back afterwards.
                await _webXiService.Master.UploadSetupAsync(templateToAdd, SetupFileName, _cancellationSource.Token).ConfigureAwait(false);

                // Get the markers and store them on DORRIBEX
                var markers = _markerService.Markers;
                // Serialized by Json.NET with default settings; ApplySetupTemplateAsync reads this
                // file back as IList<Marker>.
                templateToAdd.AdditionalInformation = JsonConvert.SerializeObject(markers);
                await _webXiService.Master.UploadSetupAsync(templateToAdd, "Markers.json", _cancellationSource.Token).ConfigureAwait(false);

                // Get the checklist and store it on DORRIBEX
                var checkListItems = EnvCheckListViewModel.ChecklistsStatic.ToList();
                // Set checked to false for all items
                var templateCheckList = new List<ChecklistItem>();
                // Copies Text, Version and ID into fresh items with Checked false, so the template
                // holds the checklist but none of the current ticks.
                foreach (var item in checkListItems)
                    templateCheckList.Add(new ChecklistItem(null, false) { Checked = false, Text = item.Text, Version = item.Version, ID = item.ID });

                templateToAdd.AdditionalInformation = JsonConvert.SerializeObject(templateCheckList);
                await _webXiService.Master.UploadSetupAsync(templateToAdd, "CheckList.json", _cancellationSource.Token).ConfigureAwait(false);

                // The project might have post processing setup, add this
                if (_projectService.CurrentProject != null)
                {
                    // The project's settings file is stored unchanged as projectTemplate.dat;
                    // applying passes it to AddPostProcessingParametersSettings.
                    var textReader = new StreamReader(_projectService.CurrentProject.SettingsFile);
                    templateToAdd.AdditionalInformation = textReader.ReadToEnd();
                    await _webXiService.Master.UploadSetupAsync(templateToAdd, "projectTemplate.dat", _cancellationSource.Token).ConfigureAwait(false);
                    textReader.Dispose();
                }
            }
            catch (Exception e)
            {
                // Upload failures are only tracked for analytics. The template stays in the list
                // and the user sees no message.
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToSaveSetupTemplate", e));
            }
            finally
            {
                templateToAdd.AdditionalInformation = folderName;
                dialog.Hide();
            }
        }

        /// <summary>
        /// The list is changed and uploaded before the device delete is tried, so the entry leaves
        /// the list even when that delete fails.
        /// </summary>
        public async void DeleteTemplate(ImportMetadata templateItem)
        {
            _cancellationSource = new CancellationTokenSource();
            SetupTemplates.Remove(templateItem);
            UploadTemplates();
            await RaisePropertyChanged(nameof(SetupTemplates)).ConfigureAwait(false);
            try
            {
                await _webXiService.Master.DeleteSetupAsync(templateItem, _cancellationSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToDeleteSetupTemplate", e));
            }

            // A project whose SetupLocation ends with the template's timestamp folder name was
            // using this template; for example, a location ending in "/abc" matches
            // AdditionalInformation "abc". Its link is cleared and the project is uploaded again.
            if (!string.IsNullOrEmpty(_projectService.CurrentProject?.SetupLocation) && _projectService.CurrentProject.SetupLocation.EndsWith(templateItem.AdditionalInformation))
            {
                _projectService.CurrentProject.SetupLocation = null;
                _projectService.CurrentProject.AppliedTemplate = null;
                ((IEnvProjectService)_projectService).UploadProjectToSlm(_projectService.CurrentProject);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Localized text for a key, or null when no text provider was injected.
        /// </summary>
        private string GetText(string text) => _textProvider?.GetText("", "", text);

        /// <summary>
        /// Gives each template without AdditionalInformation a folder name from its CreationTime in
        /// the DORRIBEX date format. It then uploads a snapshot of the list for the current
        /// project, which may be null.
        /// </summary>
        private void UploadTemplates()
        {
            foreach (var setup in SetupTemplates)
            {
                if (string.IsNullOrEmpty(setup.AdditionalInformation))
                    setup.AdditionalInformation = setup.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined);
            }
            _envUploadService.UploadSetupTemplatelist(_projectService.CurrentProject, SetupTemplates.ToList());
        }

		/// <summary>
		/// Replaces the shared cancellation source and reads one file. AddTemplate calls it without
		/// a template; ApplySetupTemplateAsync calls it with the template whose files it loads.
		/// </summary>
		private async Task<string> LoadSetupFromDorribexAsync(ImportMetadata templateItem = null, string fileName = "")
		{
			_cancellationSource = new CancellationTokenSource();
			return await _webXiService.Master.GetSetupAsync(_cancellationSource.Token, templateItem, fileName).ConfigureAwait(false);
		}

        /// <summary>
        /// Applies the setup in parallel to every device whose Type equals the master's. Success
        /// requires every device to return true with an empty message, and the returned message is
        /// the first device's. For example, results (true, "") then (false, "Settings locked") give
        /// (false, "").
        /// </summary>
        private async Task<(bool,string)> ApplySetupToDorribexAsync(string setup)
        {
            _cancellationSource = new CancellationTokenSource();
			var resultsTasks = _webXiService.Where(c => c.DORRIBEXDeviceInformation.Type == _webXiService.Master.DORRIBEXDeviceInformation.Type).Select(async p => await p.ApplySetupAsync(setup, _cancellationSource.Token).ConfigureAwait(false)).ToList();
            await Task.WhenAll(resultsTasks).ConfigureAwait(false);

            return (resultsTasks.All(p => p.Result.Item1 && p.Result.Item2 == string.Empty), resultsTasks.FirstOrDefault().Result.Item2);
        }


		/// <summary>
		/// Asynchronous command which loads the selected template and send it to the DORRIBEX(s) where it would be applied
		/// </summary>
		/// <returns>The template command async.</returns>
		/// <param name="templateItem">Template item (object).</param>
		public async Task ApplySetupTemplateAsync(ImportMetadata templateItem, bool setupOnly = false)
        {
            // Local source owned by this call; the progress dialog's cancel and the alerts use it.
            var token = new CancellationTokenSource();
            IProgressDialog dialog = null;
            try
            {
                // Reloads the list so the name matching below sees the master's current templates.
                var ok = await RefreshListAsync().ConfigureAwait(false);
                // Finds the list entry whose timestamp folder name ends templateItem.Name, for
                // example Name "x/abc" with AdditionalInformation "abc", and takes that entry's
                // name. If no entry matches, the project has a template location, and no entry has
                // the same name, the template counts as removed. The project's link is then
                // cleared and uploaded, and the method stops.
                ImportMetadata template = SetupTemplates.FirstOrDefault(d => !string.IsNullOrEmpty(templateItem?.Name) && !string.IsNullOrEmpty(d?.AdditionalInformation) && templateItem.Name.EndsWith(d.AdditionalInformation));
                if (template != null)
                    templateItem.Name = template.Name;
                else if (!string.IsNullOrEmpty(_projectService.CurrentProject?.SetupLocation) && !SetupTemplates.Any(t => t.Name == templateItem.Name))   // Template has been removed
                {
                    _projectService.CurrentProject.SetupLocation = null;
                    _projectService.CurrentProject.AppliedTemplate = null;
                    ((IEnvProjectService)_projectService).UploadProjectToSlm(_projectService.CurrentProject);
                    return;
                }

                // Set before any file is loaded, so it stays set even when loading or applying
                // fails.
                if (_projectService.CurrentProject != null)
                    _projectService.CurrentProject.AppliedTemplate = templateItem?.Name;

                // With setupOnly, no progress dialog is shown. If a setup was read, the method
                // also stops after the apply step.
                if (!setupOnly)
                {
                    dialog = _userDialogs.Progress(new ProgressDialogConfig
                    {
                        CancelText = GetText("Cancel"),
                        Title = GetText("LoadingTemplate"),
                        OnCancel = () => token.Cancel()
                    });
                    dialog.Show();
                }

                // Restores CreationTime from the folder name, read in invariant culture as local
                // time. If parsing fails, the old CreationTime stays and still builds the
                // SetupLocation path below.
                if (!string.IsNullOrEmpty(templateItem.AdditionalInformation) && DateTime.TryParseExact(templateItem.AdditionalInformation, WebXiServiceClient.DorribexDateTimeStringFormatCombined, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var newDate))
                    templateItem.CreationTime = newDate;
                // Get the setup from DORRIBEX and apply the setup locally
                var setup = await LoadSetupFromDorribexAsync(templateItem, SetupFileName).ConfigureAwait(false);

                // Navigate (selects Unattached folder) to the unattached files folder on DORRIBEX
                if (_projectService.CurrentProject != null)
                    _projectService.CurrentProject.SetupLocation = Path.Combine(_webXiService.Master.GetAppDataPath(), "UnAttached", templateItem.CreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined)).Replace('\\', '/');

                // An empty setup skips the apply step and its alerts. Even with setupOnly, the
                // markers, checklist and project settings then still load.
                if (!string.IsNullOrEmpty(setup))
                {
                    // apply the setup to DORRIBEX (all of the same type)
                    var apply = await ApplySetupToDorribexAsync(setup).ConfigureAwait(false);
                    // A failure whose message contains "Settings locked" gets its own alert. Any
                    // other failure gets the upgrade alert, unless SetupModeChanged reports a new
                    // mode, in which case no alert is shown.
                    if (!apply.Item1 && apply.Item2.Contains("Settings locked"))
                    {
                        dialog?.Hide();
                        await _userDialogs.AlertAsync(GetText("SettingsLockedMessage"), GetText("SettingsLocked"), GetText("OK"), token.Token).ConfigureAwait(false);
                    }
                    else if (!apply.Item1 && !SetupModeChanged(setup) && !apply.Item2.Contains("Settings locked"))
                    {
                        dialog?.Hide();
                        await _userDialogs.AlertAsync(GetText("NotSupportedUpgrade"), GetText("Error"), GetText("OK"), token.Token).ConfigureAwait(false);
                    }

                    // After a successful apply with both "2245" and "2255" devices connected, a
                    // warning is shown, because ApplySetupToDorribexAsync only targets devices of
                    // the master's type.
                    if (apply.Item1 && _webXiService.Any(c => c.DORRIBEXDeviceInformation.Type.Contains("2245")) && _webXiService.Any(c => c.DORRIBEXDeviceInformation.Type.Contains("2255")))
                    {
                        dialog?.Hide();
                        await _userDialogs.AlertAsync(GetText("TemplateAppliedToSameType"), GetText("Warning"), GetText("OK"), token.Token).ConfigureAwait(false);
                    }
                    if (setupOnly)
                        return;
                }

                // Get the markers from DORRIBEX and apply them locally
                var markersJson = await LoadSetupFromDorribexAsync(templateItem, "Markers.json").ConfigureAwait(false);
                if (!string.IsNullOrEmpty(markersJson))
                {
                    // The loaded markers replace the phone's marker setup through the marker
                    // service.
                    var markers = JsonConvert.DeserializeObject<IList<Marker>>(markersJson);
                    _markerService.UpdateMarkerSetupOnPhone(markers.ToList());
                }

                // Get the checklist from DORRIBEX and apply it locally
                var checkListJson = await LoadSetupFromDorribexAsync(templateItem, "CheckList.json").ConfigureAwait(false);
                if (!string.IsNullOrEmpty(checkListJson))
                {
                    var checkList = JsonConvert.DeserializeObject<IList<ChecklistItem>>(checkListJson);
                    // Note this will also update any open view that uses the CheckList (if the template is changed while the journal is open).
                    InvokeOnMainThread(() =>
                    {
                        // The static replacement and the checklist upload both run on the main
                        // thread.
                        EnvCheckListViewModel.SetChecklistsStatic(checkList);
                        _envUploadService?.UploadChecklist(_projectService.CurrentProject, checkList);
                    });
                }

                // Get the post processing settings from DORRIBEX and apply it locally (on the project)
                if (_projectService.CurrentProject != null)
                {
                    // The stored settings are added to the project. When the service is an
                    // EnvProjectService, they are then read back and uploaded as the current
                    // post-processing parameters.
                    var projectDat = await LoadSetupFromDorribexAsync(templateItem, "projectTemplate.dat").ConfigureAwait(false);
                    _projectService.CurrentProject.AddPostProcessingParametersSettings(projectDat);
					if (_projectService is EnvProjectService envProjectService)
						envProjectService.SetAndUploadCurrentProjectPostProcessingParameters(_projectService.CurrentProject.ReadPostProcessingParametersSettings());
                }
            }
            catch (Exception e)
            {
				// Any failure in the steps above is tracked and swallowed. The finally block
				// closes the dialog, even if an alert already hid it.
				AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadSetupTemplates", e));
            }
            finally
            {
                dialog?.Hide();
            }
        }

        /// <summary>
        /// Returns true only for a "2255" master whose setup XML has a root child, named by
        /// nameof(si.SetupMode), that parses to a different SetupMode. Renaming that property
        /// changes the element looked for. Invalid XML or any other error gives false.
        /// </summary>
        private bool SetupModeChanged(string setup)
        {
            var changed = false;
            try
            {
                var si = _webXiService.Master.DORRIBEXDeviceInformation;
                if (si != null && si.Type == "2255")
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(setup);
                    var setupModeNode = doc.DocumentElement.SelectSingleNode(nameof(si.SetupMode));
                    if (setupModeNode != null && Enum.TryParse(setupModeNode.InnerXml, out SetupMode newMode))
                    {
                        changed = (newMode != si.SetupMode);
                    }
                }
            }
            catch
            {
            }
            return changed;
        }

        /// <summary>
        /// Refreshs the list async.
        /// </summary>
        /// <returns>True if successful else false.</returns>
        public async Task<bool> RefreshListAsync()
        {
            // When offline, returns false at once without touching the list.
            if (_webXiService.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || _webXiService.Master.ConnectionQuality == ConnectionQuality.Unconnected)
                return false;

			var token = new CancellationTokenSource();
			Stream stream = null;
            try
            {
                // Fixed path under the master's UnAttached folder. DateTime.MaxValue formats to
                // "9999_12_31_23_59_59", and backslashes become '/' so the device path is the same
                // whichever separator Path.Combine used.
                var slmPath = Path.Combine(_webXiService.Master.GetAppDataPath(), "UnAttached", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "SetupTemplates.json").Replace('\\', '/');
				stream = await _webXiService.Master.GetFileStreamAsync(slmPath, token.Token).ConfigureAwait(false);
                // A missing file counts as success when the master is still connected and the
                // local token was not cancelled; the current list stays unchanged.
                if (stream == null)
                {
                    // In case of a failed attempt (no file found), return OK if there was no connection loss that cancelled the task
                    return !token.IsCancellationRequested &&
						   _webXiService.Master.Connected;
                }

				var setupTemplates = new List<ImportMetadata>();
                using (var reader = new StreamReader(stream))
                {
					var setupTemplatesJson = reader.ReadToEnd();
					// JSON "null" yields null items, so AddRange throws and the catch returns
					// false.
					var items = JsonConvert.DeserializeObject<ICollection<ImportMetadata>>(setupTemplatesJson);
					setupTemplates.AddRange(items);

                    // Sorted newest first by CreationTime, so times t1 < t2 < t3 give t3, t2, t1;
                    // the new collection replaces the old one.
                    SetupTemplates = new MvxObservableCollection<ImportMetadata>(setupTemplates.OrderBy(p => p.CreationTime).Reverse().ToList());
                    await RaisePropertyChanged(nameof(SetupTemplates)).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
				// Read or parse failures are tracked and return false; the finally block disposes
				// the stream either way.
				AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadSetupTemplates", e));

                return false;
            }
            finally
            {
                stream?.Dispose();
            }
			return true;
        }
		#endregion

		#region IDisposable support

		/// <summary>
		/// Disposes the cancellation source held at the time of the call.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
                _cancellationSource?.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
