using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.EnviroNoiseApp.WPF.Views
{
    public partial class MainMenu : UserControl
    {
        private readonly IMvxMessenger _messenger;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainMenu"/> class.
        /// </summary>
        public MainMenu()
        {
            DataContext = Mvx.IoCProvider.IoCConstruct<MainMenuViewModel>();

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            InitializeComponent();
        }

        /// <summary>
        /// Commands the binding_ executed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
#pragma warning disable CS0612

            // The routed command and the current option and demo-data check states go out as one
            // message, so subscribers need no reference to this menu. CS0612 is suppressed around
            // this constructor call.
            _messenger.Publish(new CommandMessage(new object(),
            (RoutedCommand)e.Command,
            ((MainMenuViewModel)DataContext).IsCheckedOptions,
            ((MainMenuViewModel)DataContext).IsCheckedDemodata));
#pragma warning restore CS0612
        }

        /// <summary>
        /// Commands the binding_ can execute.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every menu command is always enabled here; whether it acts is left to the message
            // subscribers.
            e.CanExecute = true;
        }

        /// <summary>
        /// Handles the Click event of the _showLicenses control.
        /// Shows licenses window with open source components that are used in application.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void _showLicenses_Click(object sender, RoutedEventArgs e)
        {
            var licensesWindow = new OpenSourceLicensesView() { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            licensesWindow.ShowDialog();
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var m = (MainMenuViewModel)DataContext;

            // With no demo item selected, a null URL is passed on to the command.
            m.DownloadAssessmentsDemoCommand.Execute(m.SelectedDemoDataItem?.Url);
        }

        private void WeatherUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box has already written the chosen unit into the WeatherUnit; the command
            // stores it. The first selection made when the list is filled is not a change.
            if (e.RemovedItems.Count > 0)
                ((MainMenuViewModel)DataContext).ChangedWeatherUnitCommand.Execute(((FrameworkElement)sender).DataContext);
        }
    }
}
