/*
 * Hosts a WebView2 report page. On first load it checks that the WebView2 runtime is available,
 * and it hands the control to the ReportViewModel whenever the data context changes. After each
 * navigation it turns off the default context menu, disables external drag-and-drop once, and dims
 * or restores the page according to the view model's IsGreyedOut flag.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using System.ComponentModel.Design;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views;

/// <summary>
/// Interaction logic for ReportView.xaml
/// </summary>
public partial class ReportView
{
    private bool _runtimeChecked;
    private bool _dragAndDropDisabled = false;

    public ReportView()
    {
        InitializeComponent(); 
        Loaded += ReportView_Loaded; 
    }

    private void ReportView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the view is re-attached to a visual tree; this flag limits
        // the runtime check to the first time.
        if (_runtimeChecked) return;
        _runtimeChecked = true;
        WebView2RuntimeHelper.EnsureRuntimeAvailable(Window.GetWindow(this));
    }

    private void BKPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Gives the view model a reference to the browser control each time a new ReportViewModel
        // arrives.
        if (DataContext is ReportViewModel model) model.WebView = WebView2;
    }

    private async void WebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        // This setting is reapplied after every navigation, while drag-and-drop below is handled
        // only once.
        WebView2?.CoreWebView2?.Settings.AreDefaultContextMenusEnabled = false;

        if(!_dragAndDropDisabled)
        {
            _dragAndDropDisabled = true;

            if (WebView2!= null)
                WebView2RuntimeHelper.DisableExternalDragAndDrop(WebView2);
        }

        if (DataContext is not ReportViewModel model) return;
        // Styling is injected into the loaded document, so it must be redone after each
        // navigation.
        if (WebView2 != null && model.IsGreyedOut)
        {
            // Greyed-out look: the page body at half opacity over a black background.
            await WebView2.ExecuteScriptAsync("document.body.style.opacity = '0.5';");
            await WebView2.ExecuteScriptAsync("document.body.style.backgroundColor = 'Black';");
        }
        else if  (WebView2 != null && !model.IsGreyedOut)
        {
            await WebView2.ExecuteScriptAsync("document.body.style.opacity = '1';");
            // For a colour string of the form #AARRGGBB, Remove(1, 2) drops the alpha pair, so
            // #FF2D2D30 becomes #2D2D30, which CSS reads as an opaque colour.
            if (model.UseWordInterop)
                await WebView2.ExecuteScriptAsync($"document.body.style.backgroundColor = '{BKThemeBrushes.PanelSecondary.ToString().Remove(1, 2)}';");
            else
                await WebView2.ExecuteScriptAsync($"document.body.style.backgroundColor = '#FFFFFF';");
        }
    }
}
