/*
 * Declares the contract for a client of an instrument reached at a Uri. It covers connecting and
 * disconnecting, starting and stopping measurements, reading and writing configuration nodes by
 * path, moving files both ways, and handling measurements, annotations, setups and sequences.
 * Callers learn of changes through the declared events and, because the interface extends
 * IMvxNotifyPropertyChanged, through property-change notifications. Many operations come in pairs,
 * one synchronous or token-free and one async or cancellable, so a caller picks the variant that
 * fits its flow. Connected, State and ConnectionQuality are read-only here, while several flags
 * can be set by any holder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.SharedEventArgs;
using ConnectionQuality = DORRIBEX.Shared.Core.Enums.ConnectionQuality;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    /// <summary>
    /// Extending IMvxNotifyPropertyChanged means every implementation exposes the MvvmCross
    /// PropertyChanged event, so views can bind directly to members of this client.
    /// </summary>
    public interface IWebxiServiceClient : IMvxNotifyPropertyChanged
    {
        /// <summary>
        /// Both are get-only, so callers cannot replace them through this interface;
        /// ReadConfigurationAsync and ReadDeviceInformation return values of the same types on
        /// demand.
        /// </summary>
        DORRIBEXGroupedConfiguration DORRIBEXConfiguration { get; }
        DorribexInstrumentInformation DORRIBEXDeviceInformation { get; }
        event EventHandler<WebXiParameterValueEventArgs> OnParameterValue;
        event EventHandler<WebXiStateChangedEventArgs> OnStateChanged;
        event EventHandler<StatusEventArgs> OnProjectChanged;
        event EventHandler<NodeEventArgs> OnConfigurationChanged;
        event EventHandler<EventArgs> OnSequencesChanged;
        event EventHandler<QualityChangedEventArgs> ConnectionQualityChanged;

        ConnectionQuality ConnectionQuality { get; }
        void ResolveServices();
        event EventHandler OnConnected;
        event EventHandler OnDisconnected;
        event EventHandler CouldNotStartMeasuringEvent;
        event EventHandler CouldNotConnect;
        event EventHandler NoValidLicense;
        event EventHandler OnTriggeredAudioRecordingChanged;
        
        /// <summary>
        /// Every argument after address is optional: uniqueId and password default to null,
        /// thinConnect to false and progressDialog to null, so ConnectAsync(address) alone is a
        /// valid call; the outcome comes back as a ConnectionStatus value.
        /// </summary>
        Task<ConnectionStatus> ConnectAsync(Uri address, string uniqueId = null, string password = null, bool thinConnect = false, IProgressDialog progressDialog = null);

        void CancelConnect();

        Task DisconnectAsync();

        bool Connected { get; }
        bool IsMaster { get; set; }
        /// <summary>
        /// Set by the measure toolbar while the instrument waits for its trigger.
        /// </summary>
        bool Armed { get; set; }

        /// <summary>
        /// Suspending can be awaited, but ResumeConnection returns void, so a caller cannot await
        /// the resumed connection through that call.
        /// </summary>
        Task SuspendConnectionAsync();

        void ResumeConnection();
        IDeviceInfo DeviceInfo { get; }

        /// <summary>
        /// These four void methods have async counterparts below; StartMeasurementAsync,
        /// StopMeasurementAsync and ResetMeasurementAsync take showDialog, which defaults to true,
        /// and only the reset variant returns a bool result.
        /// </summary>
        void StartMeasurement();

        void PauseMeasurement();

        void StopMeasurement();
        void ResetMeasurement();

        /// <summary>
        /// There are four UploadFileAsync overloads: this one and the one taking fileNameOnSlm
        /// return a plain Task, while the two taking localPath and pathOnSlm return a bool.
        /// </summary>
        Task UploadFileAsync(string filePath, string annotationMetaDataFilePath, string dateStr, CancellationToken cancellationToken = default(CancellationToken));

        Task MoveFileAsync(string filePathFrom, string filePathTo, CancellationToken cancellationToken = default(CancellationToken));
        Task RebootAsync();
        Task StartMeasurementAsync(bool showDialog = true);
        Task<DORRIBEXGroupedConfiguration> ReadConfigurationAsync();
        Task<Stream> GetFileStreamAsync(string path);
        Task<Stream> GetFileStreamAsync(string path,CancellationToken cancellationtoken);
        Task SetNodeValueAsync(string path, object value, CancellationToken cancellationToken = default(CancellationToken));
        Task<MeasurementMetadata> ReadSingleMeasurementDataAsync(string measurementNodePath, CancellationToken token);
        /// <summary>
        /// Returns a flag paired with the measurement collection; oldCollection defaults to null,
        /// startDate to default(DateTime), which is DateTime.MinValue, and count to 25.
        /// </summary>
        Task<Tuple<bool, MvxObservableCollection<MeasurementData>>> ReadMeasurementsDatesAsync(MvxObservableCollection<MeasurementData> oldCollection = null,
            bool loadMeasurementCount = true, DateTime startDate = default(DateTime), int count = 25);
        Task ReadMeasurementsDataAsync(MeasurementData measurementData);
        /// <summary>
        /// Unlike most methods here, the token is a nullable CancellationToken that defaults to
        /// null, so callers may leave it out or pass null instead of CancellationToken.None;
        /// ReadStatusAsync uses the same pattern and adds forceRefresh, which defaults to false.
        /// </summary>
        Task<MeasurementData> ReadMeasurementDataFromWebXiAsync(CancellationToken? cancellationToken = default(CancellationToken?));
        Task<long> GetMeasurementSizeAsync(string measurementPath);
        Task<bool> DeleteMeasurement(MeasurementMetadata measurementMetadata);
        Task<DorribexStatus> ReadStatusAsync(CancellationToken? cancellationToken = default(CancellationToken?), bool forceRefresh = false);
        MeasurementState State { get; }
        IEnumerable<WebXiSequence> BroadbandSequences { get; }
        IEnumerable<WebXiSequence> SpectrumSequences { get; }
        IEnumerable<WebXiSequence> SpectrumSequencesWithInstantaneous { get; }
        IEnumerable<WebXiSequence> InstantaneousBBSequences { get; }
        Task StopMeasurementAsync(bool showDialog = true);
        Task<bool> ResetMeasurementAsync(bool showDialog = true);
        /// <summary>
        /// The two GetAnnotationList overloads differ only in the token argument; download defaults
        /// to false in both.
        /// </summary>
        Task<List<Annotation>> GetAnnotationList(string measurementPath, Measurement measurement, bool download = false);
        Task MatchUnAttachedAnnotationsToMeasurements(List<Annotation> annotations, bool allowFileLoaded = false);
        Task<bool> UploadAnnotation(Annotation a, string dayDateTimeFolder);
        Task<List<AnnotationsFromSlmInfo>> GetAllUnAttachedAnnotationsFromSlm();
        Task<List<AnnotationsFromSlmInfo>> GetUnattachedAnnotationsFromSlmAsync(DateTime date);
        Task DownloadAnnotationFromSlm(Annotation annot, CancellationTokenSource cancellationTokenSource, bool markProjectDirty= false);
        Task<bool> DeleteAnnotationOnSLM(Annotation annot);
        Task<bool> OpenMeasurement(string datanodePath);
        string HandlePathForDeviceType(string filePath);
        Task SetNetworkPasswordAsync(string password, CancellationToken cancellationToken = default(CancellationToken));
        Task<string> GetStoredInstrumentPasswordAsync(Uri ipAddress, CancellationToken? token = default(CancellationToken?));
        Task StoreInstrumentPasswordAsync(Uri ipAddress, string password);
        Task<DorribexInstrumentInformation> ReadDeviceInformation();
        Task StoreConnectedInstrumentAsync(Uri address);
        string StoredConnectedInstrumentID();
        Task<bool> UploadFileAsync(string localPath, string pathOnSlm);
        Task<bool> UploadFileAsync(string localPath, string pathOnSlm, CancellationToken token);
        Task<bool> ReUploadFileAsync(string localPath, string pathOnSlm);
        Task<List<string>> GetProjectNodesAsync(string appName);
        string GetAppDataPath();
        Task<bool> DeleteAppDataFileAsync(string path);
        Task<string> FindMeasurementNodeAsync(DateTime startTime, int measNumber);
        string GetDataPath();
        Task<List<string>> GetAppdataNodesAsync(string nodePath);
        Task<bool> OpenMeasurement(string datanodePath, CancellationToken token);
        Task<string> FindMeasurementNodeAsync(DateTime startTime, int measNumber, CancellationToken token);
        Task<List<Annotation>> GetAnnotationList(string measurementPath, Measurement measurement,
            CancellationToken token, bool download = false);
         Task<List<string>> GetAppdataNodesAsync(string nodePath, CancellationToken cancellationToken);
         Task<MeasurementMetadata> ParseMeasurementMetadataAsync(string measurementPath);
         string UserMessage { get; }
         Task MarkMeasurementArchivedAsync(string measurementPath);
         Task MarkNodeArchivedAsync(string nodePath);
         Task<bool> FlushMeasurementDataAsync(CancellationToken cancellationToken);

        /// <summary>
        /// new CancellationToken() equals default(CancellationToken), a token that can never be
        /// cancelled, so leaving it out gives a call that cannot be cancelled.
        /// </summary>
        Task UploadFileAsync(string filePath, string annotationMetaDataFilePath, string dateStr, string fileNameOnSlm,
            CancellationToken cancellationToken = new CancellationToken());

        Task<List<string>> GetChildrenNamesAsync(string Path, CancellationToken token = default(CancellationToken));
        Task CreateLogsAsync();
        Task RemoveLogsAsync();
        /// <summary>
        /// The two GetAnnotationFromDevice overloads locate the annotation either by an IWebXiNode
        /// or by a path string; all their other arguments match.
        /// </summary>
        Task<Annotation> GetAnnotationFromDevice(bool download, IWebXiNode annotsNode, string annotationsPath, Measurement measurement,
            CancellationToken cancellationToken);


        Task<Annotation> GetAnnotationFromDevice(bool download, string annotSlmPath, string annotationsPath,
            Measurement measurement,
            CancellationToken cancellationToken);


        Task UpdateBatteryInformationAsync();
        Task UpdateDiskInformationAsync();
        /// <summary>
        /// Has the same flag-plus-list result shape as ReadMeasurementsDatesAsync, but count
        /// defaults to 2.
        /// </summary>
        Task<Tuple<bool, List<SettingsParameter>>> GetListOfProjectsAsync(DateTime startDate = default(DateTime), int count = 2);

        float Sensitivity { get; }
        Task<string> GetSetupAsync(CancellationToken token, ImportMetadata setupItem = null, string fileName = "");
        /// <summary>
        /// Returns a named tuple, so callers read Success and Message from the result.
        /// </summary>
        Task<(bool Success, string Message)> ApplySetupAsync(string setup, CancellationToken token);
        /// <summary>
        /// The UploadSetupAsync overloads differ in their result: the ImportMetadata version
        /// returns a bool, and the version taking two strings returns a string.
        /// </summary>
        Task<bool> UploadSetupAsync(ImportMetadata setupItem, string fileName, CancellationToken token);
        Task<string> UploadSetupAsync(string fileName, string file, CancellationToken token);
        Task<bool> DeleteSetupAsync(ImportMetadata setupItem, CancellationToken token);
        /// <summary>
        /// These methods take an IProject and return lists of ParameterConfiguration computed for
        /// that project, unlike the sequence properties above, which take no argument.
        /// </summary>
        List<ParameterConfiguration> GetBroadbandSequencesIncludingPostProcessing(IProject project);
        List<ParameterConfiguration> GetLoggedSequencesIncludingPostProcessing(IProject project);
        List<ParameterConfiguration> GetLoggedSpectrumSequences(IProject project);
        void SignalNewSequences();

        IEnumerable<WebXiSequence> WeatherSequences { get; }
        List<ParameterConfiguration> GetTotalWeatherSequences(IProject project);
        List<ParameterConfiguration> GetLoggedWeatherSequences(IProject project);

        (int rate, int bits) BandProperties { get; }
        
        IEnumerable<WeatherUnit> GetWeatherUnits();
        string GetFastBBFreqWeight();
        Task SetFastBBFreqWeightAsync(string newWeight);
        /// <summary>
        /// These flags have public setters, so any holder of the client can change them; together
        /// with IsMaster, Armed and CurrentWebXiState they form state shared between the client and
        /// its callers.
        /// </summary>
        bool ShouldDisconnectInstruments { get; set; }
        bool IsRebooting { get; set; }
        bool SetupModeChangedFromConfig { get; set; }
        bool CheckServiceSetupLock();
        Task<bool> ProjectExist(string slmPath);
        WebXiState CurrentWebXiState { get; set; }
        bool IsMetaDataActivated { get; }
        void TransferStatus(bool start = false, bool end = false);
        /// <summary>
        /// Unlike SetNodeValueAsync, which returns a plain Task, this variant returns a bool that a
        /// caller can test.
        /// </summary>
        Task<bool> CheckIfNodeExistAndSetNodeValue(string path, object value, CancellationToken cancellationToken = default(CancellationToken));
        Task StartStopTriggeredAudioRecording(bool start);
        Task ShowCurrentDORRIBEXDialogInformationAndButtonsAsync();
    }
}
