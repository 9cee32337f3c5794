/*
 * Code-behind that links the project setup view to its ProjectSetupProjectViewModel. It reports
 * the field the user is working on: when a control wired to these handlers gets focus or the mouse
 * enters it, its string Tag goes to FieldSelected. On load, the facade icon is inverted in dark
 * mode.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

#endregion

namespace DORRIBEX.Shared.WPF.Views;

/// <summary>
///     Interaction logic for ProjectSetupProjectView.xaml
/// </summary>
public partial class ProjectSetupProjectView
{
    private ProjectSetupProjectViewModel _viewModel;

    public ProjectSetupProjectView()
    {
        InitializeComponent();
        DataContextChanged += ProjectSetupProjectViewDataContextChanged;
        Loaded += ProjectSetupProjectView_Loaded;
    }

    private void ProjectSetupProjectView_Loaded(object sender, RoutedEventArgs e)
    {
        if (!BKApp.IsInDarkMode)
            return;

        // In dark mode the icon source is swapped for the copy that ImageHelper.InvertImage
        // returns.
        PART_IconFacade.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PART_IconFacade.Source);
    }

    private void ProjectSetupProjectViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not ProjectSetupProjectViewModel viewModel)
            return;
        // Unsubscribing after the first matching DataContext means later DataContext replacements
        // do not change _viewModel.
        DataContextChanged -= ProjectSetupProjectViewDataContextChanged;
        _viewModel = viewModel;
    }

    private void ControlGotFocus(object sender, RoutedEventArgs e)
    {
        // The Tag string names the field, and controls without a string Tag are ignored.
        if (sender is Control control && control.Tag is string tag) _viewModel.FieldSelected(tag);
    }

    private void ControlMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Control control && control.Tag is string tag) _viewModel.FieldSelected(tag);
    }
}
