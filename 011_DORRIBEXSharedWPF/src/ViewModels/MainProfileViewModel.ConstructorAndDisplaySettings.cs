/*
 * Connects the main profile view model to its services, plot model, audio player and messenger.
 * The constructor stores the injected services, hooks handlers onto settings, marker, project and
 * plot-service events, builds the commands (many disabled while audio plays), creates the plot
 * model and rebinds mouse input. The display-settings handlers respond to profile, spectrum,
 * line-style and post-processing changes by unchecking the matching context-menu entries through
 * ContextMenuCheckedChanged. SetDisplaySettingsViewModel has to be called for those handlers to be
 * attached. An active profile search ends marker editing and stops playback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        /// <summary>
        /// Every injected service is null-checked before its events are used, so the view model can
        /// be constructed with some services absent. The base constructor takes the shared services
        /// and supplies the PlotService, ProjectService and TextProvider members used below.
        /// </summary>
        public MainProfileViewModel(IPlotService plotService, IProjectService projectService, IMvxTextProvider textProvider, ISaveAndLoad saveAndLoad, IMvxMessenger messenger, IMarkerService markerService, IProgramSettings programSettings, IGraphColorSettings graphColorSettings) : base(plotService, projectService, textProvider, messenger, programSettings, markerService)
        {
            _saveAndLoadService = saveAndLoad;
            _markerService = markerService;
            _programSettings = programSettings;
            _graphColorSettings = graphColorSettings;
            if (programSettings != null) programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
            if (_markerService!=null) _markerService.PropertyChanged += MarkerService_PropertyChanged;
            if (projectService != null) projectService.SelectedMeasurementsChanged += ProjectServiceOnSelectedMeasurementsChanged;
            
            // These plot-service events drive cursor movement, overview ranges, scaling, playback
            // state, search and spectrum frequency selection for this profile.
            if (PlotService != null)
            {
                PlotService.OverviewRangeRemoved += PlotServiceOverviewRangeRemoved;
                PlotService.ProfileScalingSettingsChanged += PlotService_ProfileScalingSettingsChanged;
                PlotService.CursorTimeChanged += PlotService_CursorTimeChanged;
                PlotService.MoveCursorTimeLeftRequested += PlotService_MoveCursorTimeLeftRequested;
                PlotService.MoveCursorTimeRightRequested += PlotService_MoveCursorTimeRightRequested;
                PlotService.EditingOverviewRangeChanged += PlotService_EditingOverviewRangeChanged;
                PlotService.ShowRangeBordersInMainProfileChanged += PlotService_ShowRangeBordersInMainProfileChanged;
                PlotService.IsPlayingUpdated += PlotServiceIsPlayingUpdated;
                PlotService.ProfileSearchChanged += PlotService_ProfileSearchChanged;
                PlotService.SelectedSpectrumFrequencyChanged += PlotServiceSelectedSpectrumFrequencyChanged;
            }
            
            LoadAll = true; // load all data from database

            // RightClickItems must exist before any display-settings handler runs, because all of
            // them query it.
            RightClickItems = new ObservableCollection<RightClickItemViewModel>();
            ZoomClickedCommand = new MvxCommand(ZoomClicked);
            // The CanExecute lambda blocks marker deletion, addition and editing while audio is
            // playing.
            DeleteMarkerClickedCommand = new MvxCommand(DeleteMarkerClicked, () => !IsPlaying);
            AddMarkerClickedCommand = new MvxCommand(AddMarkerClicked, () => !IsPlaying);
            EditMarkerClickedCommand = new MvxCommand(EditMarkerClicked, () => !IsPlaying);
            ResetAnnotationClickedCommand = new MvxCommand(ResetAnnotationClicked);
            PlaySoundClickedCommand = new MvxCommand(PlaySoundClicked);
            // Creating a measurement from the selection also requires the current project not to
            // be showing fast data.
            CreateMeasurementCommand = new MvxCommand(CreateMeasurementClicked, () => !IsPlaying && !ProjectService.CurrentProject.ShowFastData);
            PlotMouseLeaveCommand = new MvxCommand(PlotMouseLeft, () => !IsPlaying);
            ChangeDisplayColorCommand = new MvxCommand(ChangeDisplayColor, () => !IsPlaying);
            
            // Popup commands
            EscapeClickedCommand = new MvxCommand(EscapeClicked, () => !IsPlaying);
            ReturnClickedCommand = new MvxCommand(ReturnClicked, () => !IsPlaying);
            LeftArrowClickedCommand = new MvxCommand(LeftArrowClicked, () => !IsPlaying);
            RightArrowClickedCommand = new MvxCommand(RightArrowClicked, () => !IsPlaying);
            
            TextLostFocusCommand = new MvxCommand(TextLostFocus);
            TextCanceledCommand = new MvxCommand(TextCanceled);
            TextConfirmedCommand = new MvxCommand(TextConfirmed);
            
            ManualScaleConfirmedCommand = new MvxCommand(ManualScaleConfirmed);
            CancelManualScaleCommand = new MvxCommand(CancelManualScale);

            // NativeInteraction is turned off on the plot model. Mouse and touch input reach this
            // view model through the handlers subscribed below.
            PlotModel = new MainProfilePlotModel
            {
                NativeInteraction = false
            };

            PlotModel.TimeAxis.IsPanEnabled = true;

            // All three Y axes share one AxisChanged handler, whichever of them is currently
            // displayed.
            PlotModel.DBAxis.AxisChanged += YAxisOnAxisChanged;
            PlotModel.VibrationAxis.AxisChanged += YAxisOnAxisChanged;
            PlotModel.LogarithmicYAxis.AxisChanged += YAxisOnAxisChanged;
            PlotModel.TimeAxis.AxisChanged += TimeAxis_AxisChanged;

            // Transform changes go to the base class handlers, named explicitly through base.
            PlotModel.TimeAxis.TransformChanged += base.TimeAxis_TransformChanged;
            PlotModel.DBAxis.TransformChanged += base.DBAxis_TransformChanged;
            

            MainProfilePlotModel.YScalingChangedEvent += PlotModelYScalingChangedEvent;
            MainProfilePlotModel.MainCursorChanged += MainProfileViewModel_MainCursorChanged;

            // Panning moves from OxyPlot's default right-button drag to a middle-button drag.
            // Removing the right-button binding leaves right clicks to the view model's own mouse
            // handlers.
            PlotController.BindMouseDown(OxyMouseButton.Middle, OxyModifierKeys.None, PlotCommands.PanAt);
            PlotController.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None);

            MainProfilePlotModel.MouseDown += PlotModelOnMouseDown;
            MainProfilePlotModel.MouseMove += PlotModelOnMouseMove;
            MainProfilePlotModel.MouseUp += PlotModelOnMouseUp;
            MainProfilePlotModel.MouseLeave += PlotModelOnMouseLeave;
            
            // Touch support via OxyPlot Touch event model flow
            MainProfilePlotModel.TouchStarted += PlotModelOnTouchStarted;
            MainProfilePlotModel.TouchDelta += PlotModelOnTouchDelta;
            MainProfilePlotModel.TouchCompleted += PlotModelOnTouchCompleted;

            // Both the down handler and the up handler are attached to the MouseDown event of each
            // annotation. Pressing the start text, end text or cursor annotation therefore runs
            // PlotModelOnMouseDown and then PlotModelOnMouseUp straight away, in subscription
            // order.
            MainProfilePlotModel.StartTextAnnotation.MouseDown += PlotModelOnMouseDown;
            MainProfilePlotModel.StartTextAnnotation.MouseDown += PlotModelOnMouseUp;
            MainProfilePlotModel.EndTextAnnotation.MouseDown += PlotModelOnMouseDown;
            MainProfilePlotModel.EndTextAnnotation.MouseDown += PlotModelOnMouseUp;
            MainProfilePlotModel.CursorTimeAnnotation.MouseDown += PlotModelOnMouseDown;
            MainProfilePlotModel.CursorTimeAnnotation.MouseDown += PlotModelOnMouseUp;



            MainProfilePlotModel.DBAxisEntered += DBAxisEntered;
            MainProfilePlotModel.DBAxisLeave += DBAxisLeave;
            MainProfilePlotModel.AutoScaledDBAxis += AutoScaledDBAxis;
            
            MainProfilePlotModel.DBLabelPressed += DBLabelPressed;
            // MouseLeave now has two handlers, PlotModelOnMouseLeave and then this one, and both
            // run on every leave.
            MainProfilePlotModel.MouseLeave += MainProfilePlotModel_MouseLeave;
            MainProfilePlotModel.Updated += MainProfilePlotModel_Updated;
            MainProfilePlotModel.PeakTimeLabelPressed += MainProfilePlotModel_PeakTimeLabelPressed;

            MainProfilePlotModel.SelectedMarkerUpdated += MainProfilePlotModel_SelectedMarkerUpdated;
            MainProfilePlotModel.PlotRendered += MainProfilePlotModel_PlotRendered;

            // The localized texts and the CIC status converter are created only when a text
            // provider exists, so without one _cICConverter stays unset. The same keys are applied
            // again on every language change.
            if (TextProvider != null)
            {
                ZoomActionText = this["Zoom"];
                AddMarkerText = this["AddMarker"];
                DeleteMarkerText = this["DeleteMarker"];
                EditMarkerText = this["EditMarker"];
                PlaySoundText = this["PlaySound"];
                CreateMeasurementText = this["CreateMeasurementFromSelection"];
                ResetAnnotationText = this["ResetAnnotationTime"];
                
                _cICConverter = new CICStatusValueConverter()
                {
                    TextProvider = TextProvider
                };
            }

            _mouseDown = false;
            // Holds the checked CPB entries, keyed by file ID, spectrum ID, frequency and CPB
            // frequency.
            _checkedCPBItems = new List<(int FileID, int SpecID, string Freq, string CpbFreq)>();

            _mouseInXAxis = false;
            _mouseInYAxis = false;
            _mouseInMarkerArea = false;

            ProfileAudioPlayer = new ProfileAudioPlayer();
            ProfileAudioPlayer.PlayBackStarted += AudioPlayerPlayBackStarted;
            ProfileAudioPlayer.PlayBackStopped += AudioPlayerPlayBackStopped;
            ProfileAudioPlayer.CursorChangedPos += AudioPlayerCursorChangedPos;
            ProfileAudioPlayer.StartCursorChangedPos += AudioPlayerStartCursorChangedPos;

            // Resolved once at construction, so IAppDetails has to be registered in the IoC
            // container before this view model is built.
            IsEnviro = Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro;

            messenger?.Subscribe<CloseDownMessage>(CloseDownRequested, MvxReference.Strong);

            messenger?.Subscribe<MarkersReloadedMessage>(MarkersReloaded, MvxReference.Strong);

            messenger?.Subscribe<WindowStateChangedMessage>(WindowStateChanged, MvxReference.Strong);

            messenger?.Subscribe<PostProcessingNameChangedMessage>(PostProcessingNameChanged, MvxReference.Strong);

            messenger?.Subscribe<SaveMessage>(SaveRequested, MvxReference.Strong);

            if (programSettings != null)
            {
                // When the language changes, the menu texts are reloaded and PopulateContextMenu
                // rebuilds the right-click entries so their headers use the new language.
                programSettings.LanguageChanged += (s, a) =>
                {
                    if(TextProvider != null )
                    {
                        ZoomActionText = this["Zoom"];
                        AddMarkerText = this["AddMarker"];
                        DeleteMarkerText = this["DeleteMarker"];
                        EditMarkerText = this["EditMarker"];
                        PlaySoundText = this["PlaySound"];
                        CreateMeasurementText = this["CreateMeasurementFromSelection"];
                        ResetAnnotationText = this["ResetAnnotationTime"];
                    }

                    PopulateContextMenu();
                };
                // Any change to the impulse decimation setting reruns the impulse analysis with
                // argument 0.
                programSettings.ImpulseDecimationChanged += (s, a) => { 
                    PerformImpulseAnalysis(0);
                };
                // Units is assigned even when the list is null. The per-unit UpdateWeatherUnit
                // pass is skipped in that case.
                Units = programSettings.WeatherUnits;
                if (programSettings.WeatherUnits!=null) programSettings.WeatherUnits.ForEach(w => UpdateWeatherUnit(w));
            }
            // Replaces OxyPlot's default wheel zoom with the shared BaseViewModel.BKZoomWheel
            // command.
            PlotController.UnbindMouseWheel();
            PlotController.BindMouseWheel(BaseViewModel.BKZoomWheel);
        }
        
        private void ProgramSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            RefreshMainCursorColor();
        }

        /// <summary>
        /// Marker evolutions are shown on the main cursor only when ShowMarkerEvolutions is set and
        /// marker calculation is not suspended. Theme changes call this so the cursor is redrawn in
        /// the new colours.
        /// </summary>
        public void RefreshMainCursorColor()
        {
            MainProfilePlotModel.UpdateMainCursor(ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended,Units,UseEngineeringUnit);
        }
        /// <summary>
        /// Gives the display settings the same plot model as this view model. Each handler is
        /// removed before it is added, so calling this again with the same instance does not
        /// subscribe it twice.
        /// </summary>
        public void SetDisplaySettingsViewModel(DisplaySettingsViewModel viewModel)
        {
            DisplaySettingsViewModel = viewModel;
            DisplaySettingsViewModel.PlotModel = PlotModel;
            DisplaySettingsViewModel.ProfileChanged -= DisplaySettingsViewModel_ProfileChanged;
            DisplaySettingsViewModel.SpectrumChanged -= DisplaySettingsViewModel_SpectrumChanged;
            DisplaySettingsViewModel.LineStyleChanged -= DisplaySettingsViewModel_LineStyleChanged;
            DisplaySettingsViewModel.PostProcessingChanged -= DisplaySettingsViewModel_PostProcessingChanged;
            DisplaySettingsViewModel.ProfileChanged += DisplaySettingsViewModel_ProfileChanged;
            DisplaySettingsViewModel.SpectrumChanged += DisplaySettingsViewModel_SpectrumChanged;
            DisplaySettingsViewModel.LineStyleChanged += DisplaySettingsViewModel_LineStyleChanged;
            DisplaySettingsViewModel.PostProcessingChanged += DisplaySettingsViewModel_PostProcessingChanged;
        }

        private void DisplaySettingsViewModel_PostProcessingChanged(object sender, string parameter)
        {
            // Does nothing when the plot model has no post-processing parameters. Otherwise it is
            // treated like a line-style change, which unchecks every checked profile and frequency
            // entry.
            if (PlotModel.PostProcessingParameterOrder.Count() == 0) return;
            DisplaySettingsViewModel_LineStyleChanged(sender, "");
        }

        private void DisplaySettingsViewModel_SpectrumChanged(object sender, string parameter)
        {
            // "Reset" walks top-level items that have submenus, then their non-post
            // ParameterMenuItem children, then those children's checked frequency entries, and
            // unchecks each one.
            if (parameter == "Reset")
            {
                foreach (var item in RightClickItems.Where(c => c?.MenuItems.Any() == true).SelectMany(c => c.MenuItems).Where(c => c is ParameterMenuItem { IsPostParameter: false }).SelectMany(c => c.MenuItems)
                .Where(c => c.IsChecked))
                {
                    // Checked entries under a parameter menu are expected to be FrequencyMenuItem
                    // instances; this direct cast throws on anything else. The key is the
                    // parameter name, an underscore, then the header. For example, parameter "Abc"
                    // with header "Def" gives "Abc_Def".
                    var i = (FrequencyMenuItem)item;
                    ContextMenuCheckedChanged(i.Parameter.ParameterName + "_" + i.Header, false);
                }
            } else
            {
                // Here only the incoming parameter has "Fast" and "2nd" removed, and the result
                // only has to be contained in the menu name. For example, "AbcFast" becomes "Abc",
                // which matches every non-post parameter whose name contains "Abc".
                foreach (var item in RightClickItems.Where(c => c?.MenuItems.Any() == true).SelectMany(c => c.MenuItems)
                .Where(c => c is ParameterMenuItem menuItem && menuItem.ParameterName.Contains(parameter.Replace("Fast","").Replace("2nd",""))
                && menuItem is { IsPostParameter: false }).SelectMany(c => c.MenuItems).Where(c => c.IsChecked) ){
                    var i = (FrequencyMenuItem)item;
                    ContextMenuCheckedChanged(i.Parameter.ParameterName + "_" + i.Header, false);
                }
            }
            
        }

        private void DisplaySettingsViewModel_LineStyleChanged(object sender, string weighting)
        {
			// Unchecks every checked top-level parameter entry, keyed by its Header. Unlike the
			// profile handler, post parameters are included here.
			RightClickItems.Where(c => c is ParameterMenuItem { IsChecked: true }).ForEach(item => ContextMenuCheckedChanged(item.Header, false));

			// Then unchecks every checked frequency entry under every parameter menu, post
			// parameters included, using the same name_header key.
			foreach (var item in RightClickItems.Where(c => c?.MenuItems.Any() == true).SelectMany(c => c.MenuItems).Where(c => c is ParameterMenuItem).SelectMany(c => c.MenuItems)
				.Where(c => c.IsChecked))
			{
				var i = (FrequencyMenuItem)item;
				ContextMenuCheckedChanged(i.Parameter.ParameterName + "_" + i.Header, false);
			}
        }
        
        private void DisplaySettingsViewModel_ProfileChanged(object sender, string Parameter)
        {
            if(Parameter == "Reset")
            {
                // "Reset" unchecks only the non-post top-level parameters, keyed by ParameterName
                // rather than Header.
                foreach (RightClickItemViewModel rightClickItemViewModel in RightClickItems.Where(c => c is ParameterMenuItem { IsChecked: true, IsPostParameter: false })){ 
                    var i = (ParameterMenuItem)rightClickItemViewModel;
                    ContextMenuCheckedChanged(i.ParameterName, false);
                }

            } else
            {
                // Both names have "Fast" and "2nd" removed and are compared for equality. So
                // "Abc", "AbcFast" and "Abc2nd" are unchecked together, while "AbcX" is left
                // alone.
                foreach (RightClickItemViewModel rightClickItemViewModel in RightClickItems.Where(c => c is ParameterMenuItem param && param.ParameterName.Replace("Fast", "").Replace("2nd", "") == Parameter.Replace("Fast", "").Replace("2nd", "") && param.IsChecked)){
                    var i = (ParameterMenuItem)rightClickItemViewModel;
                    ContextMenuCheckedChanged(i.ParameterName, false);
                }
            }
        }


        private void PlotService_ProfileSearchChanged(object sender, EventArgs e)
        {
            // A search of any type other than None ends marker interaction. The pending marker
            // edit is committed before the selection is cleared, so the edit is applied to the
            // marker that is still selected. Range borders are hidden and any playback is stopped.
            if (PlotService.ProfileSearchType != SearchTypes.None)
            {
                CommitMarkerEdit();
                PlotService.SelectedMarker = null;
                PlotService.ShowRangeBordersInMainProfile = false;
                if (ProfileAudioPlayer.IsPlaying) ProfileAudioPlayer.StopPlayer();
            }
        }

        private void AudioPlayerStartCursorChangedPos(object sender, AudioPlayer.CursorChangedEventArgs e)
        {
            // The shadow cursor follows the playback start position reported by the audio player.
            MainProfilePlotModel.UpdateShadowCursor(e.CursorPos);
        }

        /// <summary>
        /// A plain wrapper around the field. Setting it directly attaches no handlers and does not
        /// share the plot model; SetDisplaySettingsViewModel does both.
        /// </summary>
        public DisplaySettingsViewModel DisplaySettingsViewModel { 
            get {
                return _displaySettingsViewModel; 
            } 
            set {
                _displaySettingsViewModel = value;
            } 
        }
    }
}
