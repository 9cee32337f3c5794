/*
 * Holds the main window's code-behind, which finishes MvvmCross setup, builds the main view model
 * from IoC and passes table, drag-and-drop and text-edit events to that view model's commands. The
 * app title and the header and menu brushes are refreshed when the program settings report a
 * language or theme change. Touch handlers on the sidebar switch panning off while a scroll bar is
 * touched.
 */
using PRIROLOR.BaseApp.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Converters;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIROLOR.BaseApp.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Platform.Presentation.WPFStyles.BKMainWindow
    {
        MainWindowViewModel _viewModel;
        /// <summary>
        /// Set on every key press in a name text box and read when that box loses focus.
        /// </summary>
        private bool _isEscaped = false;
        public static MainWindow TheMainWindow { get; set; }

        public MainWindow()
        {

            // Must come before BypassInit, because ApplicationInitialized skips setup while
            // MainWindow is null.
            Application.Current.MainWindow = this;
            ((App)Application.Current).BypassInit();
            TheMainWindow = this;
            InitializeComponent();
            // Needs the IoC container that BypassInit has just initialized.
            DataContext = Mvx.IoCProvider.IoCConstruct<MainWindowViewModel>();
            _viewModel = (MainWindowViewModel)DataContext;
            ((MainWindowViewModel)this.DataContext).DataGrid = MeasurementTable;
            // Sets software rendering for the whole process, not just this window.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            var textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            AppName = textProvider.GetText("", "", "AppNameNoisePartner");
            var programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            programSettings.LanguageChanged += (object sender, EventArgs args) =>
            {
                AppName = textProvider.GetText("", "", "AppNameNoisePartner"); ;
            };
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
            // TryFindResource returns null for a missing key, and the cast then leaves the brush
            // null instead of throwing.
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
            ThemeMode = _viewModel.ThemeMode;
        }

        /// <summary>
        /// Reads the brushes again because the theme change swaps the resources these keys resolve
        /// to.
        /// </summary>
        private void ProgramSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            ThemeMode = _viewModel.ThemeMode;
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
        }

        private void MeasListViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only with the left button held over a table row, and not when the
            // press comes from a text box in the table. The dragged data holds every selected
            // measurement, not just the row under the pointer.
            if (e.LeftButton == MouseButtonState.Pressed && sender is DataGridRow row && e.OriginalSource is not BKTableTextBox)
            {
                try
                {
                    // Drag and drop can fail with a COM error on Windows 11
                    DragDrop.DoDragDrop(row, _viewModel.CreateDataObject(MeasurementTable.SelectedItems), DragDropEffects.Copy | DragDropEffects.Move);
                }
                catch (COMException) { }
            }
        }

        private void MeasDragEnterOver(object sender, DragEventArgs e)
        {
            _viewModel.MeasDragOverCommand.Execute(e);

        }

        private void DataGridRow_Drop(object sender, DragEventArgs e)
        {
            // The converter packs the target row and the drag args into the single parameter the
            // paste command takes.
            DropEventArgsConverter conv = new DropEventArgsConverter();
            _viewModel.PasteAnnotationToMeasurementCommand.Execute(conv.ConvertValues(sender, e));
        }

        /// <summary>
        /// Measurements dropped on the task area (or on a row, whose drop handles only annotations
        /// and files) are pasted into the project by the copy-paste service.
        /// </summary>
        private void TaskArea_DragOver(object sender, DragEventArgs e) => _viewModel.TaskAreaDragOverCommand.Execute(e);

        private void TaskArea_Drop(object sender, DragEventArgs e) => _viewModel.CPService.DropCommand.Execute(e);

        private void MeasurementTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel.SelectionChangedCommand.Execute(null);
        }

        private void MeasurementTable_Sorting(object sender, DataGridSortingEventArgs e) => _viewModel.SortingCommand.Execute(e);

        private void MeasurementTable_Sorted(object sender, RoutedEventArgs e) => _viewModel.SortedCommand.Execute(null);

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Closes the splash screen that App.Application_Startup opened.
            BKSplashScreen.Close();
        }

        private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            _isEscaped = (e.Key == Key.Escape);
        }

        private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {

            // For example, typing "A1" and pressing Escape sends an empty string to NameChanged,
            // while moving focus away without Escape sends "A1".
            if (sender is BKTextBox && e.OriginalSource != null)
                _viewModel.NameChanged(((FrameworkElement)sender).DataContext, _isEscaped ? string.Empty : ((TextBox)sender).Text);
        }

        private void SideBarScrollViewer_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Disable touch panning while a scroll bar is touched.
            if (sender is ScrollViewer viewer)
            {
                // Walks up from the touched element to the viewer. Visual parents are used where
                // possible, and logical parents otherwise, because VisualTreeHelper.GetParent only
                // accepts Visual or Visual3D.
                DependencyObject? originalSource = viewer.InputHitTest(e.GetTouchPoint(viewer).Position) as DependencyObject;
                while (originalSource != null && originalSource != viewer)
                {
                    if (originalSource is System.Windows.Controls.Primitives.ScrollBar)
                    {
                        viewer.PanningMode = PanningMode.None;
                        return;
                    }
                    originalSource = originalSource is Visual || originalSource is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(originalSource)
                        : LogicalTreeHelper.GetParent(originalSource);
                }

                // No scroll bar was on the path, so vertical-first touch panning is turned back
                // on.
                viewer.PanningMode = PanningMode.VerticalFirst;
            }
        }

        private void SideBarScrollViewer_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (sender is ScrollViewer viewer)
            {
                // Restores panning after a touch that started on a scroll bar turned it off.
                viewer.PanningMode = PanningMode.VerticalFirst;
            }
        }
    }
}
