/*
 * Code-behind for the room setup view. It takes a ProjectSetupRoomBckViewModel from the first
 * matching DataContext and passes the string Tag of each focused or hovered control to
 * FieldSelected. It also filters typed text so integer boxes take only digits and decimal boxes
 * take digits plus the current culture's decimal separator.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using System.Text.RegularExpressions;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;

#endregion

namespace DORRIBEX.Shared.WPF.Views;

/// <summary>
///     Interaction logic for ProjectSetupRoomBckView.xaml
/// </summary>
public partial class ProjectSetupRoomBckView
{
    private ProjectSetupRoomBckViewModel _viewModel;

    public ProjectSetupRoomBckView()
    {
        InitializeComponent();
        DataContextChanged += ProjectSetupProjectViewDataContextChanged;
    }

    private void ProjectSetupProjectViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not ProjectSetupRoomBckViewModel viewModel)
            return;
        DataContextChanged -= ProjectSetupProjectViewDataContextChanged;
        _viewModel = viewModel;
    }

    private void ControlGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.Tag is string tag) _viewModel.FieldSelected(tag);
    }

    private void ControlMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Control control && control.Tag is string tag) _viewModel.FieldSelected(tag);
    }

    private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled when any non-digit is present drops the input, so "7" is accepted while
        // "a", "-" or "." is rejected.
        Regex regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
    {
        // The culture's separator goes into the character class, so under a culture using "," the
        // text "," is accepted and "." is rejected, while en-US does the reverse.
        Regex regex = new Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
        e.Handled = regex.IsMatch(e.Text);
    }
}
