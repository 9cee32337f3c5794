/*
 * Represents one measurement, either live on the master WebXi device or loaded from saved metadata
 * or a folder, and holds its broadband and spectrum buffers, markers, annotations, metadata and
 * flags describing which data kinds are present. Services are resolved from the MvvmCross IoC
 * container, some in field initializers that run before any constructor body and some inside the
 * constructors. Each constructor attaches WebXi_OnConnected to the master connection, resolves the
 * optional storage, measurement and upload services, and then initializes data. The metadata
 * constructors also subscribe to app messages and load persisted annotations. Dispose detaches the
 * handler and subscription and clears the buffers. Download progress counters and the
 * ProgressImporting event are static, so all instances share them.
 */
using PRIROLOR.Platform.Data;
using Cheesebaron.MvxPlugins.DeviceInfo;
using DevExpress.Mvvm.Native;
using FftSharp;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Xml.Linq;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;


namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        public ObservableCollection<Annotation> Annotations { get; set; } = new ObservableCollection<Annotation>();
        public ObservableCollection<Annotation> AnnotationsMetadata { get; set; } = new ObservableCollection<Annotation>();

        /// <summary>
        /// Resolved in a field initializer, so it is available before any constructor body runs,
        /// including when MeasurementFolder is read.
        /// </summary>
        protected ISaveAndLoad SaveAndLoad = Mvx.IoCProvider.Resolve<ISaveAndLoad>();
        private readonly IProjectService _projectService = Mvx.IoCProvider.Resolve<IProjectService>();
        private readonly IMvxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        private readonly ILogger _log = Mvx.IoCProvider.Resolve<ILogger>();
        private readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        private readonly IAppDetails _appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();
        private readonly IImportService _importService = Mvx.IoCProvider.Resolve<IImportService>();
        private readonly System.IDisposable? _appMessagesSubscription;

        /// <summary>
        /// Static and shared by every Measurement; each constructor reassigns it from the
        /// container, and SetupMode, Dispose and the parameterless-client Initialize overload all
        /// read the master connection from it.
        /// </summary>
        private static IMultiWebXiService _webXi;
        private ObservableDictionary<ParameterConfiguration, float> _broadbandBufferTotal;
        private ObservableDictionary<ParameterConfiguration, CPBSpectrum> _spectrumBufferTotal;

        private readonly IMeasurementService _measurementService;
        private readonly IMeasurementStorageService _storageService;
        private readonly IUploadService? _uploadService;

        public Dictionary<DateTime, int[]> LiveStatisticsCounters { get; set; } = new();
        public Dictionary<DateTime, int[]> LiveStatisticsCountersCPB { get; set; } = new();
        public List<PostProcessingParameter> LivePostProcessingParameters { get; set; } = new();
        public List<LAFTeqFunction> lAFTeqFunctions { get; set; } = new();

        public XNode Measurementchain { get; set; }
        public bool AnyTotal { get; set; }
        public bool AnyTotalSpectra { get; set; }
        public bool AnyLogged { get; set; }
        public bool AnyLoggedSpectra { get; set; }
        public bool AnyAudio { get; set; }
        public bool AnyFlac { get; set; }
        public bool AnyFastData { get; set; }
        public bool AnyFastCPBData { get; set; }
        public bool IsFrom2250 { get; set; }
        public bool IsFrom2255 { get; set; } = false;

        private bool _filesCopied = false;

        private string _nodeOnSlm;
        public string NodeOnSlm
        {
            get { return _nodeOnSlm; }
            set { SetProperty(ref _nodeOnSlm, value); }
        }

        private bool _generatedMeasurement;

        private string _measurementFolder;
        private string _measurementName;

        /// <summary>
        /// Static byte counters for the current transfer, shared across instances and combined into
        /// a percentage by UpdateProgress.
        /// </summary>
        private static long _bytesTransfered;
        private static long _bytesToTransfer;

        public bool IsLoadedFromFile;

        /// <summary>
        /// True only when total data exists and no logged data does; for example AnyTotal = true
        /// with AnyLogged and AnyLoggedSpectra false gives true, while adding AnyLogged = true
        /// gives false.
        /// </summary>
        public bool IsSingle => (AnyTotal || AnyTotalSpectra) && !AnyLogged && !AnyLoggedSpectra;

        public DateTimeOffset CreationTime { get; set; }

        public IProject Project { get; }
        public string Device { get; set; } = string.Empty;
        public long FastPeriodTimeinMs { get; set; }
        public long FastCPBPeriodTimeinMs { get; set; }
        public DataRequest ReportData { get; private set; } = new DataRequest();

        public bool IsloadedCICMeasurement { get; set; } = false;

        public string MeasurementFolder
        {
            get
            {
                // Computed lazily from Project and Id on the first read while the folder is null
                // or empty, then cached. Since Id is a fresh Guid per instance, different
                // instances get different folders unless a folder is set explicitly.
                if (string.IsNullOrEmpty(_measurementFolder)) _measurementFolder = SaveAndLoad.GetUniqueMeasurementFolder(Project, Id);
                return _measurementFolder;
            }
            set => SetProperty(ref _measurementFolder, value);
        }

        /// <summary>
        /// The localized abbreviation followed by the measurement number padded to two digits, so
        /// number 7 is written as "07" after the abbreviation.
        /// </summary>
        public string Name => $"{_textProvider.GetText("", "", "MeasurementAbbreviation")}{MeasurementNumber:00}";

        private DateTimeOffset _endDateTimeOffset = DateTimeOffset.MinValue;
        private List<AudioFile> _audioRecordsFiles = new List<AudioFile>();
        private DateTimeOffset _startDateTimeOffset = DateTimeOffset.MinValue;
        private DateTimeOffset _TPeakVibration = DateTimeOffset.MinValue;

        private SetupMode _setupModeFile = SetupMode.SLM;

        public Guid Id { get; set; } = Guid.NewGuid();


        public string MeasurementName
        {
            // Falls back to the serial number and two-digit measurement number when no name was
            // set; serial S with number 3 gives "S 03".
            get => string.IsNullOrEmpty(_measurementName) ? $"{SerialNumber} {MeasurementNumber:00}" : _measurementName;
            set => SetProperty(ref _measurementName, value);
        }

        private FreqWeight _soundFreqWeight = FreqWeight.Z;
        public FreqWeight SoundFreqWeight
        {
            get { return _soundFreqWeight; }
            set
            {
                SetProperty(ref _soundFreqWeight, value);
            }
        }

        public bool LiveMeasurementData { get; private set; }

        public Dictionary<string, string> Metadata { get; set; }

        public SetupMode SetupMode

        {
            get
            {
                // Returns NoMode without device information and for phone devices; only a device
                // whose type contains "2255" and whose firmware minor version is above 0 reports
                // its own setup mode.
                if (_webXi?.Master?.DORRIBEXDeviceInformation == null) return SetupMode.NoMode;
                if (_webXi.Master.DeviceInfo.DeviceType == DeviceType.Phone) return SetupMode.NoMode;
                var info = _webXi.Master?.DORRIBEXDeviceInformation;
                // The firmware string is parsed with System.Version, so a value that is not a
                // valid version string throws here.
                var version = info != null ? new System.Version(info.Version.Firmware) : null;
                // Firmware "2.1.0" has minor 1 and takes this branch, while "2.0.5" has minor 0
                // and yields NoMode. Reading the property in this branch also sets IsFrom2255 as a
                // side effect.
                if (info != null && info.Type.Contains("2255") && version.Minor > 0)
                {
                    IsFrom2255 = true;
                    return info.SetupMode;
                }
                else
                    return SetupMode.NoMode;
            }
        }

        public event EventHandler<DictionaryCollectionChangedEventArgs<ParameterConfiguration>> BroadbandBufferChanged;

        private bool _setupModeRetrieved = false;
        private bool _wasLogging = true;

        private short[] _fractiles;
        private bool _loaded = false;
        private Dictionary<ParameterConfiguration, List<DateTime>> _timeAxisBuffer;
        private DictionaryWithCollection<ParameterConfiguration, float> _broadbandBuffer;
        private DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> _spectrumBuffer;

        private string _serialNumber;

        /// <summary>
        /// Constructor using additional MeasurementMetadata parameters, to load a measurement from a file
        /// </summary>
        public Measurement(IProject project, MeasurementMetadata measurementMetadata = null, CancellationToken token = default, bool forceLoad = false, bool downSample = true)
        {
            _webXi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            _webXi.Master.OnConnected -= WebXi_OnConnected;
            _webXi.Master.OnConnected += WebXi_OnConnected;

            // When the master has device information, its PhoneOffset is subtracted from the local
            // clock; otherwise the local time is used unchanged. The client-taking constructor
            // always uses plain local time.
            CreationTime = DateTimeOffset.Now - (_webXi.Master.DORRIBEXDeviceInformation != null ? _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset : TimeSpan.Zero);
            Project = project;

            // False when no metadata is given; otherwise true only if the metadata's top node path
            // contains the current-measurement path of the SLM application.
            LiveMeasurementData = measurementMetadata != null && measurementMetadata.TopNodePath.Contains("/WebXi/Applications/SLM/CurrentMeasurement");

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            _appMessagesSubscription?.Dispose();
            _appMessagesSubscription = _messenger.Subscribe<AppMessages>(OnAppMessage);

            // TryResolve leaves a field null when the service is not registered, so code using
            // these services must handle null.
            Mvx.IoCProvider.TryResolve(out _storageService);
            Mvx.IoCProvider.TryResolve(out _measurementService);
            Mvx.IoCProvider.TryResolve(out _uploadService);

            // Data initialization runs before persisted unattached annotations are loaded, so
            // annotation loading sees the initialized measurement.
            Initialize(measurementMetadata, token, forceLoad, downSample: downSample);

            LoadPersistedUnAttachedAnnotations();
        }

        /// <summary>
        /// Constructor using additional MeasurementMetadata parameters, to load a measurement from a file
        /// </summary>            
        public Measurement(IWebxiServiceClient client, IProject project, MeasurementMetadata measurementMetadata = null, CancellationToken token = default, bool forceLoad = false, bool downSample = true)
        {
            _webXi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            _webXi.Master.OnConnected -= WebXi_OnConnected;
            _webXi.Master.OnConnected += WebXi_OnConnected;

            CreationTime = DateTimeOffset.Now;
            Project = project;

            LiveMeasurementData = measurementMetadata != null && measurementMetadata.TopNodePath.Contains("/WebXi/Applications/SLM/CurrentMeasurement");

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            _appMessagesSubscription?.Dispose();
            _appMessagesSubscription = _messenger.Subscribe<AppMessages>(OnAppMessage);

            Mvx.IoCProvider.TryResolve(out _storageService);
            Mvx.IoCProvider.TryResolve(out _measurementService);
            Mvx.IoCProvider.TryResolve(out _uploadService);

            // Same sequence as the project-only constructor, but data is initialized through the
            // given client instead of the master connection.
            Initialize(client, measurementMetadata, token, forceLoad, downSample: downSample);

            LoadPersistedUnAttachedAnnotations();
        }

        public Measurement(IProject project, string measurementFolder, bool init = true)
        {
            _webXi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            _webXi.Master.OnConnected -= WebXi_OnConnected;
            _webXi.Master.OnConnected += WebXi_OnConnected;

            // Setting the folder first means the MeasurementFolder getter will not generate a new
            // unique folder as long as the given value is non-empty.
            MeasurementFolder = measurementFolder;
            Project = project;

            Mvx.IoCProvider.TryResolve(out _storageService);
            Mvx.IoCProvider.TryResolve(out _measurementService);
            Mvx.IoCProvider.TryResolve(out _uploadService);

            // With init false the data is not initialized, but metadata is still loaded from the
            // folder. This constructor neither subscribes to app messages nor loads annotations.
            if (init) Initialize();
            LoadMetaData();
        }

        public Dictionary<BKTimeSpan, DateTime> TimeAxisBufferTotal { get; private set; }

        protected IMeasurementService MeasurementService => _measurementService;
        protected IMeasurementStorageService StorageService => _storageService;

        /// <summary>
        /// this can be used to add spectral analysis as logged data
        /// </summary>
        public event EventHandler<DictionaryCollectionChangedEventArgs<ParameterConfiguration>> SpectrumBufferChanged;

        public ObservableDictionary<ParameterConfiguration, float> BroadbandBufferTotal
        {
            get => _broadbandBufferTotal;
            private set => SetProperty(ref _broadbandBufferTotal, value);
        }

        public ObservableDictionary<ParameterConfiguration, CPBSpectrum> SpectrumBufferTotal
        {
            get => _spectrumBufferTotal;
            private set => SetProperty(ref _spectrumBufferTotal, value);
        }

        private long _elapsedTime;

        private int _measurementNumber;
        private Measurement _downloadedMeasurementStart;
        private List<Marker> _loadedMarkerSetup = new List<Marker>();
        private CancellationTokenSource _downloadCancellationTokenSource;

        public event EventHandler<MarkerStateChangedEventArgs> MarkerStateChanged;

        public event EventHandler<EventArgs> ClearedAllMarkersEvent;
        public List<Marker> LoadedMarkerSetup
        {
            get { return _loadedMarkerSetup; }
            set
            {
                _loadedMarkerSetup = value;
            }
        }

        public string MarkerFileName { get; set; }

        public bool Initialized { get; private set; }

        private bool _waitForDownloadDataMerge;

        public event EventHandler<(DateTimeOffset StartTime, DateTimeOffset EndTime)> NewData;

        private SemaphoreSlim _waitForDownload;
        public event EventHandler StartedLoadingMeasurementStart;
        public event EventHandler FinishedLoadingMeasurementStart;

        public static event EventHandler<ProgressEventArgs> ProgressImporting;
        public SemaphoreSlim Semaphore { get; set; }

        public void Dispose()
        {
            // The handler and message subscription are released before the buffers are cleared, so
            // no connection or app events reach this instance during teardown. The
            // null-conditional call also covers the folder constructor, which never subscribes.
            if (_webXi?.Master != null) _webXi.Master.OnConnected -= WebXi_OnConnected;
            _appMessagesSubscription?.Dispose();

            Markers = null;

            // Each buffer is cleared null-conditionally because a measurement that was never
            // initialized may not have created it.
            SpectrumBuffer?.Clear();

            SpectrumBufferTotal?.Clear();

            BroadbandBuffer?.Clear();

            BroadbandBufferTotal?.Clear();
        }

        #region Download progress

        private void ClearProgress()
        {
            // Resets the shared counters. Because they are static, this also resets the progress
            // that any other instance reports.
            _bytesToTransfer = 0;
            _bytesTransfered = 0;
        }

        public void UpdateProgress(int downsampleProgress = 0)
        {
            // The byte counters use long arithmetic, and the ratio is taken before scaling. For
            // 300 of 600 bytes: 100 * 300 / 600 = 50, halved to 25. A zero total gives 0 and
            // avoids division by zero.
            var progress = (int)(((_bytesToTransfer == 0) ? 0 : (100 * _bytesTransfered / _bytesToTransfer)) * 0.5);
            // Caps the download share at 50 even if more bytes arrive than expected, leaving the
            // upper half of the range for downsampling.
            progress = Math.Min(progress, 50);
            // The event is static, so subscribers receive progress from every instance. Continuing
            // the example, downsampleProgress 40 adds 20 for a total of 45, with Phase2 true
            // because downsampling has started.
            ProgressImporting?.Invoke(this, new ProgressEventArgs
            {
                Progress = progress + (int)(downsampleProgress * 0.5),
                Phase2 = downsampleProgress > 0
            });
        }

        #endregion

        private List<Marker> _markers;

        public void Initialize(MeasurementMetadata measurementMetadata = null, CancellationToken token = default, bool forceLoad = false, List<Marker> markers = null, bool downSample = true, bool generatedMeasurement = false)
        {
            // Forwards to the client overload using the master connection, so the project-only
            // constructor and this overload always read from the master device.
            Initialize(_webXi.Master, measurementMetadata, token, forceLoad, markers, downSample, generatedMeasurement);
        }
    }
}
