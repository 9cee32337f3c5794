/*
 * Provides the main menu control. Its view model is built through the container, and its routed
 * commands are forwarded over the MvvmCross messenger. Each executed command is published as a
 * CommandMessage together with the view model's IsCheckedOptions, so any subscriber can act on it.
 * The control also opens the licences dialog and starts a demo data download.
 */
namespace PRIROLOR.BuildingAcoustics.WPF.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using PRIROLOR.BuildingAcoustics.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

public partial class MainMenu : UserControl
{
    private readonly IMvxMessenger _messenger;


    public MainMenu()
    {
        // The DataContext is set before InitializeComponent, so the XAML bindings find the view
        // model when they load.
        this.DataContext = MvvmCross.Mvx.IoCProvider.IoCConstruct<MainMenuViewModel>();
        _messenger = MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>();

        InitializeComponent();
    }

    private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A fresh object serves as the message sender, and the routed command is passed through
        // unchanged.
        this._messenger.Publish(new CommandMessage(new object(), (RoutedCommand)e.Command, ((MainMenuViewModel)this.DataContext).IsCheckedOptions));
    }
    private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Every command bound to this handler is always enabled.
        e.CanExecute = true;
    }
    private void _showLicenses_Click(object sender, RoutedEventArgs e)
    {

        // The dialog is modal, centered on the main window, and kept out of the taskbar.
        var window = new OpenSourceLicensesView
        {
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        window.ShowDialog();
    }

    private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var viewModel = (MainMenuViewModel)DataContext;

        // When no demo item is selected, the command is executed with a null URL.
        viewModel.DownloadDemoDataCommand.Execute(viewModel.SelectedDemoDataItem?.Url);
    }
}
