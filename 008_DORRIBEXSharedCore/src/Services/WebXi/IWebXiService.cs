/*
 * Declares the connection to a WebXi instrument. The app uses it to drive measurements, read
 * configuration, status and measurement data, move files and setups, and handle annotations and
 * projects. Events report parameter values, state, project and configuration changes, connection
 * quality, and connect or licence failures. A caller connects with ConnectAsync and may suspend
 * and resume the link. Measurements can be started, paused, stopped or reset through void calls or
 * through awaitable counterparts, whose showDialog flag defaults to true. Many reads come in
 * pairs, one with a cancellation token and one without.
 */
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.SharedEventArgs;
using Serilog.Core;
using System.Net.Sockets;
using System.Net.WebSockets;
using PostProcessing = DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
	public interface IWebXiService : IMvxNotifyPropertyChanged
	{
		DORRIBEXGroupedConfiguration DORRIBEXConfiguration { get; }

		DorribexInstrumentInformation DORRIBEXDeviceInformation { get; }

		bool IsMaster { get; set; }

		event EventHandler<WebXiParameterValueEventArgs> OnParameterValue;
		event EventHandler<WebXiStateChangedEventArgs> OnStateChanged;
		event EventHandler<StatusEventArgs> OnProjectChanged;
		event EventHandler<NodeEventArgs> OnConfigurationChanged;
		event EventHandler<EventArgs> OnSequencesChanged;
		event EventHandler<QualityChangedEventArgs> ConnectionQualityChanged;
		event EventHandler<StatusEventArgs> OnDORRIBEXDialogKeyEvent;
		event EventHandler OnConnected;
		event EventHandler OnDisconnected;
		event EventHandler CouldNotStartMeasuringEvent;
		event EventHandler CouldNotConnect;
		event EventHandler NoValidLicense;
		event EventHandler OnSetupModeDisconnect;



		/// <summary>
		/// Fully qualified because ConnectionQuality is both the property's name and its type, so
		/// the bare name would be ambiguous here.
		/// </summary>
		DORRIBEX.Shared.Core.Enums.ConnectionQuality ConnectionQuality { get; }

		/// <summary>
		/// Only the address is required: uniqueId, password and progressDialog default to null, and
		/// thinConnect defaults to false.
		/// </summary>
		Task<ConnectionStatus> ConnectAsync(Uri address, string? uniqueId = null, string? password = null, bool thinConnect = false, IProgressDialog progressDialog = null);
		void CancelConnect();
		Task DisconnectAsync();
		bool Connected { get; }

		public bool PartialMeasurement { get; set; }
		public DateTime LastSuspendTime { get; set; }

		/// <summary>
		/// ResumeConnection is void and ResumeConnectionAsync returns a Task; only the latter lets
		/// a caller wait until resuming has finished.
		/// </summary>
		Task SuspendConnectionAsync();
		void ResumeConnection();
		Task ResumeConnectionAsync();

		IDeviceInfo DeviceInfo { get; }

		/// <summary>
		/// These void calls cannot be awaited; use the Async variants further down when the next
		/// step depends on the instrument having changed state.
		/// </summary>
		void StartMeasurement();
		void PauseMeasurement();
		void StopMeasurement();
		void ResetMeasurement();

		/// <summary>
		/// One of four UploadFileAsync overloads: this one and the one taking fileNameOnSlm return
		/// a plain Task, while the two taking localPath and pathOnSlm return a bool.
		/// </summary>
		Task UploadFileAsync(string filePath, string annotationMetaDataFilePath, string dateStr, CancellationToken cancellationToken = default);
		Task MoveFileAsync(string filePathFrom, string filePathTo, CancellationToken cancellationToken = default);

		Task RebootAsync();

		Task StartMeasurementAsync(bool showDialog = true);

		Task PauseMeasurementAsync(bool showDialog = true);

		Task<DORRIBEXGroupedConfiguration> ReadConfigurationAsync();
		Task<Stream> GetFileStreamAsync(string path);
		Task<Stream> GetFileStreamAsync(string path, CancellationToken cancellationtoken);

		Task SetNodeValueAsync(string path, object value, CancellationToken cancellationToken = default);
		Task<MeasurementMetadata> ReadSingleMeasurementDataAsync(string measurementNodePath, CancellationToken token);
		/// <summary>
		/// Defaults: no old collection, measurement count loaded, start date DateTime.MinValue and
		/// count 25.
		/// </summary>
		Task<Tuple<bool, MvxObservableCollection<MeasurementData>>> ReadMeasurementsDatesAsync(MvxObservableCollection<MeasurementData> oldCollection = null, bool loadMeasurementCount = true, DateTime startDate = new DateTime(), int count = 25);
		Task ReadMeasurementsDataAsync(MeasurementData measurementData);
		/// <summary>
		/// The token here is a nullable CancellationToken defaulting to null, unlike the calls that
		/// default to CancellationToken.None through default; ReadStatusAsync below does the same
		/// and also has forceRefresh defaulting to false.
		/// </summary>
		Task<MeasurementData> ReadMeasurementDataFromWebXiAsync(CancellationToken? cancellationToken = null);
		/// <summary>
		/// Returns a Task despite lacking an Async suffix, as do GetAnnotationList,
		/// UploadAnnotation, DownloadAnnotationFromSlm, DeleteAnnotationOnSLM, OpenMeasurement and
		/// ProjectExist; all of these need awaiting.
		/// </summary>
		Task<bool> DeleteMeasurement(MeasurementMetadata measurementMetadata);
		Task<DorribexStatus> ReadStatusAsync(CancellationToken? cancellationToken = null, bool forceRefresh = false);

		MeasurementState State { get; }
		IEnumerable<WebXiSequence> BroadbandSequences { get; }

		IEnumerable<WebXiSequence> SpectrumSequences { get; }

		IEnumerable<WebXiSequence> InstantaneousBBSequences { get; }

		Task StopMeasurementAsync(bool showDialog = true);

		Task<bool> ResetMeasurementAsync(bool showDialog = true);

		/// <summary>
		/// download defaults to false; the overload taking a token sits further down with the other
		/// token-taking variants.
		/// </summary>
		Task<List<Annotation>> GetAnnotationList(string measurementPath, bool download = false);

		Task MatchUnAttachedAnnotationsToMeasurements(List<Annotation> annotations, bool allowFileLoaded = false);

		Task<string> LoadImageAsync(string File, string settingsfile, DateTime creationTime);

		Task<bool> UploadAnnotation(Annotation a, string dayDateTimeFolder);

		Task<List<AnnotationsFromSlmInfo>> GetAllUnAttachedAnnotationsFromSlm();
		Task<List<AnnotationsFromSlmInfo>> GetUnattachedAnnotationsFromSlmAsync(DateTime date);

		Task DownloadAnnotationFromSlm(Annotation annot, CancellationTokenSource cancellationTokenSource, bool markProjectDirty = false);

		Task<bool> DeleteAnnotationOnSLM(Annotation annot);

		Task<bool> OpenMeasurement(string datanodePath);

		string HandlePathForDeviceType(string filePath);

		Task SetNetworkPasswordAsync(string password, CancellationToken cancellationToken = default);

		/// <summary>
		/// The string? result type allows null, so callers must handle the case where no password
		/// is stored for the address.
		/// </summary>
		Task<string?> GetStoredInstrumentPasswordAsync(Uri ipAddress, CancellationToken? token = null);

        Task StoreInstrumentPasswordAsync(Uri ipAddress, string password);

		Task<DorribexInstrumentInformation> ReadDeviceInformation();

		Task StoreConnectedInstrumentAsync(Uri address);

		string StoredConnectedInstrumentID { get; }

		bool IsRebooting { get; set; }

		bool ShouldDisconnectInstruments { get; set; }

		bool SetupModeChangedFromConfig { get; set; }

		/// <summary>
		/// These two overloads report their outcome as a bool; the second also accepts a
		/// cancellation token.
		/// </summary>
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
		Task<List<Annotation>> GetAnnotationList(string measurementPath, CancellationToken token, bool download = false);
		Task<List<string>> GetAppdataNodesAsync(string nodePath, CancellationToken cancellationToken);

		Task<MeasurementMetadata> ParseMeasurementMetadataAsync(string measurementPath);

		string UserMessage { get; }

		Task MarkMeasurementArchivedAsync(string measurementPath);

		Task MarkNodeArchivedAsync(string nodePath);
		Task<bool> FlushMeasurementDataAsync(CancellationToken cancellationToken);
		Task SignalGeneratorStateAsync(bool on);

		Task UploadFileAsync(string filePath, string annotationMetaDataFilePath, string dateStr, string fileNameOnSlm, CancellationToken cancellationToken = default);

		Task<List<string>> GetChildrenNamesAsync(string Path, CancellationToken token = default);

		Task CreateLogsAsync();

		Task RemoveLogsAsync();

		Task<Annotation> GetAnnotationFromDevice(bool download, IWebXiNode annotsNode, string annotationsPath, CancellationToken cancellationToken);
		Task<Annotation> GetAnnotationFromDevice(bool download, string annotSlmPath, string annotationsPath, CancellationToken cancellationToken);

		Task UpdateBatteryInformationAsync();
		Task UpdateDiskInformationAsync();
        /// <summary>
        /// Defaults: start date DateTime.MinValue and count 2, against 25 for
        /// ReadMeasurementsDatesAsync.
        /// </summary>
        Task<Tuple<bool, List<SettingsParameter>>> GetListOfProjectsAsync(DateTime startDate = new DateTime(), int count = 2);
        public float Sensitivity { get; }

		/// <summary>
		/// setupItem is optional and may be null.
		/// </summary>
		Task<string> GetSetupAsync(CancellationToken token, ImportMetadata? setupItem = null, string fileName = "");
		/// <summary>
		/// isSetup and doAsRequest both default to true.
		/// </summary>
		Task<bool> ApplySetupAsync(string setup, CancellationToken token, bool isSetup = true, bool doAsRequest = true);
		/// <summary>
		/// Two overloads: one takes an ImportMetadata and returns a bool, the other takes a file
		/// name and a file string and returns a string.
		/// </summary>
		Task<bool> UploadSetupAsync(ImportMetadata setupItem, string fileName, CancellationToken token);
		Task<string> UploadSetupAsync(string fileName, string file, CancellationToken token);
		Task<bool> DeleteSetupAsync(ImportMetadata setupItem, CancellationToken token);

		/// <summary>
		/// project may be null, as the IProject? parameter type allows; the same holds for the two
		/// list methods that follow.
		/// </summary>
		List<ParameterConfiguration> GetBroadbandSequencesIncludingPostProcessing(IProject? project);

		List<ParameterConfiguration> GetLoggedSequencesIncludingPostProcessing(IProject? project);

		List<ParameterConfiguration> GetLoggedSpectrumSequences(IProject? project);

		void SignalNewSequences();


		Task WaitForInstrumentReadyAsync(bool showDialog = true);

		/// <summary>
		/// The type is reached through the PostProcessing alias for the post-processing models
		/// namespace.
		/// </summary>
		PostProcessing.BACalculation.SuppFunc Function { get; }


		/// <summary>
		/// Every argument has a default: token is default, doAsRequest is true, and force,
		/// functionSwitched, firstApply and applyWarmup are false, so a bare call applies with none
		/// of those options set.
		/// </summary>
		Task<bool> ApplyBASetupAsync(CancellationToken token = default, bool doAsRequest = true, bool force = false,
			bool functionSwitched = false, bool firstApply = false, bool applyWarmup = false);


		Task WaitForMeasurementStopAsync();

		bool AwaitTrigger { get; }

		public bool ShouldSetSuspendTime { get; set; }

		/// <summary>
		/// title may be null; the two SLMButtonTypes values are passed for the message's two
		/// buttons.
		/// </summary>
		Task WebXiPopUpMessage(string? title, string message, SLMButtonTypes buttonOne, SLMButtonTypes buttonTwo);

		public bool Armed { get; set; }

        /// <summary>
        /// IsFromConnect defaults to false.
        /// </summary>
        Task CheckServiceSetupLock(bool IsFromConnect = false);


		Task<bool> ProjectExist(string slmPath);

		SemaphoreSlim ResultMeasuredSemaphore { get; }


		bool RecordMeasurementAlreadyStarted { get; set; }

        Task ShowCurrentDORRIBEXDialogInformationAndButtonsAsync();

		Task<WebXiState> GetCurrentWebXiState();


    }
}
