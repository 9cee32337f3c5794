/*
 * Hosts a local web map page in WebView2 and connects it in both directions to MapsViewModel.
 * Messenger messages whose sender is a MapsViewModel become script calls that clear or load pins,
 * highlight a marker or change language. JSON messages posted by the page become view-model
 * commands. Every script call is gated on _isMapInitialized, and highlighting also needs
 * _isShowing. The page can load only after the virtual host mapping to the Resources folder
 * exists.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class BigMapsView
    {
        /// <summary>
        /// Set from DataContextChanged. InitializeMap and the page-message handlers assume it was
        /// assigned before they run.
        /// </summary>
        private MapsViewModel _viewModel = null!;

        /// <summary>
        /// Set only after navigation to the map page has started. It is cleared when the browser
        /// process exits or the core is found missing on reload.
        /// </summary>
        private bool _isMapInitialized = false;
        /// <summary>
        /// Mirrors MapsViewModel.IsBigMapSelected. Highlight requests are dropped while it is
        /// false.
        /// </summary>
        private bool _isShowing = false;
        /// <summary>
        /// The position of each token matters: 0 is update, 1 is highlight, 2 is language. Unloaded
        /// unsubscribes by that order.
        /// </summary>
        private readonly List<MvxSubscriptionToken> _tokens = [];
        private readonly IMvxMessenger _messenger;
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Copied from the view model only when DataContext changes. It decides the second argument
        /// passed to updateMapData.
        /// </summary>
        bool IsEnviro;

        public BigMapsView()
        {
            InitializeComponent();
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            _programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
            DataContextChanged += MapsView_DataContextChanged;
            Loaded += BigMapsView_Loaded;
            Unloaded += BigMapsView_Unloaded;
            // Subscribing in the constructor means messages can arrive before the WebView exists.
            // Each handler's initialization check covers that case.
            _tokens.Add(_messenger.Subscribe<UpdateMapDataMessage>(OnUpdateMapDataMessage));
            _tokens.Add(_messenger.Subscribe<HighlightMapDataMessage>(OnHighlightMapDataMessage));
            _tokens.Add(_messenger.Subscribe<UpdateMapLanguageMessage>(OnUpdateMapLanguageMessage));
        }

        /// <summary>
        /// Before the core exists the null-conditional skips the assignment. InitializeMap later
        /// applies the current mode itself. Any other enum value leaves the scheme unchanged.
        /// </summary>
        private void ProgramSettings_ThemeModeChanged(object? sender, EventArgs e)
        {
            var mode = _programSettings.CurrentThemeMode;
            switch (mode)
            {
                case BKThemeMode.Light:
                    MapsWebView.CoreWebView2?.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
                    break;
                case BKThemeMode.Dark:
                    MapsWebView.CoreWebView2?.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
                    break;
                case BKThemeMode.Auto:
                    MapsWebView.CoreWebView2?.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
                    break;
            }
        }

        /// <summary>
        /// The count checks cope with a partially filled list. Clearing the list lets Loaded
        /// subscribe again when the view is shown next.
        /// </summary>
        private void BigMapsView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleanup all subscriptions when the view is unloaded
            if (_tokens.Count > 0)
            {
                _messenger.Unsubscribe<UpdateMapDataMessage>(_tokens[0]);
            }
            if (_tokens.Count > 1)
            {
                _messenger.Unsubscribe<HighlightMapDataMessage>(_tokens[1]);
            }
            if (_tokens.Count > 2)
            {
                _messenger.Unsubscribe<UpdateMapLanguageMessage>(_tokens[2]);
            }
            _tokens.Clear();
        }

        private void MapsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext == null)
                return;
            // Throws if DataContext is not a MapsViewModel. Removing the handler before adding it
            // keeps the same view model from being subscribed twice.
            _viewModel = (MapsViewModel)DataContext;
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
            IsEnviro = _viewModel.IsEnviro;
        }

        private void _viewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MapsViewModel.IsBigMapSelected))
                _isShowing = _viewModel.IsBigMapSelected;
        }

        private void OnUpdateMapLanguageMessage(UpdateMapLanguageMessage message)
        {
            // Accepts messages from any MapsViewModel instance, not only this view's.
            if (message.Sender is MapsViewModel)
                UpdateLanguage(message.LanguageTexts);
        }

        private void OnHighlightMapDataMessage(HighlightMapDataMessage message)
        {
            // Only non-measurement (annotation) ids are highlighted.
            if (message.Sender is MapsViewModel && message.IsMeasurementId is false)
                HighlightMarkerAsync(message.Id);
        }

        private void OnUpdateMapDataMessage(UpdateMapDataMessage message)
        {
            if (message.Sender is MapsViewModel)
            {
                if (message.ClearMapData)
                    ClearMapData();
                else
                    UpdateMapItems(message.MapData);
            }
        }

        /// <summary>
        /// Covers three cases. On first load the map is built. On a reload without a core, the map
        /// is built again from scratch. On a reload where the core exists but shows a blank page,
        /// the map page is loaded again.
        /// </summary>
        private async void BigMapsView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_tokens.Count == 0)
            {
                _tokens.Add(_messenger.Subscribe<UpdateMapDataMessage>(OnUpdateMapDataMessage));
                _tokens.Add(_messenger.Subscribe<HighlightMapDataMessage>(OnHighlightMapDataMessage));
                _tokens.Add(_messenger.Subscribe<UpdateMapLanguageMessage>(OnUpdateMapLanguageMessage));
            }
            if (_isMapInitialized is false)
            {
                await InitializeMap();
            }
            else
            {
                if (MapsWebView.CoreWebView2 == null)
                {
                    _isMapInitialized = false;
                    await InitializeMap();
                }
                else
                {
                    if (string.IsNullOrEmpty(MapsWebView.CoreWebView2.Source) || MapsWebView.CoreWebView2.Source == "about:blank")
                    {
                        MapsWebView.CoreWebView2.Navigate("https://maps.assets/Html/MapsWebPage.html");
                    }
                }
            }
        }

        /// <summary>
        /// If the runtime check fails nothing happens and the flag stays false. Creation properties
        /// are only set before a core exists, because they have no effect afterwards. Exceptions
        /// other than the three listed are caught and ignored, leaving the flag as it was when the
        /// exception was thrown.
        /// </summary>
        private async Task InitializeMap()
        {
            try
            {
                if (WebView2RuntimeHelper.EnsureRuntimeAvailable(Window.GetWindow(this)))
                {
                    if (MapsWebView.CoreWebView2 == null && MapsWebView.CreationProperties == null)
                    {
                        MapsWebView.CreationProperties = new CoreWebView2CreationProperties
                        {
                            UserDataFolder = WebView2RuntimeHelper.GetUserDataFolder()
                        };
                    }
                    string? assemblyDir = Path.GetDirectoryName(typeof(MapsViewModel).Assembly.Location);
                    string resourcePath = Path.Join(assemblyDir, "Resources");

                    await MapsWebView.EnsureCoreWebView2Async();

                    // This must come before Navigate, otherwise the page address cannot resolve to
                    // files in the Resources folder next to the assembly.
                    MapsWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "maps.assets", resourcePath, CoreWebView2HostResourceAccessKind.Allow);

                    WebView2RuntimeHelper.DisableExternalDragAndDrop(MapsWebView);

                    MapsWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                    MapsWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                    // A direct enum cast, so BKThemeMode's numeric values must match
                    // CoreWebView2PreferredColorScheme's.
                    MapsWebView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)_programSettings.CurrentThemeMode;

                    MapsWebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                    MapsWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                    MapsWebView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                    MapsWebView.CoreWebView2.Navigate("https://maps.assets/Html/MapsWebPage.html");

                    _isMapInitialized = true;

                    // Language texts are requested a fixed second after navigation starts, not on
                    // a navigation-completed event.
                    await Task.Delay(1000);
                    _viewModel.UpdateLanguage();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not ThreadAbortException and not System.Security.SecurityException)
            {
            }
        }

        /// <summary>
        /// After a render-process exit the existing core can still navigate, so only the page is
        /// reloaded. After a browser-process exit the whole setup runs again. Other failure kinds
        /// are ignored.
        /// </summary>
        private async void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                    if (MapsWebView?.CoreWebView2 != null)
                    {
                        MapsWebView.CoreWebView2.Navigate("https://maps.assets/Html/MapsWebPage.html");
                        await Task.Delay(1000);
                        _viewModel?.UpdateLanguage();
                    }
                    break;
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    _isMapInitialized = false;
                    await InitializeMap();
                    break;
            }
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Every new-window request is kept out of the WebView. Only absolute http or https
            // links open, in the system default browser through the shell. Anything else is
            // dropped.
            e.Handled = true;

            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
        }

        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Exact string match against the map page address. Messages from any other origin or
            // path are ignored.
            if (e.Source != "https://maps.assets/Html/MapsWebPage.html")
                return;
            var json = e.WebMessageAsJson;
            // The message must be a JSON object with a string "type". For every type except
            // LayerToggle, "data" must be a string or null, or GetString throws.
            var message = JsonSerializer.Deserialize<JsonElement>(json);

            if (message.TryGetProperty("type", out var typeElement) &&
                message.TryGetProperty("data", out var dataElement))
            {

                var messageType = typeElement.GetString();
                var data = string.Empty;
                // LayerToggle carries an object in "data" rather than a string, so GetString is
                // skipped for it.
                if (messageType != "LayerToggle")
                    data = dataElement.GetString();

                switch (messageType)
                {
                    case "MeasClick":
                        HandleMeasurementClick(data!);
                        break;
                    case "MeasDoubleClick":
                        HandleMeasurementDoubleClick(data!);
                        break;
                    case "AnnoClick":
                        HandleAnnotationClick(data!);
                        break;
                    case "AnnoDoubleClick":
                        HandleAnnotationDoubleClick(data!);
                        break;
                    case "LayerToggle":
                        if (message.TryGetProperty("data", out var layerDataElement))
                        {
                            HandleLayerToggle(layerDataElement);
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Compares the text form of each pin's Id with the received text exactly, so the page must
        /// send ids in that same form. The first match wins, and no match means no command runs.
        /// The three handlers below follow the same pattern.
        /// </summary>
        private void HandleMeasurementClick(string measurementId)
        {
            var measurement = _viewModel.MeasurementsAndAnnotations
                .OfType<MeasurementMapPin>()
                .FirstOrDefault(m => m.Id.ToString() == measurementId);

            if (measurement != null)
            {
                _viewModel.MeasurementSingleClickCommand?.Execute(measurement);
            }
        }
        private void HandleMeasurementDoubleClick(string measurementId)
        {
            var measurement = _viewModel.MeasurementsAndAnnotations
                .OfType<MeasurementMapPin>()
                .FirstOrDefault(m => m.Id.ToString() == measurementId);

            if (measurement != null)
            {
                _viewModel.MeasurementDoubleClickCommand?.Execute(measurement);
            }
        }
        private void HandleAnnotationClick(string annotationId)
        {
            var annotation = _viewModel.MeasurementsAndAnnotations
                .OfType<AnnotationPushPin>()
                .FirstOrDefault(a => a.Id.ToString() == annotationId);

            if (annotation != null)
            {
                _viewModel.LocationClickCommand?.Execute(annotation);
            }
        }
        private void HandleAnnotationDoubleClick(string annotationId)
        {
            var annotation = _viewModel.MeasurementsAndAnnotations
                .OfType<AnnotationPushPin>()
                .FirstOrDefault(a => a.Id.ToString() == annotationId);

            if (annotation != null)
            {
                _viewModel.LocationDoubleClickCommand?.Execute(annotation);
            }
        }
        /// <summary>
        /// Both properties are required, and "visible" must be a JSON boolean or GetBoolean throws.
        /// The command receives an (AnnotationType, bool) tuple.
        /// </summary>
        private void HandleLayerToggle(JsonElement layerData)
        {
            if (layerData.TryGetProperty("layerName", out var layerNameElement) &&
                layerData.TryGetProperty("visible", out var visibleElement))
            {

                var layerName = layerNameElement.GetString();
                var isVisible = visibleElement.GetBoolean();

                AnnotationType? annotationType = GetAnnotationTypeFromLayerName(layerName);
                if (annotationType.HasValue)
                {
                    _viewModel.HandleLayerVisibilityCommand?.Execute((annotationType.Value, isVisible));
                }
            }
        }
        /// <summary>
        /// For example, "Notes" maps to AnnotationType.Text. Unknown or null names return null, and
        /// HandleLayerToggle then ignores them.
        /// </summary>
        private AnnotationType? GetAnnotationTypeFromLayerName(string? layerName)
        {
            return layerName switch
            {
                "Images" => AnnotationType.Image,
                "Videos" => AnnotationType.Video,
                "VoiceAnnotations" => AnnotationType.Voice,
                "Notes" => AnnotationType.Text,
                _ => null
            };
        }

        /// <summary>
        /// Fire-and-forget: callers do not wait for the script to finish.
        /// </summary>
        private async void ClearMapData()
        {
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null)
                return;
            await MapsWebView.CoreWebView2.ExecuteScriptAsync("clearMapData();");
        }

        private async void UpdateMapItems(string mapPins)
        {
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null)
                return;
            // mapPins is inserted raw into the script, so it must already be a valid script
            // expression such as JSON. IsEnviro true sends false as the second argument, and false
            // sends true.
            if(IsEnviro)
                await MapsWebView.CoreWebView2.ExecuteScriptAsync($"updateMapData({mapPins},false);");
            else
                await MapsWebView.CoreWebView2.ExecuteScriptAsync($"updateMapData({mapPins},true);");
        }

        private async void UpdateLanguage(object[] texts)
        {
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null)
                return;

            // Serializing turns the array into a script array literal, so quotes inside the texts
            // cannot break the call.
            string jsonTexts = JsonSerializer.Serialize(texts);
            await MapsWebView.CoreWebView2.ExecuteScriptAsync($"updateLanguage({jsonTexts});");
        }

        public async void HighlightMarkerAsync(Guid annotationId)
        {
            // Skipped when the map is not ready, the id is empty or the big map is not selected.
            if (!_isMapInitialized || MapsWebView?.CoreWebView2 == null || annotationId == Guid.Empty || !_isShowing)
                return;
            string markerId = annotationId.ToString();
            if (!string.IsNullOrEmpty(markerId))
            {
                // Serializing wraps the id in quotes, producing a string literal argument for the
                // script call.
                string markerIdJson = JsonSerializer.Serialize(markerId);
                await MapsWebView.CoreWebView2.ExecuteScriptAsync($"highlightMarkerById({markerIdJson});");
            }
        }
    }
}
