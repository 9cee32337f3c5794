/*
 * Hosts the dialog for editing a marker between a start and end time. The constructor builds the
 * view model from the MvvmCross IoC container and subscribes to its events. It then passes in the
 * marker number and parameters, and sets the precision of both date/time pickers. Later, the view
 * model's ShowDate flag and marker selection changes drive the pickers' mode and the duration box
 * layout through the two handlers.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using System;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views;

public partial class MarkerEditorDialogView : BKDialog
{
    public MarkerEditorDialogViewModel ViewModel => (MarkerEditorDialogViewModel)DataContext;

    public MarkerEditorDialogView(Window owner, Marker selectedMarker, DateTime startTime, DateTime endTime, int markerNumber, bool showFastData)
    {
        // The ViewModel property only casts DataContext, so DataContext must be set before any
        // later ViewModel access in this constructor.
        DataContext = MvvmCross.Mvx.IoCProvider.IoCConstruct<MarkerEditorDialogViewModel>();

        InitializeComponent();

        Owner = owner;
        Icon = ImageHelper.InvertImage(BKIcons.Edit);
        // The view model's DialogResult (set by ClickActionCommand) closes the dialog with that result.
        ViewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(ViewModel.DialogResult)) DialogResult = ViewModel.DialogResult; };

        // Removing each handler before adding it leaves at most one subscription of each.
        ViewModel.ShowDateChanged -= SetShowDate;
        ViewModel.ShowDateChanged += SetShowDate;
        ViewModel.SelectedMarkerItemChanged -= UpdateDurationWidth;
        ViewModel.SelectedMarkerItemChanged += UpdateDurationWidth;

        // The handlers are attached before InitializeParameters, so any change event it raises
        // already updates the pickers and duration box.
        ViewModel.MarkerNumber = markerNumber;
        ViewModel.InitializeParameters(selectedMarker, startTime, endTime, showFastData);

        // Fast data gets second precision; all other data gets millisecond precision.
        StartDateTimePicker.Precision = showFastData ? BKDateTimePickerPrecision.Seconds : BKDateTimePickerPrecision.Milliseconds;
        EndDateTimePicker.Precision = showFastData ? BKDateTimePickerPrecision.Seconds : BKDateTimePickerPrecision.Milliseconds;
    }

    private void SetShowDate(object sender, EventArgs e)
    {
        if (ViewModel.ShowDate)
        {
            StartDateTimePicker.Mode = BKDateTimePickerMode.DateTime;
            EndDateTimePicker.Mode = BKDateTimePickerMode.DateTime;
        }
        else
        {
            StartDateTimePicker.Mode = BKDateTimePickerMode.Time;
            EndDateTimePicker.Mode = BKDateTimePickerMode.Time;
        }

        // The duration box layout depends on the same ShowDate flag, so it is refreshed together
        // with the picker mode.
        UpdateDurationWidth(null, null);
    }

    private void UpdateDurationWidth(object sender, EventArgs e)
    {
        if (ViewModel.ShowDate)
        {
            // With dates shown the box is a fixed 86 wide and right aligned; otherwise NaN lets
            // WPF size it automatically, left aligned.
            DurationTextBox.Width = 86;
            DurationTextBox.HorizontalAlignment = HorizontalAlignment.Right;
        }
        else
        {
            DurationTextBox.Width = double.NaN;
            DurationTextBox.HorizontalAlignment = HorizontalAlignment.Left;
        }
    }
}
