/*
 * Code-behind of the main window. It starts MvvmCross through App.BypassInit, builds
 * MainWindowViewModel from the IoC container as its DataContext, and forwards tree, grid and
 * drag-and-drop events to that view model. Theme changes in the program settings are reapplied to
 * the window's theme mode and header brushes. A window-message hook accepts a file path sent from
 * another process through WM_COPYDATA and imports it, and side-bar touch handling turns panning
 * off on scrollbars.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using PRIROLOR.BuildingAcoustics.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;

using MvvmCross;
using MvvmCross.Localization;

using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

using static PRIROLOR.BuildingAcoustics.WPF.ViewModels.MainWindowViewModel;

namespace PRIROLOR.BuildingAcoustics.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : BKMainWindow
    {
        public static MainWindow TheMainWindow { get; set; }

		/// <summary>
		/// 0x004A is the Win32 WM_COPYDATA message, which carries a block of data from another
		/// process.
		/// </summary>
		private int WM_COPYDATA = 0x004A;
		internal MainWindowViewModel MainWindowViewModel => _viewModel;
        private readonly MainWindowViewModel _viewModel;
        private Point _mousedownPosition; // To store point of mouse press for drag drop estimation
        public MainWindow()
        {
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                     new FrameworkPropertyMetadata(
                             System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

            // Setting MainWindow before BypassInit matters: ApplicationInitialized returns early
            // while MainWindow is null. The IoC container must also be ready before IoCConstruct
            // and Resolve below.
            Application.Current.MainWindow = this; // Support Shell auto close
            ((App)Application.Current).BypassInit();

            TheMainWindow = this;

            this.InitializeComponent();
            // IoCConstruct builds the view model with its dependencies from the container; the
            // same instance is kept in _viewModel.
            this.DataContext = Mvx.IoCProvider.IoCConstruct(typeof(MainWindowViewModel));
            this._viewModel = (MainWindowViewModel)this.DataContext;


            //Set the Mode to use RenderTargetBitmap, which is required for rendering via MetafileRenderer which is use in DateiDrucken
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();


            AppName = textProvider.GetText("", "", "AppNameBuildingAcousticsPartner");
            IProgramSettings programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            // ThemeHandling runs now for the initial theme and again on each ThemeModeChanged.
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
            ThemeHandling();
        }

        private void ProgramSettings_ThemeModeChanged(object? sender, System.EventArgs e)
        {
            ThemeHandling();
        }

        private void ThemeHandling()
        {
            this.ThemeMode = _viewModel.ThemeMode;
            // The brushes are read from application resources on every call, so a theme change
            // picks up the current values; TryFindResource gives null for a missing key.
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
            var groupHeader = (BKTreeViewEmphasizedTextBlock)FindName($"GroupHeaderText");

        }

        protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
			// Hooking needs the window handle, which exists only once the source is initialized;
			// from then on the hook sees every message sent to the window.
			source!.AddHook(WndProc);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam,
							   IntPtr lParam, ref bool handled)
		{
			if (msg == WM_COPYDATA)
			{
				try
				{
					//Retrieve file
					System.Windows.Forms.Message m = System.Windows.Forms.Message.Create(hwnd, msg, wParam, lParam);
					// lParam points to a COPYDATASTRUCT. lpData is read as a null-terminated ANSI
					// string and cbData is not used, so the sender must pass the path in that
					// form.
					COPYDATASTRUCT cds = Marshal.PtrToStructure<COPYDATASTRUCT>(m.LParam);
					string filePath = Marshal.PtrToStringAnsi(cds.lpData)!;
					if (!string.IsNullOrEmpty(filePath))
					{

						// A path that does not exist is ignored without notice; an existing file
						// goes to Import2250Data.
						if (File.Exists(filePath))
							_viewModel.Import2250Data(filePath);
					}
				}
				catch (Exception ex)
				{
                    // A failure shows a warning box with the exception message instead of escaping
                    // from the message hook.
                    EnvMessageBox.Show(MainWindow.TheMainWindow,
														"Error receiving data: " + ex.Message,
														Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "Error"),
														MessageBoxButton.OK, BKMessageBoxIcons.Warning);
				}
				

			}
			// handled stays false and zero is returned for every message, so WPF keeps processing
			// WM_COPYDATA and all other messages as usual.
			return IntPtr.Zero;
		}

		/// <summary>
		/// Sequential layout lines the fields up with the native COPYDATASTRUCT, so their order
		/// must not change.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
            // Closes the splash screen shown by App.Application_Startup once the window has
            // loaded, then hands the tree control to the view model.
            BKSplashScreen.Close();
            this._viewModel.Tree = this.ProjectTreeView;
		}

		private void TreeItemMouseMove(object sender, MouseEventArgs e)
		{
			// A drag starts only after the pressed left button moves more than 10 pixels on either
			// axis from the last position seen while it was up. Moving from (100, 50) to (105, 62)
			// gives a Y difference of 12 and starts the drag.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// Get the current mouse position
				Point mousePos = e.GetPosition(ProjectTreeView);
				double diffX = mousePos.X - _mousedownPosition.X;
				double diffY = mousePos.Y - _mousedownPosition.Y;

				if (Math.Abs(diffX) > 10 || Math.Abs(diffY) > 10)
				{
					_viewModel.DoDragDrop(sender, e);
				}
			}
			else
				_mousedownPosition = e.GetPosition(ProjectTreeView);

		}

		private void ProjectTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// A node the view model selected itself (PopulateTree -> SelectTreeNode) is not set again.
			if (e.NewValue is TreeViewNode node && node != _viewModel.SelectedNode)
				_viewModel.SelectedNode = node;
		}

		private void TreeItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Tunnels from the outer items inwards, so the node under the mouse is handled last and its menu stays.
			if (sender is FrameworkElement { DataContext: TreeViewNode node })
				node.OnRightClickEvent(node);
		}

		// SelectionChanged reads the selection through the dispatcher, after the grid has handed it to SelectedMeasurements.
		private void MeasurementTable_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => _viewModel.SelectionChangedCommand.Execute(null);

		// Selection changes while the grid re-sorts (Sorting up to the grid's Sorted) are not taken as the user's.
		private void MeasurementTable_Sorting(object sender, System.Windows.Controls.DataGridSortingEventArgs e) => _viewModel.SortingCommand.Execute(null);

		private void MeasurementTable_Sorted(object sender, RoutedEventArgs e) => _viewModel.SortedCommand.Execute(null);

		private void TaskArea_DragOver(object sender, DragEventArgs e) => _viewModel.TaskAreaDragOverCommand.Execute(e);

		private void TaskArea_Drop(object sender, DragEventArgs e) => _viewModel.DropCommand.Execute(e);

        private void SideBarScrollViewer_PreviewTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            var scrollViewer = sender as System.Windows.Controls.ScrollViewer;
            if (scrollViewer != null)
            {
                // Check if the touch event originated within a scrollbar
                var element = scrollViewer.InputHitTest(e.GetTouchPoint(scrollViewer).Position) as DependencyObject;
                // Walks up from the touched element to the ScrollViewer. It uses the visual tree
                // for Visual and Visual3D elements and the logical tree otherwise, because
                // VisualTreeHelper.GetParent rejects other element types.
                while (element != null && element != scrollViewer)
                {
                    if (element is System.Windows.Controls.Primitives.ScrollBar)
                    {
                        // Disable panning if the touch is on a scrollbar
                        scrollViewer.PanningMode = System.Windows.Controls.PanningMode.None;

                        return;
                    }
                    element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(element)
                        : LogicalTreeHelper.GetParent(element);
                }
                // Enable panning otherwise
                scrollViewer.PanningMode = System.Windows.Controls.PanningMode.HorizontalFirst;
            }
        }


        private void SideBarScrollViewer_PreviewTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            var scrollViewer = sender as System.Windows.Controls.ScrollViewer;
            if (scrollViewer != null)
            {
                // Horizontal-first panning is restored after every touch, so a scrollbar touch
                // that switched it off does not affect the next one.
                scrollViewer.PanningMode = System.Windows.Controls.PanningMode.HorizontalFirst;
            }
        }
    }
}
