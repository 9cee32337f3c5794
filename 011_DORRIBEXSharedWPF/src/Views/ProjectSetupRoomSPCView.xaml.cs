/*
 * Code-behind for a WPF control that keeps its view model once the DataContext becomes that type,
 * reports which tagged control is focused or hovered, and blocks typed text that is not numeric.
 */
using DORRIBEX.Shared.WPF.ViewModels;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views;

public partial class ProjectSetupRoomSPCView : UserControl
{
    /// <summary>
    /// Set by the DataContext handler; the handlers below dereference it with !, assuming it was
    /// already set.
    /// </summary>
    private ProjectSetupRoomSPCViewModel? _viewModel;

    public ProjectSetupRoomSPCView()
    {
        InitializeComponent();
        DataContextChanged += ProjectSetupRoomSPCViewDataContextChanged;
    }

    private void ProjectSetupRoomSPCViewDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not ProjectSetupRoomSPCViewModel vm) return;
        // Unsubscribes after the first matching view model, so later DataContext changes are
        // ignored.
        DataContextChanged -= ProjectSetupRoomSPCViewDataContextChanged;

        _viewModel = vm;
    }

    private void ControlGotFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only controls whose Tag is a string are reported; others are skipped.
        if (sender is Control control && control.Tag is string tag)
            _viewModel!.FieldSelected(tag);
    }

    private void ControlMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Control control && control.Tag is string tag)
            _viewModel!.FieldSelected(tag);
    }

    private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
    {
        var regex = new Regex("[^0-9]+");
        // Setting Handled cancels the input, so "5a" is rejected while "42" passes.
        e.Handled = regex.IsMatch(e.Text);
    }

    private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
    {
        // Adds the culture's decimal separator to the allowed characters, so with "," the pattern
        // is [^0-9,]+.
        var regex = new Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
        e.Handled = regex.IsMatch(e.Text);
    }
}
