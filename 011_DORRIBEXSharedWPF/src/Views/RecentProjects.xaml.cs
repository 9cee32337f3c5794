/*
 * Builds the recent-projects view model through the IoC container before loading the XAML, so the
 * bindings resolve against it.
 */
using MvvmCross;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views;

/// <summary>
/// Interaction logic for RecentProjects.xaml
/// </summary>
public partial class RecentProjects
{
    public RecentProjects()
    {
        DataContext = Mvx.IoCProvider!.IoCConstruct<RecentProjectsViewModel>();
        InitializeComponent();
    }
}
