/*
 * Supplies the main window's file commands (new, save-as, import, export) and checks whether a
 * multi-instrument project is missing measurements from any instrument. Each command is created on
 * first access and cached in its backing field. Save-as and export do nothing while IsBusy is set.
 * The multi-instrument check sets the tooltip and status text the view binds to, and can ask the
 * user whether to go on.
 */
using MvvmCross.ViewModels;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Plugin.WebBrowser;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.Windows.Input;
using MvvmCross.Localization;
using System.Windows.Forms.Design;
using System.Windows;
using System.Linq;
using DORRIBEX.Shared.WPF.Helpers;
using MvvmCross.Base;
using System.Xml.Serialization;
using System.Collections.Generic;
using PRIROLOR.BuildingAcoustics.WPF.Services;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using System.Reactive.Linq;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using Microsoft.Win32;
using System.Windows.Interop;
using Velopack;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Services;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        #region Commands
        public ICommand ClickCreateNewCommand => _clickCreateNewCommand ??= new CommandHandler(ClickCreateNew, true);

        /// <summary>
        /// Saves the current project before handing it to the save-as dialog, which uses the
        /// localized partner filter text and the "*.ba" pattern.
        /// </summary>
        public ICommand ClickSaveAsCommand => _clickSaveAsCommand ??= new CommandHandler(() =>
        {
            if (IsBusy) return;

            _projectService?.CurrentProject?.Save();
            ((SaveAndLoadSLM)_saveAndLoad).SaveAs(_projectService.CurrentProject,
                                                  _textProvider.GetText("", "", "BuildingAcousticsPartnerFilter"),
                                                  "*.ba",
                                                  _projectService,
                                                  MainWindow.TheMainWindow);
        }, true);

        public ICommand ClickImportCommand => _clickImportCommand ??= new CommandHandler(ClickImport, true);
        /// <summary>
        /// Copies the MultiProjects flag from an import event into the instrument-selection
        /// window's view model.
        /// </summary>
        private void MultiProjectReact(System.Reactive.EventPattern<MvxValueEventArgs<BaImportViewModel.MultiProjectsInfo>> eventPattern)
        {
            _selectInstrumentWindow.ViewModel.ProjectMultiselectInProgress = eventPattern.EventArgs.Value.MultiProjects;
        }

        public ICommand ClickExportCommand => _clickExportCommand ??= new CommandHandler(() =>
        {
            if (IsBusy) return;

            Export(null);
        }, true);

        /// <summary>
        /// Returns the serial number of the first metadata instrument that has no measurement in
        /// the project and is not in alreadyConnectedList, or an empty string. Example: metadata
        /// for A and B, measurements only from A, no list given, so "B" is returned and the text
        /// becomes "Partial".
        /// </summary>
        private string CheckMultiInstrumentProject(bool doMessage = true, List<string> alreadyConnectedList = null)
        {
            var earlierMultiProjectSerialNum = string.Empty;
            if (!IsMultiProject)
            {
                MultiProjectTooltip = null;
                MultiProjectText = string.Empty;
                return earlierMultiProjectSerialNum;
            }

            // A null CurrentProject yields null metadata, so the result stays empty.
            var earlierMetadata =
             _projectService.CurrentProject?.MeasurementsMetadata.FirstOrDefault(x => (alreadyConnectedList == null || !alreadyConnectedList.Contains(x.SerialNo))
                                                                                     && _projectService.CurrentProject.Measurements.All(m => m.SerialNumber != x.SerialNo));
            if (earlierMetadata != null) earlierMultiProjectSerialNum = earlierMetadata.SerialNo;
            if (!string.IsNullOrEmpty(earlierMultiProjectSerialNum))
            {
                MultiProjectTooltip = string.Format(GetText("MissingMeasurementsTooltip"), earlierMultiProjectSerialNum);
                MultiProjectText = GetText("Partial");
                if (doMessage)
                {
                    var msg = string.Format(GetText("MissingInstruments"),
                                            earlierMultiProjectSerialNum);
                    // The flag is raised only while the modal box is open. If the user answers No,
                    // the serial is cleared and the returned value is empty.
                    IsPreventingActive = true;
                    if (EnvMessageBox.Show(BaSelectInstrumentView.BaSelectInstrumentViewWindow ?? (Window)MainWindow.TheMainWindow, msg, GetText("MultiInstrumentProject"), MessageBoxButton.YesNo, BKMessageBoxIcons.Asterisk) == MessageBoxResult.No) earlierMultiProjectSerialNum = string.Empty;
                    IsPreventingActive = false;
                }
            }
            else
            {
                // The else branch resets both properties to null, while the non-multi-project
                // branch sets the text to an empty string.
                MultiProjectTooltip = default;
                MultiProjectText = default;
            }

            return earlierMultiProjectSerialNum;
        }
        #endregion
    }
}
