/*
 * Code-behind for the main menu control. Its constructor builds the view model and resolves the
 * messenger. Routed commands are rebroadcast as messenger messages, a button opens the open-source
 * licences dialog, and clicking an image starts the demo download.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.BaseApp.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Views;

namespace PRIROLOR.BaseApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for MainMenu.xaml
    /// </summary>
    public partial class MainMenu : UserControl
    {
        private readonly IMvxMessenger _messenger;
        public MainMenu()
        {
            // DataContext is set before InitializeComponent so XAML bindings find the view model
            // when they are first evaluated.
            DataContext = Mvx.IoCProvider.IoCConstruct<MainMenuViewModel>();

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            InitializeComponent();
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Each executed command bound to this handler is published as a CommandMessage along
            // with the view model's current IsCheckedOptions. The casts throw if DataContext or
            // the command is of another type.
            _messenger.Publish(new CommandMessage(new object(), (RoutedCommand)e.Command, ((MainMenuViewModel)DataContext).IsCheckedOptions, null));
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every command routed here is always enabled.
            e.CanExecute = true;
        }

        private void _showLicenses_Click(object sender, RoutedEventArgs e)
        {
            OpenSourceLicensesView licensesView = new OpenSourceLicensesView()
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
            licensesView.ShowDialog();
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = (MainMenuViewModel)DataContext;
            // When no demo item is selected, `?.` passes a null URL to the command.
            viewModel.DownloadAssessmentsDemoCommand.Execute(viewModel.SelectedDemoDataItem?.Url);
        }

    }
}
