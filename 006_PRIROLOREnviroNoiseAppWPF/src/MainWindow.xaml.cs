/*
 * Code-behind for the application's main window. The constructor makes this instance both
 * Application.Current.MainWindow and the static TheMainWindow, builds MainWindowViewModel through
 * the MvvmCross IoC container, and gives it the measurement DataGrid. It also follows language and
 * theme changes from IProgramSettings to refresh the title text and header brushes. Nearly every
 * UI event (drag and drop, sorting, selection, focus, context menus and name edits) is passed on
 * to a view model command or method, so the view model must be set before any of them fire. Once
 * the window handle exists, a window-procedure hook turns incoming WM_COPYDATA file paths into
 * imports, and the sidebar touch handlers turn panning off while a finger is on a scroll bar.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.Core.Models.Settings;

namespace PRIROLOR.EnviroNoiseApp.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : BKMainWindow
    {
        /// <summary>
        /// Set once in the constructor from DataContext. Every handler dereferences it with !, so
        /// they rely on the constructor having completed.
        /// </summary>
        private readonly MainWindowViewModel? _viewModel;
        /// <summary>
        /// Records whether the last key pressed in a name text box was Escape.
        /// PART_Text_LostKeyboardFocus reads it to pass an empty string instead of the typed text,
        /// and only the next PreviewKeyDown resets it.
        /// </summary>
        private bool _isEscaped;

        /// <summary>
        /// Static handle to the live window, used as the owner of the WndProc error box and for
        /// posting work to its Dispatcher.
        /// </summary>
        public static MainWindow? TheMainWindow { get; set; }
        internal MainWindowViewModel? MainWindowViewModel => _viewModel;

        public MainWindow()
        {
            // Both Application.Current.MainWindow and TheMainWindow point at this instance before
            // the XAML is loaded.
            Application.Current.MainWindow = this;
            ((App)Application.Current).BypassInit();
            TheMainWindow = this;
            InitializeComponent();
            DataContext = Mvx.IoCProvider!.IoCConstruct<MainWindowViewModel>();
            _viewModel = (MainWindowViewModel)DataContext;
            // MeasurementTable is a named XAML element, so this line needs InitializeComponent to
            // have run first.
            _viewModel!.DataGrid = MeasurementTable;
            // ProcessRenderMode applies to the whole process, so every window falls back to
            // software rendering, not only this one.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            var textProvider = Mvx.IoCProvider!.Resolve<IMvxTextProvider>();
            // The title is looked up by key and read again on every LanguageChanged, so it always
            // matches the current language.
            AppName = textProvider.GetText("", "", "AppNameEnviroNoisePartner");
            var programSettings = Mvx.IoCProvider!.Resolve<IProgramSettings>();
            programSettings.LanguageChanged += (_, _) => AppName = textProvider.GetText("", "", "AppNameEnviroNoisePartner");
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
            // TryFindResource returns null for a missing key, and the cast to Brush passes that
            // null through.
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
            ThemeMode = _viewModel!.ThemeMode;
        }

        /// <summary>
        /// Runs on ThemeModeChanged. It sets ThemeMode first and then looks up both brush keys
        /// again, so the header colours are read after the new theme is applied.
        /// </summary>
        private void ProgramSettings_ThemeModeChanged(object? sender, EventArgs e)
        {
            ThemeMode = _viewModel!.ThemeMode;
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
        }

        #region new instance message
        /// <summary>
        /// Win32 WM_COPYDATA message ID. The sender attaches a COPYDATASTRUCT whose data is a file
        /// path.
        /// </summary>
        private int WM_COPYDATA = 0x004A;

        /// <summary>
        /// The hook can only be attached once the window has an HWND, which is why it is added here
        /// rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source!.AddHook(WndProc);
        }

        /// <summary>
        /// Managed mirror of the Win32 COPYDATASTRUCT. Sequential layout keeps the field order that
        /// Marshal.PtrToStructure expects when reading lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Sees every message sent to the window but acts only on WM_COPYDATA. Returning
        /// IntPtr.Zero with handled left false lets WPF go on processing each message normally.
        /// </summary>
        private IntPtr WndProc(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            if (msg == WM_COPYDATA)
            {
                try
                {


                    var myMessage = System.Windows.Forms.Message.Create(hwnd, msg, wParam, lParam);
                    var typedMessage = Marshal.PtrToStructure<COPYDATASTRUCT>(myMessage.LParam);
                    // The payload is read as a null-terminated ANSI string, for example a path
                    // sent as single-byte characters ending in a zero byte.
                    string filePath = Marshal.PtrToStringAnsi(typedMessage.lpData);

                    // Empty paths and paths to files that do not exist are dropped without any
                    // message, so only an existing file reaches Import2250Data.
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        if (File.Exists(filePath))
                            _viewModel!.Import2250Data(filePath);
                    }
                }
                catch (Exception exc)
                {
                    // Any failure while reading the message or importing the file is shown as a
                    // warning box owned by the main window. The method still returns IntPtr.Zero.
                    EnvMessageBox.Show(MainWindow.TheMainWindow!, "Error receiving data: " + exc.Message, Mvx.IoCProvider!.Resolve<IMvxTextProvider>().GetText("", "", "Error"), MessageBoxButton.OK,
                        BKMessageBoxIcons.Warning);
                }
            }
            return IntPtr.Zero;
        }
        #endregion

        #region drag and drop

        /// <summary>
        /// A drag starts only while the left button is held over a row and the event did not come
        /// from a BKTableTextBox, so text selection inside an edited cell still works. The data
        /// object carries every selected measurement, not just the row under the pointer, and a
        /// COMException from DoDragDrop ends the drag with no message.
        /// </summary>
        private void MeasListViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && sender is DataGridRow &&
                e.OriginalSource is not BKTableTextBox)
                try
                {
                    DragDrop.DoDragDrop((DataGridRow)sender,
                        _viewModel!.CreateDataObject(MeasurementTable.SelectedItems), DragDropEffects.Copy | DragDropEffects.Move);
                }
                catch (COMException)
                {
                }
        }



        private void MeasDragEnterOver(object sender, DragEventArgs e)
        {
            _viewModel!.MeasDragOverCommand.Execute(e);
        }

        private void DataGridRow_Drop(object sender, DragEventArgs e)
        {
            // The converter turns the target row and the event args into the single parameter that
            // the paste command takes.
            var converter = new DORRIBEX.Shared.WPF.Converters.DropEventArgsConverter();
            _viewModel!.PasteAnnotationToMeasurementCommand.Execute(converter.ConvertValues(sender, e));
        }

        /// <summary>
        /// Measurements dropped on the task area (or on a row, whose drop handles only annotations
        /// and files) are pasted into the project by the copy-paste service.
        /// </summary>
        private void TaskArea_DragOver(object sender, DragEventArgs e) => _viewModel!.TaskAreaDragOverCommand.Execute(e);

        /// <summary>
        /// The drop itself goes straight to the copy-paste service's command, while the drag-over
        /// goes to a view model command.
        /// </summary>
        private void TaskArea_Drop(object sender, DragEventArgs e) => _viewModel!.CPService.DropCommand.Execute(e);

        #endregion

        private void CalculationTable_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rebuilds InsertIntoCalculationList, which the menu lists, for the selected calculation.
            _viewModel!.CalculationContextMenuOpeningCommand.Execute(e);
        }

        private void SubTaskTabs_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rebuilds InsertIntoCalculationList for the selected calculation part.
            _viewModel!.CalculationPartContextMenuOpeningCommand.Execute(e);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BKSplashScreen.Close();
        }

        /// <summary>
        /// Key-up events from a TextBox are left unhandled so that typing works. Every other key-up
        /// goes to _measurementView, and the event is marked handled only when RouteKeyEvent
        /// returns true.
        /// </summary>
        private void BKGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.OriginalSource is TextBox)
                e.Handled = false;
            else
                e.Handled = _measurementView.RouteKeyEvent(e);
        }

        private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            _isEscaped = e.Key == Key.Escape;
        }

        private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }
        /// <summary>
        /// Commits a name edit when a BKTextBox loses focus. If Escape was the last key pressed,
        /// NameChanged receives an empty string instead of the text box contents.
        /// </summary>
        private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is BKTextBox textBox && e.OriginalSource != null)
                _viewModel!.NameChanged(textBox.DataContext, _isEscaped ? string.Empty : textBox.Text);
        }

        public Grid MeasurementGrid => _measurementGrid;
        public Grid CalculationsGrid => _calculationsGrid;
        public Grid CalculationsGrid2 => _calculationsGrid2;
        public Grid CalculationsGrid3 => _calculationsGrid3;
        public Grid CalculationsGrid4 => _calculationsGrid4;

        private void MeasurementTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel!.SelectionChangedCommand.Execute(null);
        }

        // The view model keeps the selection while the grid re-sorts; Sorted follows each Sorting.
        private void MeasurementTable_Sorting(object sender, DataGridSortingEventArgs e) => _viewModel!.SortingCommand.Execute(e);

        private void MeasurementTable_Sorted(object sender, RoutedEventArgs e) => _viewModel!.SortedCommand.Execute(null);

        /// <summary>
        /// Focusing the measurement table clears the calculation and assessment selections. The
        /// clearing is posted to the Dispatcher, so it runs after the current focus event has
        /// finished.
        /// </summary>
        private void MeasurementTable_GotFocus(object sender, RoutedEventArgs e)
        {
            TheMainWindow!.Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewModel!.SelectedVisibleCalculation = null;
                _viewModel.SelectedAssessment = null;
            }));
        }

        /// <summary>
        /// ReselectCalculation is called only while SelectedVisibleCalculation is set. With nothing
        /// selected, focusing this table changes nothing.
        /// </summary>
        private void CalculationTable_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_viewModel!.SelectedVisibleCalculation != null)
            {
                _viewModel.ReselectCalculation();
            }
        }

        /// <summary>
        /// Only committed edits on Assessment rows are acted on. The selection update is posted at
        /// Background priority so it runs after the grid has finished the commit, and it is skipped
        /// when that assessment is already selected.
        /// </summary>
        private void AssessmentsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (e.Row?.Item is not Assessment cell) return;
            TheMainWindow!.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_viewModel!.SelectedAssessment != cell)
                    _viewModel.SelectedAssessment = cell;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// A press that lands on the ScrollViewer itself, rather than on any of its children,
        /// clears both selections.
        /// </summary>
        private void BKPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is ScrollViewer)
            {
                _viewModel!.SelectedVisibleCalculation = null;
                _viewModel!.SelectedAssessment = null;
            }
        }

        /// <summary>
        /// A right-click selects its tab before the context menu opens, so
        /// SubTaskTabs_ContextMenuOpening rebuilds the list for that tab.
        /// </summary>
        private void TabItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var tabItem = sender as BKSubTaskTabItem;
            if (tabItem != null && !tabItem.IsSelected)
                tabItem.IsSelected = true;

        }

        public Visibility SubTask2Visibility = Visibility.Collapsed;
        public Visibility SubTask3Visibility = Visibility.Collapsed;
        public Visibility SubTask4Visibility = Visibility.Collapsed;

        private void SideBarScrollViewer_PreviewTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // Check if the touch is on the ScrollBar
                var touchPoint = e.GetTouchPoint(sv);
                var element = sv.InputHitTest(touchPoint.Position) as DependencyObject;

                // Traverse up the visual tree to find if we hit the ScrollBar
                while (element != null && element != sv)
                {
                    if (element is System.Windows.Controls.Primitives.ScrollBar)
                    {
                        // Disable panning temporarily
                        sv.PanningMode = PanningMode.None;
                        return;
                    }
                    // Visual and Visual3D parents come from the visual tree, while other elements
                    // such as content elements take their logical parent, because
                    // VisualTreeHelper.GetParent throws for non-visual objects.
                    element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(element)
                        : LogicalTreeHelper.GetParent(element);
                }

                // Re-enable panning if not on ScrollBar
                sv.PanningMode = PanningMode.VerticalFirst;
            }
        }

        private void SideBarScrollViewer_PreviewTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // Always re-enable panning on touch up
                sv.PanningMode = PanningMode.VerticalFirst;
            }
        }




    }
}
