/*
 * Code-behind for a sidebar that shows a map page in a WebView2 control and links it to a
 * MapsViewModel. Messenger messages whose sender is a MapsViewModel are turned into JavaScript
 * calls on the page: update, clear, highlight and language. Clicks and layer toggles posted back
 * by the page are parsed as JSON and run as view model commands. The shared _isMapInitialized flag
 * makes every script call a no-op until InitializeMap has navigated. InitializeMap runs again when
 * Loaded finds no core, on a browser-process crash, or on F5.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Messages;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class SidebarMapsView
    {
        /// <summary>
        /// Set by InitializeMap right after navigation starts. It is cleared to force a full
        /// re-initialization. While false, every method that runs scripts returns early.
        /// </summary>
        private bool _isMapInitialized = false;
        /// <summary>
        /// Assigned only in MapsView_DataContextChanged, so it stays null until a DataContext has
        /// been set.
        /// </summary>
        private MapsViewModel _viewModel = null!;
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Holds the three subscription tokens in a fixed order: map data, highlight, language.
        /// MvvmCross subscriptions last only while their token is referenced, so the list keeps
        /// them alive. Unloaded relies on the order, and an empty list tells Loaded to subscribe
        /// again.
        /// </summary>
        private readonly List<MvxSubscriptionToken> _tokens = [];
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Resolves the messenger and settings from the container and subscribes to the three map
        /// messages at construction. Unloaded unsubscribes them, and Loaded subscribes them again
        /// when the same instance is reloaded.
        /// </summary>
        public SidebarMapsView()
        {
            InitializeComponent();

            // Get the Messenger from DI
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            DataContextChanged += MapsView_DataContextChanged;

            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            // Handles later theme changes. The starting color scheme is set in InitializeMap.
            _programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;

            Loaded += SidebarMapsView_Loaded;
            Unloaded += SidebarMapsView_Unloaded;

            // Subscribe to update map data messages
            _tokens.Add(_messenger.Subscribe<UpdateMapDataMessage>(OnUpdateMapDataMessage));
            // Subscribe to highlight marker messages
            _tokens.Add(_messenger.Subscribe<HighlightMapDataMessage>(OnHighlightMapDataMessage));
            // Subscribe to update language texts messages
            _tokens.Add(_messenger.Subscribe<UpdateMapLanguageMessage>(OnUpdateMapLanguageMessage));
        }

        private void MapsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null DataContext (e.g. during teardown) is ignored. A direct cast, so any other
            // DataContext than a MapsViewModel throws here.
            if (DataContext is null)
                return;
            _viewModel = (MapsViewModel)DataContext;

            // Removing the handler before adding it keeps a handler from being attached twice when
            // the same view model is set again.
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        private void _viewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A project switch clears all markers from the page before new data arrives.
            if (e.PropertyName == "CurrentProject")
                ClearMapData();
        }
        private void ProgramSettings_ThemeModeChanged(object? sender, EventArgs e)
        {
            var value = _programSettings.CurrentThemeMode;
            switch (value)
            {
                case BKThemeMode.Auto:
                    // The null-conditional assignment does nothing before the core exists.
                    // InitializeMap then applies the current mode. Any other enum value leaves the
                    // scheme unchanged.
                    MapsWebView.CoreWebView2?.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
                    break;
                case BKThemeMode.Light:
                    MapsWebView.CoreWebView2?.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
                    break;
                case BKThemeMode.Dark:
                    MapsWebView.CoreWebView2?.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
                    break;
                default:
                    break;
            }
        }

        private void OnUpdateMapLanguageMessage(UpdateMapLanguageMessage message)
        {
            // The texts are serialized to a JSON array in UpdateLanguage.
            if(message.Sender is MapsViewModel)
                UpdateLanguage(message.LanguageTexts);
        }

        private void OnHighlightMapDataMessage(HighlightMapDataMessage message)
        {
            // Check if the message is from this instance
            if( message.Sender is MapsViewModel)
            {
                // Fire-and-forget: the async void method returns at its first await.
                HighlightMarkerAsync(message);
            }
        }

        private void OnUpdateMapDataMessage(UpdateMapDataMessage message)
        {
            if(message.Sender is MapsViewModel)
            {
                // When ClearMapData is true, MapData is ignored.
                if(message.ClearMapData)
                    ClearMapData();
                else
                    UpdateMapItems(message.MapData);
            }
        }

        /// <summary>
        /// Runs on every load of the same instance, so it must cope both with a first load and with
        /// a reload after Unloaded.
        /// </summary>
        private async void SidebarMapsView_Loaded(object sender, RoutedEventArgs? e)
        {
            // An empty list means Unloaded ran earlier. On the first load the constructor has
            // already subscribed, so nothing is added.
            if (_tokens.Count == 0)
            {
                _tokens.Add(_messenger.Subscribe<UpdateMapDataMessage>(OnUpdateMapDataMessage));
                _tokens.Add(_messenger.Subscribe<HighlightMapDataMessage>(OnHighlightMapDataMessage));
                _tokens.Add(_messenger.Subscribe<UpdateMapLanguageMessage>(OnUpdateMapLanguageMessage));
            }
            if (!_isMapInitialized)
            {
                await InitializeMap();
            }
            else
            {
                // Check if the map is still initialized
                if (MapsWebView.CoreWebView2 == null)
                {
                    _isMapInitialized = false;
                    await InitializeMap();
                }
                else if(string.IsNullOrEmpty(MapsWebView.CoreWebView2.Source) || MapsWebView.CoreWebView2.Source == "about:blank")
                {
                    MapsWebView.CoreWebView2.Navigate("https://maps.assets/Html/MapsWebPage.html");
                }
            }
        }

        private void SidebarMapsView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from the message
            if (_tokens.Count > 0)
            {
                // Tokens are removed by index in subscription order: 0 is map data, 1 is
                // highlight, 2 is language. Reordering the Subscribe calls breaks this mapping.
                // The list is cleared afterwards so Loaded can subscribe again.
                _messenger.Unsubscribe<UpdateMapDataMessage>(_tokens[0]);
            }
            if (_tokens.Count > 1)
            {
                _messenger.Unsubscribe<HighlightMapDataMessage>(_tokens[1]);
            }
            if(_tokens.Count > 2)
            {
                _messenger.Unsubscribe<UpdateMapLanguageMessage>(_tokens[2]);
            }
            _tokens.Clear();
        }

        /// <summary>
        /// Creates the WebView2 core and maps the virtual host to the Resources folder. It
        /// configures settings and handlers, then loads the map page. It finally waits one second
        /// before asking the view model to update language texts.
        /// </summary>
        private async Task InitializeMap()
        {
            try
            {
                // Without a runtime it returns with the flag still false, so the next Loaded tries
                // again.
                if (!WebView2RuntimeHelper.EnsureRuntimeAvailable(Window.GetWindow(this)))
                    return;

                // CreationProperties only takes effect if it is set before EnsureCoreWebView2Async
                // creates the core. The user data folder is under the temp path and named after
                // the view type, so every instance of this view shares it.
                var props = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Path.GetTempPath(), "DORRIBEX", "WebView2", nameof(SidebarMapsView))
                };
                MapsWebView.CreationProperties = props;

                // If Location is empty, resourceDir becomes the relative path "Resources".
                var assemblyDir = Path.GetDirectoryName(typeof(MapsViewModel).Assembly.Location) ?? string.Empty;
                var resourceDir = Path.Join(assemblyDir, "Resources");

                await MapsWebView.EnsureCoreWebView2Async();
                MapsWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("maps.assets", resourceDir, CoreWebView2HostResourceAccessKind.Allow);

                WebView2RuntimeHelper.DisableExternalDragAndDrop(MapsWebView);

                MapsWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                MapsWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                // A numeric cast: it relies on BKThemeMode Auto/Light/Dark sharing values with
                // Auto/Light/Dark, unlike the explicit switch in ProgramSettings_ThemeModeChanged.
                MapsWebView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)_programSettings.CurrentThemeMode;
                MapsWebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                MapsWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                MapsWebView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

                // Load the HTML map content
                MapsWebView.CoreWebView2.Navigate("https://maps.assets/Html/MapsWebPage.html");

                // Set as soon as navigation is issued, not when the page has finished loading.
                _isMapInitialized = true;

                // A fixed one-second wait before the language update. This is not a page-loaded
                // event.
                await Task.Delay(1000);
                _viewModel.UpdateLanguage();
            }
            catch (Exception ex)
            {
                // Only these three exception types propagate. Any other failure is swallowed, and
                // if it happens before the flag is set, the map stays uninitialized until the next
                // attempt.
                if (ex is OutOfMemoryException || ex is ThreadAbortException || ex is SecurityException)
                    throw;
            }
        }
        private async void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            switch (e.ProcessFailedKind)
            {
                //Web content was killed - typically by the OS to reclaim memory where our app was pushed into the background
                case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                // Only the renderer died and CoreWebView2 is still usable, so the page is reloaded
                // and the language texts are pushed again after one second.
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    if (MapsWebView?.CoreWebView2 is not null)
                    {
                        MapsWebView.CoreWebView2.Navigate("https://maps.assets/Html/MapsWebPage.html");
                        await Task.Delay(1000);
                        _viewModel?.UpdateLanguage();
                    }
                    break;

                //The browser process crashed - CoreWebView2 is now invalid and must be recreated
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // The existing core cannot be reused, so the whole setup in InitializeMap runs
                    // again.
                    _isMapInitialized = false; // force re-init
                    await InitializeMap();
                    break;
            }
        }

        /// <summary>
        /// Every popup is suppressed. Only absolute http or https URLs are opened, in the system
        /// default browser through the shell. A mailto: or relative link is dropped silently.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Prevent the window from opening
            e.Handled = true;

            // Handle the URL (e.Uri contains the URL that was requested)
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Dispatches messages from the map page. For example,
        /// {"type":"MeasClick","data":"&lt;id&gt;"} runs HandleMeasurementClick with "&lt;id&gt;".
        /// Messages from any other source URI, or of an unknown type, are ignored.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {           
            // Filter messages based on the source URI
            if (e.Source != "https://maps.assets/Html/MapsWebPage.html") return;

            // Handle the received message from JavaScript here
            var messageData = e.WebMessageAsJson;
            // WebMessageAsJson always holds valid JSON. A plain posted string arrives as a JSON
            // string, and TryGetProperty throws on it because it is not an object.
            var message = JsonSerializer.Deserialize<JsonElement>(messageData);
            if (message.TryGetProperty("type", out var typeElement) && message.TryGetProperty("data", out var dataElement))
            {
                var type = typeElement.GetString();
                string id = string.Empty;
                // For click types, data must be a JSON string, or GetString throws. LayerToggle
                // carries an object, so it is excluded here.
                if (type != "LayerToggle") id = dataElement.GetString();
                switch (type)
                {
                    case "MeasClick":
                        HandleMeasurementClick(id);
                        break;
                    case "MeasDoubleClick":
                        HandleMeasurementDoubleClick(id);
                        break;
                    case "AnnoClick":
                        HandleAnnotationClick(id);
                        break;
                    case "AnnoDoubleClick":
                        HandleAnnotationDoubleClick(id);
                        break;
                    case "LayerToggle":
                        // Reads the same "data" property as dataElement.
                        if(message.TryGetProperty("data", out var layerData))
                        {
                            HandleLayerToggle(layerData);
                        }
                        break;
                }
            }
        }

        private async void ClearMapData()
        {
            // This early return also skips calls made before initialization or after the core was
            // lost.
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null)
                return;

            await MapsWebView.CoreWebView2.ExecuteScriptAsync("clearMapData();");
        }

        /// <summary>
        /// Ids are matched as strings by comparing Id.ToString() exactly, so the page must send the
        /// same text form. A missing collection or no match does nothing.
        /// </summary>
        private void HandleMeasurementClick(string measurementId)
        {
            // Handle measurement marker click  
            // Find the matching measurement by ID  
            var measurement = _viewModel.MeasurementsAndAnnotations?.OfType<MeasurementMapPin>()
                .FirstOrDefault(m => m.Id.ToString() == measurementId);

            if (measurement != null)
            {
                // Single click on a measurement marker.
                _viewModel.MeasurementSingleClickCommand?.Execute(measurement);
            }
        }

        private void HandleMeasurementDoubleClick(string measurementId)
        {
            // Handle measurement marker double click  
            var measurement = _viewModel.MeasurementsAndAnnotations?.OfType<MeasurementMapPin>()
                .FirstOrDefault(m => m.Id.ToString() == measurementId);

            if (measurement != null)
            {
                // Double click on a measurement marker.
                _viewModel.MeasurementDoubleClickCommand?.Execute(measurement);
            }
        }

        private void HandleAnnotationClick(string annotationId)
        {
            // Handle annotation marker click 
            var annotation = _viewModel.MeasurementsAndAnnotations?.OfType<AnnotationPushPin>()
                .FirstOrDefault(a => a.Id.ToString() == annotationId);

            if (annotation != null)
            {
                // An annotation single click runs LocationClickCommand, not a measurement command.
                _viewModel.LocationClickCommand?.Execute(annotation);
            }
        }

        private void HandleAnnotationDoubleClick(string annotationId)
        {
            // Handle annotation marker double click  
            var annotation = _viewModel.MeasurementsAndAnnotations?.OfType<AnnotationPushPin>()
                .FirstOrDefault(a => a.Id.ToString() == annotationId);

            if (annotation != null)
            {
                // An annotation double click runs LocationDoubleClickCommand.
                _viewModel.LocationDoubleClickCommand?.Execute(annotation);
            }
        }

        private void HandleLayerToggle(JsonElement layerData)
        {
            // Expects data such as {"layerName":"Images","visible":true}. GetBoolean throws if
            // visible is not a JSON boolean.
            if (layerData.TryGetProperty("layerName", out var layerName) &&
                layerData.TryGetProperty("visible", out var visible))
            {
                var name = layerName.GetString();
                bool isVisible = visible.GetBoolean();

                // Map layer names to annotation types
                var annotationType = GetAnnotationTypeFromLayerName(name);
                if (annotationType.HasValue)
                {
                    // The command receives a tuple of the annotation type and the visibility flag.
                    _viewModel.HandleLayerVisibilityCommand?.Execute((annotationType.Value, isVisible));
                }
            }
        }

        /// <summary>
        /// Maps one of the four page layer names to an AnnotationType. Any other name, or null,
        /// returns null and the toggle is ignored.
        /// </summary>
        private Shared.Core.Models.AnnotationType? GetAnnotationTypeFromLayerName(string? layerName)
        {
            return layerName switch
            {
                "Images" => Shared.Core.Models.AnnotationType.Image,
                "Videos" => Shared.Core.Models.AnnotationType.Video,
                "VoiceAnnotations" => Shared.Core.Models.AnnotationType.Voice,
                "Notes" => Shared.Core.Models.AnnotationType.Note,
                _ => null
            };
        }
        /// <summary>
        /// mapPins is inserted into the script unchanged as a JavaScript literal, so it must
        /// already be valid JSON. For example, "[{...}]" becomes updateMapData([{...}],true);.
        /// </summary>
        private async void UpdateMapItems(string mapPins)
        {
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null)
                return;

            string jsonVideos = mapPins;

            // Call the JavaScript function to update the map markers  
            await MapsWebView.CoreWebView2.ExecuteScriptAsync($"updateMapData({jsonVideos},true);");
        }

        private async void UpdateLanguage(object[] texts)
        {
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null)
                return;

            // For example, the texts {"Images","Notes"} become ["Images","Notes"], which is passed
            // to the page function as an array literal.
            string jsonTexts = JsonSerializer.Serialize(texts);

            // Call the JavaScript function to update the map texts  
            await MapsWebView.CoreWebView2.ExecuteScriptAsync($"updateLanguage({jsonTexts});");
        }

        public async void HighlightMarkerAsync(HighlightMapDataMessage message)
        {
            Guid measurementOrAnnotationId = message.Id;
            // Guid.Empty means there is no marker to target, so nothing is sent.
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null || measurementOrAnnotationId == Guid.Empty)
                return;

            // Highlight the marker on the map
            string markerId = measurementOrAnnotationId.ToString();

            if (!string.IsNullOrEmpty(markerId))
            {
                // Measurement ids make the map fly to the marker. Any other id only highlights it.
                if (message.IsMeasurementId)
                    await MapsWebView.CoreWebView2.ExecuteScriptAsync($"flyToMarkerById('{markerId}');");
                else
                    await MapsWebView.CoreWebView2.ExecuteScriptAsync($"highlightMarkerById('{markerId}');");
            }
        }

        #region FOR TESTING AT DESIGN TIME
        /// <summary>
        /// F5 forces a full re-initialization, then asks the view model to resend the map data.
        /// </summary>
        private async void SidebarMapsView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                _isMapInitialized = false;
                await InitializeMap();
                _viewModel.UpdateMapData();
            }
        }
        #endregion
    }
}
