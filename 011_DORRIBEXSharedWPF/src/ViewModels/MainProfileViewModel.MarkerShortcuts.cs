/*
 * Holds the marker shortcut state of the main profile view: the add names, the shortcut texts and
 * the selected flags, each bound through SetProperty so bound views are notified on change. A
 * command passes a zero-based marker number to AddMarker. AddMarker picks one path from the
 * current state, in this order: live playback, an active profile search, a selected detection
 * marker, any other selected marker, and otherwise the plot cursor, which opens the marker editor
 * dialog.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class MainProfileViewModel : LabeledProfileViewModel
{

    /// <summary>
    /// Add-name texts for markers 4 to 10; the backing fields are declared in another part of this
    /// partial class.
    /// </summary>
    public string MarkerAddName4
    {
        get => _markerAddName4;
        set => SetProperty(ref _markerAddName4, value);
    }

    public string MarkerAddName5
    {
        get => _markerAddName5;
        set => SetProperty(ref _markerAddName5, value);
    }

    public string MarkerAddName6
    {
        get => _markerAddName6;
        set => SetProperty(ref _markerAddName6, value);
    }

    public string MarkerAddName7
    {
        get => _markerAddName7;
        set => SetProperty(ref _markerAddName7, value);
    }

    public string MarkerAddName8
    {
        get => _markerAddName8;
        set => SetProperty(ref _markerAddName8, value);
    }

    public string MarkerAddName9
    {
        get => _markerAddName9;
        set => SetProperty(ref _markerAddName9, value);
    }

    public string MarkerAddName10
    {
        get => _markerAddName10;
        set => SetProperty(ref _markerAddName10, value);
    }

    /// <summary>
    /// Shortcut texts for markers 1 to 10, stored and notified the same way as the add names.
    /// </summary>
    public string MarkerShortCut1
    {
        get => _markerShortCut1;
        set => SetProperty(ref _markerShortCut1, value);
    }

    public string MarkerShortCut2
    {
        get => _markerShortCut2;
        set => SetProperty(ref _markerShortCut2, value);
    }

    public string MarkerShortCut3
    {
        get => _markerShortCut3;
        set => SetProperty(ref _markerShortCut3, value);
    }

    public string MarkerShortCut4
    {
        get => _markerShortCut4;
        set => SetProperty(ref _markerShortCut4, value);
    }

    public string MarkerShortCut5
    {
        get => _markerShortCut5;
        set => SetProperty(ref _markerShortCut5, value);
    }

    public string MarkerShortCut6
    {
        get => _markerShortCut6;
        set => SetProperty(ref _markerShortCut6, value);
    }

    public string MarkerShortCut7
    {
        get => _markerShortCut7;
        set => SetProperty(ref _markerShortCut7, value);
    }

    public string MarkerShortCut8
    {
        get => _markerShortCut8;
        set => SetProperty(ref _markerShortCut8, value);
    }

    public string MarkerShortCut9
    {
        get => _markerShortCut9;
        set => SetProperty(ref _markerShortCut9, value);
    }

    public string MarkerShortCut10
    {
        get => _markerShortCut10;
        set => SetProperty(ref _markerShortCut10, value);
    }

    /// <summary>
    /// Selection flags for markers 1 to 10; AddMarker does not set them here.
    /// </summary>
    public bool Marker1Selected
    {
        get => _marker1Selected;
        set => SetProperty(ref _marker1Selected, value);
    }

    public bool Marker2Selected
    {
        get => _marker2Selected;
        set => SetProperty(ref _marker2Selected, value);
    }

    public bool Marker3Selected
    {
        get => _marker3Selected;
        set => SetProperty(ref _marker3Selected, value);
    }

    public bool Marker4Selected
    {
        get => _marker4Selected;
        set => SetProperty(ref _marker4Selected, value);
    }

    public bool Marker5Selected
    {
        get => _marker5Selected;
        set => SetProperty(ref _marker5Selected, value);
    }

    public bool Marker6Selected
    {
        get => _marker6Selected;
        set => SetProperty(ref _marker6Selected, value);
    }

    public bool Marker7Selected
    {
        get => _marker7Selected;
        set => SetProperty(ref _marker7Selected, value);
    }

    public bool Marker8Selected
    {
        get => _marker8Selected;
        set => SetProperty(ref _marker8Selected, value);
    }

    public bool Marker9Selected
    {
        get => _marker9Selected;
        set => SetProperty(ref _marker9Selected, value);
    }

    public bool Marker10Selected
    {
        get => _marker10Selected;
        set => SetProperty(ref _marker10Selected, value);
    }


    /// <summary>
    /// The command is created on first read and cached, so every binding shares one instance; its
    /// parameter is the marker index passed to AddMarker.
    /// </summary>
    public ICommand AddMarkerCommand => _addMarkerCommand ??= new MvxCommand<int>(AddMarker);

    private void AddMarker(int number)
    {
        // Number is a zero-based index into Markers, so with 10 markers a number of 10 returns at
        // once. Nothing is added while an assessment is selected in the current project.
        if (_markerService.Markers.Count <= number
            || ProjectService.CurrentProject.SelectedAssessment != null)
        {
            return;
        }

        // During playback the marker is handed to AddPlaybackMarker, and the toolbar refresh at
        // the end of the else branch is skipped.
        if (IsPlaying)
        {
            AddPlaybackMarker(number);
        }
        else
        {
            // While a profile search is active, markers come from the search, and the search type
            // is then reset to None so the next call takes another path.
            if (PlotService.ProfileSearchType != SearchTypes.None)
            {
                AddMarkersBasedOnProfileSearch(_markerService.Markers[number]);
                PlotService.ProfileSearchType = SearchTypes.None;
            }
            else if (PlotService.SelectedMarker != null
                && PlotService.SelectedMarker.MarkerType == BKMarkerType.Detection)
            {
                // A selected detection marker gets a new marker of the chosen type for its
                // selection instead of being changed itself.
                AddMarkerForSelection(_markerService.Markers[number]);
            }
            else if (PlotService.SelectedMarker != null)
            {
                // DateTime.MinValue and DateTime.MaxValue mark unset bounds, so the editor counts
                // as open only when both the start and the end are set.
                var isEditorOpen = PlotService.SelectedMarker.StartTime != DateTime.MinValue
                    && PlotService.SelectedMarker.EndTime != DateTime.MaxValue;
                MarkerCalculation.ChangeMarker(PlotService.SelectedMarker, _markerService.Markers[number], isEditorOpen);
            }
            else
            {
                (BKStepAreaSeries series, int index) = MainProfilePlotModel.CursorPoint;
                // The dialog opens only when the cursor sits on a series point; an index of -1
                // means no point is under the cursor.
                if (series != null && index != -1)
                {
                    var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                    (DateTime FirstDateTime, DateTime LastDateTime) = MainProfilePlotModel.RangeBorders;
                    // The dialog starts at the cursor time with DateTime.MinValue as its end, so
                    // the user enters the range there.
                    var editorView = new MarkerEditorDialogView(mainWindow,
                                                                null,
                                                                PlotService.CursorTime,
                                                                DateTime.MinValue,
                                                                number,
                                                                ShowFastData);
                    // ShowDialog returns a nullable bool; null and false both count as cancelled,
                    // and nothing is added.
                    var dialogResult = ((BKWindow)editorView).ShowDialog();

                    if (dialogResult != null
                        && (bool)dialogResult)
                    {
                        // A zero-length range, where start equals end, is dropped, and this return
                        // also skips the toolbar refresh.
                        if (editorView.ViewModel.StartDateTime - editorView.ViewModel.EndDateTime == TimeSpan.Zero)
                        {
                            return;
                        }

                        // The marker is taken from the dialog view model's MarkerNumber, not from
                        // the number parameter.
                        MarkerCalculation.AddMarker(_markerService.Markers[editorView.ViewModel.MarkerNumber],
                                                    editorView.ViewModel.StartDateTime,
                                                    editorView.ViewModel.EndDateTime);
                    }
                }
            }
            // The toolbar refresh runs after the search, selection and cursor paths, but not after
            // playback or the early returns.
            UpdateSelectedMarkerInToolbar();
        }
    }
}
