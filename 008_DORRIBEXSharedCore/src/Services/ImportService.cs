/*
 * Loads measurements and their annotations from the master instrument or from _nasService paths
 * into the current project, and packs chosen measurements from every connected instrument into a
 * password-protected project archive that is sent by mail. Loading and cancelling share one
 * CancellationTokenSource, which IsCancelled cancels or replaces. The load path builds a
 * Measurement through the virtual LoadMeasurement, makes it current, fetches annotations, strips
 * marker files through UpdateMarkersForDownloadedMeasurement, then links the measurement to its
 * instrument node and adds it to the project. Sending builds a temporary folder with project.dat
 * and one folder per measurement, compresses it and removes all temporary files afterwards. While
 * a send runs, _isSendingProject stops IsCancelled from changing the shared token.
 */
namespace DORRIBEX.Shared.Core.Services;

using Cheesebaron.MvxPlugins.DeviceInfo;
using Helpers;
using Messages;
using Microsoft.Extensions.Logging;
using Models;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using Services.Measuring;
using Services.WebXi;
using Services.WebXi.Projects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using WebXi.Configuration;
using WebXi.Measurements;
using WebXi.Projects;

public class ImportService : IImportService
{
    #region Private Member Fields

    /// <summary>
    /// Master serves single-instrument calls such as loading and annotation lists; enumerating the
    /// service visits every instrument, as the send and reset paths do.
    /// </summary>
    protected readonly IMultiWebXiService WebXiService;

    private readonly INASService _nasService;

    protected readonly IProjectService ProjectService;

    private readonly ISaveAndLoad _saveAndLoad;

    protected readonly IMvxTextProvider TextProvider;

    protected readonly IOpenMeasurementDialogService OpenMeasurementDialogService;

    private readonly IMvxMessenger _messenger;

    /// <summary>
    /// Shared by every load call and by the measurement dialog; IsCancelled = false replaces it, so
    /// tokens already handed out stay tied to the old, cancelled source.
    /// </summary>
    protected CancellationTokenSource CancellationTokenSource;

    /// <summary>
    /// Set for the whole of SendMeasurementsAsync and cleared in its finally block; while true, the
    /// IsCancelled setter does nothing.
    /// </summary>
    private bool _isSendingProject;

    #endregion

    #region Constructors

    public ImportService(IMultiWebXiService webXiService, IProjectService projectService,
        IDeviceInfo deviceInfo, INASService nasService, ISaveAndLoad saveAndLoad, IMvxTextProvider textProvider,
        IOpenMeasurementDialogService openMeasurementDialogService, IMvxMessenger messenger)
    {
        this.WebXiService = webXiService;
        _nasService = nasService;
        this._saveAndLoad = saveAndLoad;
        this.TextProvider = textProvider;
        this.ProjectService = projectService;
        this.DeviceInfo = deviceInfo;
        this.OpenMeasurementDialogService = openMeasurementDialogService;
        this._messenger = messenger;

        // On non-desktop devices an IUploadService is resolved from the container here; the
        // returned instance is not kept in a field.
        if (this.DeviceInfo.DeviceType != DeviceType.Desktop)
        {
            Mvx.IoCProvider.Resolve<IUploadService>();
        }

        this.CancellationTokenSource = new CancellationTokenSource();

        this.TaskQueue = new();
    }

    #endregion

    #region Public Properties

    public IDeviceInfo DeviceInfo { get; }

    public TaskQueue TaskQueue { get; }

    public bool HasInternetConnection => _saveAndLoad.HasInternetConnection;
    #endregion
    #region Public Methods

    #region Event handlers

    public event EventHandler MeasLoadCancelled;

    #endregion

    /// <summary>
    /// Reads the master instrument status with the shared token; the false argument is passed
    /// through unchanged.
    /// </summary>
    public async Task<DorribexStatus> ReadStatusAsync()
    {
        return await this.WebXiService.Master.ReadStatusAsync(this.CancellationTokenSource.Token, false);
    }

    /// <summary>
    /// Returns empty metadata when the instrument gives none, null when the shared token is
    /// cancelled, and otherwise the result of the metadata overload, which does the actual load.
    /// </summary>
    public async Task<MeasurementMetadata?> ReadMeasurementDataAsync(string measurementNodePath, bool broadbandOnly)
    {
        MeasurementMetadata measurementMetadata = await this.WebXiService.Master
            .ReadSingleMeasurementDataAsync(measurementNodePath, this.CancellationTokenSource.Token)
            .ConfigureAwait(true);

        // Zero ticks means the read produced no real measurement, so an empty metadata object is
        // returned and nothing is loaded.
        if (measurementMetadata.CreationTime.Ticks == 0)
        {
            return new();
        }

        // Broadband mode keeps only the first path containing "total": ["m/total.dat",
        // "m/spec.dat"] becomes ["m/total.dat"]; with no match the list is left empty and the
        // method returns without loading.
        if (broadbandOnly)
        {
            string? broadbandPath = measurementMetadata.FilePaths.Find(x => x.Contains("total"));
            measurementMetadata.FilePaths.Clear();
            if (broadbandPath == null)
            {
                return measurementMetadata;
            }

            measurementMetadata.FilePaths.Add(broadbandPath);
        }

        // Checked after the instrument read so a cancel during that await stops the load before
        // any measurement is built.
        if (this.CancellationTokenSource.IsCancellationRequested)
        {
            return null;
        }

        return await this.ReadMeasurementDataAsync(measurementMetadata);
    }

    /// <summary>
    /// Cancels the shared token, resets every instrument and then frees waiters on the
    /// measurement's semaphore.
    /// </summary>
    public async Task TokenWasCancelledAsync()
    {
        this.IsCancelled = true;
        // Captured before the await because the load path sets CurrentMeasurement to null once it
        // sees the cancelled token.
        Measurement? measurement = this.ProjectService.CurrentProject?.CurrentMeasurement;
        await this.CancelMeasurementLoadOnDorribexAsync();
        // The semaphore of the measurement that was current when the cancel started is released
        // after the instruments are reset, so anyone waiting on the load is freed only once the
        // cancel has been applied.
        measurement?.Semaphore.Release();
    }

    /// <summary>
    /// Loads the measurement into the current project, then its annotations, then links it to its
    /// instrument node; at each cancellation check CurrentMeasurement is cleared and
    /// TransferStatus(false, true) is called before returning.
    /// </summary>
    public async Task<MeasurementMetadata?> ReadMeasurementDataAsync(MeasurementMetadata measurementMetadata)
    {
        this.OpenMeasurementDialogService.SetTitle(this.TextProvider.GetText(string.Empty, string.Empty, "LoadingMeasurement"));
        // The dialog gets the shared source so its cancel button can stop the load; RemoveTokens
        // below takes it away once the measurement data step is done.
        this.OpenMeasurementDialogService.AddToken(this.CancellationTokenSource);
        Measurement? downloadedMeasurement = this.LoadMeasurement(this.WebXiService.Master, measurementMetadata);
        if (downloadedMeasurement == null)
        {
            return measurementMetadata;
        }

        DeviceType deviceType = this.DeviceInfo.DeviceType;

        // Non-desktop devices mark the measurement loaded at once instead of reading the rest of
        // its data.
        if (deviceType != DeviceType.Desktop)
        {
            //only read the necessary time data for android app
            downloadedMeasurement.Loaded = true;
        }

        // Made current before the cancel check so the cancel branch can clear it in one place.
        this.ProjectService.CurrentProject!.CurrentMeasurement = downloadedMeasurement;
        if (this.CancellationTokenSource.IsCancellationRequested)
        {
            this.ProjectService.CurrentProject.CurrentMeasurement = null;
            this.WebXiService.Master.TransferStatus(false, true);
            return measurementMetadata;
        }

        this.ProjectService.CurrentProject.CurrentMeasurement = downloadedMeasurement;

        this.OpenMeasurementDialogService.RemoveTokens();
        this.OpenMeasurementDialogService.SetTitle(this.TextProvider.GetText(string.Empty, string.Empty, "GettingAnnotationsList"));
        List<Annotation>? annotations;

        if (Uri.TryCreate(measurementMetadata.TopNodePath, UriKind.Absolute, out Uri nasFile) && nasFile.IsFile && !nasFile.AbsolutePath.StartsWith("/webxi", StringComparison.OrdinalIgnoreCase))
        {
            annotations = await _nasService
                .GetAnnotationListAsync(measurementMetadata.TopNodePath, this.CancellationTokenSource.Token,
                    deviceType == DeviceType.Desktop)
                .ConfigureAwait(false);
        }
        else
        {
            annotations = await this.WebXiService.Master
                .GetAnnotationList(measurementMetadata.TopNodePath,
                    this.ProjectService?.CurrentProject?.CurrentMeasurement,
                    this.CancellationTokenSource.Token, deviceType == DeviceType.Desktop)
                .ConfigureAwait(false);
        }

        // A cancel during the annotation request discards the load and returns null instead of the
        // metadata.
        if (this.CancellationTokenSource.IsCancellationRequested)
        {
            this.ProjectService.CurrentProject.CurrentMeasurement = null;
            this.WebXiService.Master.TransferStatus(false, true);
            return null;
        }

        // Annotations are sorted by time and markers are left out; each remaining one gets the
        // measurement's Id as ParentId before being attached.
        var sortedannotations = annotations?.OrderBy(a => a.Time).Where(a => a.Type != AnnotationType.Markers).ToList();
        sortedannotations?.ForEach(a =>
        {
            a.ParentId = downloadedMeasurement.Id;
            downloadedMeasurement.AnnotationsMetadata.Add(a);
        });

        // Receives the full list so marker files can be deleted from disk.
        this.UpdateMarkersForDownloadedMeasurement(downloadedMeasurement, annotations!);

        // Only desktop loads from an instrument mark the measurement as archived there; nasFile is
        // null when the path was not an absolute URI (a /webxi path is one on Unix, as above).
        if (deviceType == DeviceType.Desktop && this.WebXiService.Master.Connected && (nasFile == null || !nasFile.IsFile || nasFile.AbsolutePath.StartsWith("/webxi", StringComparison.OrdinalIgnoreCase)))
        {
            await this.WebXiService.Master.MarkMeasurementArchivedAsync(measurementMetadata.TopNodePath).ConfigureAwait(false);
        }

        // Every project measurement without an instrument node is looked up by start time and
        // measurement number, so the duplicate check below compares filled-in node paths.
        foreach (Measurement meas in this.ProjectService.CurrentProject.Measurements)
        {
            if (string.IsNullOrEmpty(meas.NodeOnSlm))
            {
                meas.NodeOnSlm = await this.WebXiService.Master.FindMeasurementNodeAsync(meas.StartDateTimeOffset.DateTime, meas.MeasurementNumber).ConfigureAwait(false);
            }
        }

        // download from slm has no measurementnumber.
        if (string.IsNullOrEmpty(downloadedMeasurement.NodeOnSlm))
        {
            // at this stage only measurements are downloaded from slm. measurments from projects folder always have their nodeonslm attribute set.
            downloadedMeasurement.NodeOnSlm = await this.WebXiService.Master.FindMeasurementNodeAsync(downloadedMeasurement.StartDateTimeOffset.DateTime, downloadedMeasurement.MeasurementNumber).ConfigureAwait(false);
        }

        //if desktop or measurement doesn't exist -> add;
        //else take over the id of the existing measurement.

        if (deviceType == DeviceType.Desktop || this.ProjectService.CurrentProject.Measurements.All(m => m.NodeOnSlm != measurementMetadata.TopNodePath))
        {
            this.ProjectService.CurrentProject.Measurements.Add(downloadedMeasurement);
        }
        else
        {
            Measurement? meas = this.ProjectService.CurrentProject.Measurements
                .FirstOrDefault(x => x.NodeOnSlm == measurementMetadata.TopNodePath);
            if (meas != null)
            {
                this.ProjectService.CurrentProject.CurrentMeasurement.Id = meas.Id;
            }
        }

        //measurement list is handled in vm.MeasurementListExpanded for desktops
        if (deviceType != DeviceType.Desktop)
        {
            // Non-desktop selection is replaced by a one-element list holding the new measurement.
            this.ProjectService.SelectedMeasurements = [downloadedMeasurement];
        }

        //forces ui update to get percent validity
        DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, -1, downloadedMeasurement.DataValidity);

        // Unattached project annotations become Pending when the measurement service has a result
        // or is running or paused, and Uploaded in any other state.
        var unAttachedAnnotations = this.ProjectService?.CurrentProject?.Annotations.Where(x => x.LinkState == Annotation.AnnotationState.UnAttached).ToList();

        var measService = Mvx.IoCProvider.Resolve<IMeasurementService>();

        var canAttachState = measService.MeasurementState == MeasurementState.ResultLoaded || 
            measService.MeasurementState == MeasurementState.ResultMeasured ||
            measService.MeasurementState == MeasurementState.Running || 
            measService.MeasurementState == MeasurementState.Paused;

        foreach (var item in unAttachedAnnotations)
        {
            item.Status = canAttachState ? Enums.AnnotationStatus.Pending : Enums.AnnotationStatus.Uploaded;
        }

        return measurementMetadata;
    }

    /// <summary>
    /// Returns true on empty input, a null source or cancellation, false when the master connection
    /// is temporarily lost, a measurement cannot be copied, packing fails or an exception occurs,
    /// and otherwise the mail result.
    /// </summary>
    public async Task<bool> SendMeasurementsAsync(string projectName, string password, Dictionary<string, List<ImportMetadata>> measurementfiles,
        CancellationTokenSource cancellationTokenSource)
    {
        if (measurementfiles == null || measurementfiles.Count == 0 || cancellationTokenSource == null)
        {
            return true;
        }

        if (this.WebXiService.Master.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost)
        {
            return false;
        }

        // Reset before _isSendingProject is set, because the setter ignores writes during a send;
        // this gives the send a fresh shared token.
        this.IsCancelled = false;
        this._isSendingProject = true;

        bool isEnviro = Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro;
        // A fixed temp folder is reused: any leftover from an earlier run is deleted first, and
        // the finally block deletes it again.
        string projectFolder = Path.Combine(Path.GetTempPath(), "Project");
        string CompressedFile = string.Empty;
        try
        {
            if (Directory.Exists(projectFolder))
            {
                SaveAndLoad.DeleteDirectory(projectFolder);
            }

            Directory.CreateDirectory(projectFolder);

            // Base settings written for every project: a new Id each send, the project version and
            // a round-trip ("o") local creation time.
            var settingsPararameters = new List<SettingsParameter>
                {
                    new() {Name = "Name", Value = projectName},
                    new() {Name = "Id", Value = Guid.NewGuid().ToString()},
                    new() {Name = "Version", Value = this.ProjectService.CurrentProject.Version.ToString()},
                    new()
                    {
                        Name = "CreationTime",
                        Value = DateTime.Now.ToString("o", CultureInfo.InvariantCulture)
                    },
                };
            // Enviro projects also carry marker and post-processing settings, the
            // multiproject.json next to the settings file, image names, a multi-instrument flag
            // and the serial-to-measurement map as JSON.
            if (isEnviro && this.ProjectService?.CurrentProject is Project project)
            {
                if (project.MarkerSettings != null && project.MarkerSettings.Count > 0)
                    settingsPararameters.AddRange(project.MarkerSettings);
                if (project.PostProcessingParametersSettings != null && project.PostProcessingParametersSettings.Count > 0)
                    settingsPararameters.AddRange(project.PostProcessingParametersSettings);

                if (File.Exists(Path.Combine(Path.GetDirectoryName(project.SettingsFile), "multiproject.json")))
                    File.Copy(Path.Combine(Path.GetDirectoryName(project.SettingsFile), "multiproject.json"), Path.Combine(projectFolder, "multiproject.json"));

                if (!string.IsNullOrEmpty(project.OriginalProjectImage))
                    settingsPararameters.Add(new SettingsParameter { Name = "OriginalProjectImage", Value = project.OriginalProjectImage });

                // The thumbnail is downloaded into the project folder under the SLM path for the
                // project creation time, with backslashes turned into forward slashes.
                if (!string.IsNullOrEmpty(project.ThumbnailProjectImage))
                {
                    //create dest folder to save images
                    string destinationFolder = Path.Combine(projectFolder, Project.GetSlmPath(project.CreationTime)).Replace('\\', '/');
                    if (!Directory.Exists(destinationFolder))
                        Directory.CreateDirectory(destinationFolder);

                    //copy image from slm ex. 20250424_ambiance, then image and metadata file
                    await this.DownloadImage(project.ThumbnailProjectImage, destinationFolder).ConfigureAwait(false);
                    settingsPararameters.Add(new SettingsParameter { Name = "ThumbnailProjectImage", Value = project.ThumbnailProjectImage });
                }

                // Written as "True" when more than one instrument client exists and "False"
                // otherwise.
                settingsPararameters.Add(new SettingsParameter { Name = "IsMultiInstrumentProject", Value = (this.WebXiService.Count > 1).ToString(CultureInfo.InvariantCulture) });
                settingsPararameters.Add(new SettingsParameter { Name = "IOSMeasurementNames", Value = JsonConvert.SerializeObject(measurementfiles) });
            }

            // The StreamWriter owns this stream, so disposing the writer closes the file; lines
            // end with "\n" whatever the platform.
            FileStream stream = new(Path.Combine(projectFolder, "project.dat"), FileMode.Create, FileAccess.Write);
            using (StreamWriter writer = new(stream, Encoding.UTF8))
            {
                writer.NewLine = "\n";
                XmlSerializer serializer = new(typeof(List<SettingsParameter>));
                serializer.Serialize(writer, settingsPararameters);
            }

            string measurementsFolder = Path.Combine(projectFolder, "Meas");
            Directory.CreateDirectory(measurementsFolder);
            // Instruments that are disconnected or have temporarily lost connection are skipped,
            // as are instruments whose serial number has no entry in measurementfiles.
            foreach (var client in this.WebXiService)
            {
                if (!client.Connected || client.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost)
                {
                    continue;
                }

                KeyValuePair<string, List<ImportMetadata>> meass =
                    measurementfiles.FirstOrDefault(x => x.Key == client.DORRIBEXDeviceInformation!.SerialNumber);

                if (meass.Key == null)
                {
                    continue;
                }

                foreach (ImportMetadata meas in meass.Value)
                {
                    // The measurement name is read as its number; "12" gives 12, and a non-numeric
                    // name gives 0.
                    int.TryParse(meas.Name, out int measNumber);
                    string measNodePath = await client.FindMeasurementNodeAsync(meas.CreationTime, measNumber, cancellationTokenSource.Token)
                        .ConfigureAwait(false);

                    // A measurement whose node cannot be found on the instrument is skipped rather
                    // than failing the send.
                    if (string.IsNullOrEmpty(measNodePath))
                    {
                        continue;
                    }

                    // Cancellation is checked before the copy result, so a cancel during a copy
                    // returns true even if that copy failed.
                    bool copied = await this.CopyMeasurementDataAsync(client, measurementsFolder, measNodePath, cancellationTokenSource)
                        .ConfigureAwait(false);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        return true;
                    }

                    if (!copied)
                    {
                        return false;
                    }
                }
            }

            // The archive extension is ".enp" for Enviro and ".np" otherwise; a GUID name keeps
            // each send in its own temp file.
            CompressedFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + (isEnviro ? ".enp" : ".np"));
            if (cancellationTokenSource.IsCancellationRequested)
            {
                return true;
            }

            // Compresses the project folder with the password and returns the path to mail; an
            // empty result counts as failure.
            string? pathToAzureProject = await this._saveAndLoad.PrepareProjectForTransferAsync(projectFolder, password, CompressedFile).ConfigureAwait(false);
            if (string.IsNullOrEmpty(pathToAzureProject))
            {
                return false;
            }
            if (cancellationTokenSource.IsCancellationRequested)
            {
                return true;
            }

            // The mail is labelled with the localized application name chosen by the same Enviro
            // check.
            string applicationName = TextProvider.GetText("", "", isEnviro ? "AppNameEnviroNoisePartner" : "AppNameNoisePartner");
            
            return await SendFileTo.SendMailAsync(applicationName, projectName, pathToAzureProject)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Mvx.IoCProvider.Resolve<ILogger>()
                .LogError("ImportService: SendMeasurement failed with message ex: {0}",
                    ex.ToString());
            return false;
        }
        finally
        {
            // Runs on every exit, including cancel and failure returns, so temporary files never
            // outlive the call and the IsCancelled setter works again.
            SaveAndLoad.DeleteDirectory(projectFolder);
            this._saveAndLoad.DeleteFile(CompressedFile);
            this._isSendingProject = false;
        }
    }

    /// <summary>
    /// The image path on the instrument is app data path, then the SLM path for the project
    /// creation time, then the file name; the matching metadata file is fetched from the same
    /// folder.
    /// </summary>
    private async Task DownloadImage(string imageFile, string destinationFolder)
    {
        try
        {
            string slmPath = Path.Combine(WebXiService.Master.GetAppDataPath(), Project.GetSlmPath(ProjectService.CurrentProject!.CreationTime), imageFile).Replace('\\', '/');
            await DownloadFileAsync(slmPath, Path.Combine(destinationFolder, imageFile)).ConfigureAwait(false);

            //download also meatadata file ex. 20250424_ambianceMetadata.dat
            string datFileName = Path.Combine(Path.GetDirectoryName(slmPath), Path.GetFileNameWithoutExtension(imageFile) + "Metadata.dat").Replace('\\', '/');
            await DownloadFileAsync(datFileName, Path.Combine(destinationFolder, Path.GetFileName(datFileName))).ConfigureAwait(false);          
        }
        catch (Exception)
        {
            //swallow so sending project does not fail
        }
    }

    /// <summary>
    /// Copies an instrument file to localPath in 1024-byte chunks until Read returns 0; when the
    /// instrument returns no stream, no local file is created.
    /// </summary>
    private async Task DownloadFileAsync(string sourceFile, string localPath)
    {
        //bad imagePath delivered ex: 20250603_ambiance/NoiSketch/Data/Images/ambiance_{nodes_sketchdir}.jpg
        if (sourceFile.Contains("{") || sourceFile.Contains("}"))
        {
            return;
        }

        using (var stream = await WebXiService.Master.GetFileStreamAsync(sourceFile).ConfigureAwait(false))
        {
            //check that image exists
            if (stream != null)
            {
                Byte[] buffer = new Byte[1024];
                FileStream fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                using (var writer = new BinaryWriter(fileStream))
                {
                    //download and copy image to destination folder in project
                    int noOfBytesRead;
                    do
                    {
                        noOfBytesRead = stream.Read(buffer, 0, buffer.Length);
                        if (noOfBytesRead > 0)
                            writer.Write(buffer, 0, noOfBytesRead);
                    }
                    while (noOfBytesRead > 0);
                }
            }
        }
    }

    /// <summary>
    /// Packs one measurement for sending into a new GUID-named folder under measurementsFolder, so
    /// measurements from several instruments never share a folder. Returns true for a null or
    /// cancelled source and false for lost connection, missing metadata, a failed load or any
    /// exception.
    /// </summary>
    protected async Task<bool> CopyMeasurementDataAsync(IWebxiServiceClient client, string measurementsFolder, string measurementNodePath,
        CancellationTokenSource cancellationTokenSource)
    {
        if (cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
        {
            return true;
        }

        if (client.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost)
        {
            return false;
        }

        try
        {
            MeasurementMetadata? measurementMetadata = await client.ReadSingleMeasurementDataAsync(measurementNodePath, cancellationTokenSource.Token).ConfigureAwait(true);
            // Zero ticks means the node yielded no measurement, which counts as a failed copy.
            if (measurementMetadata.CreationTime.Ticks == 0)
            {
                return false;
            }

            // forceLoad is true and useCurrent false, so the measurement is built for packing.
            Measurement? downloadedMeasurement = this.LoadMeasurement(client, measurementMetadata, true, false);
            if (downloadedMeasurement == null)
            {
                return false;
            }

            string currentMeasurementFolder = Path.Combine(measurementsFolder, Guid.NewGuid().ToString());
            string annotPath = Path.Combine(downloadedMeasurement.MeasurementFolder, "Annots");
            // The Annots folder under the measurement folder is emptied and recreated before
            // annotations are requested, so only this request's files end up there.
            SaveAndLoad.DeleteDirectory(annotPath);
            Directory.CreateDirectory(annotPath);
            if (client.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                return false;
            }

            var annotations = await client.GetAnnotationList(measurementMetadata.TopNodePath, downloadedMeasurement, cancellationTokenSource.Token, true)
                .ConfigureAwait(false);
            // With annotations present, their folder is taken from the first annotation file,
            // marker files are deleted, and the folder is copied as Annots into the new
            // measurement folder.
            if (annotations.Count > 0)
            {
                annotPath = Path.GetDirectoryName(annotations.First().File);
                this.UpdateMarkersForDownloadedMeasurement(downloadedMeasurement, annotations, true);
                SaveAndLoad.CopyDirectory(Path.Combine(currentMeasurementFolder, "Annots"), annotPath, false);
            }

            SaveAndLoad.CopyDirectory(currentMeasurementFolder, downloadedMeasurement.MeasurementFolder, true);
            return true;
        }
        catch (Exception ex)
        {
            Mvx.IoCProvider.Resolve<ILogger>()
                .LogError("ImportService: CopyMeasurementData failed with message ex: {0}",
                    ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Publishes a SaveMessage, then resets every instrument in parallel; only when all resets
    /// report success is the token cancelled, a status published and MeasLoadCancelled raised.
    /// </summary>
    public async Task CancelMeasurementLoadOnDorribexAsync()
    {
        this._messenger?.Publish(new SaveMessage(this));
        bool allResetFinished = (await Task.WhenAll(this.WebXiService.Select(async p => await p.ResetMeasurementAsync(true).ConfigureAwait(false)))).All(p => p);
        // If any reset fails, the event is not raised and the cancel state is left as the caller
        // set it.
        if (!allResetFinished)
        {
            return;
        }

        this.IsCancelled = true;
        DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
        this.MeasLoadCancelled?.Invoke(this, new EventArgs());
    }

    /// <summary>
    /// Base behaviour only deletes marker annotation files and their metadata files; a null list
    /// does nothing and the other annotations are left alone.
    /// </summary>
    protected virtual void UpdateMarkersForDownloadedMeasurement(
        Measurement meas,
        List<Annotation> annotations,
        bool saveForSharing = false)
    {
        if (annotations == null)
        {
            return;
        }

        List<Annotation>? annotationsMarker = annotations?.Where(a => a.Type == AnnotationType.Markers).ToList();
        // Marker annotation files and their matching Metadata.dat are deleted; for a.peltavel file
        // "x.peltavel" the metadata file is "xMetadata.dat".
        foreach (var annot in annotationsMarker)
        {
            File.Delete(annot.File);
            var metadatFile = annot.File.Replace(".peltavel", "Metadata.dat");
            if (File.Exists(metadatFile))
                File.Delete(metadatFile);
        }
    }

    /// <summary>
    /// Fetches one unattached annotation's file either through _nasService or from the master
    /// instrument, passing markProjectDirty on to either path.
    /// </summary>
    public async Task ReadUnattachedAnnotationsAsync(Annotation annot, CancellationTokenSource cancellationTokenSource, bool markProjectDirty)
    {
        // An empty ValueOnDORRIBEX is routed to network storage, which requires the file to exist
        // there.
        var isNas = string.IsNullOrEmpty(annot.ValueOnDORRIBEX) || (Uri.TryCreate(Path.GetDirectoryName(annot.ValueOnDORRIBEX), UriKind.Absolute, out Uri nasFile) && nasFile.IsFile && !nasFile.AbsolutePath.StartsWith("/webxi", StringComparison.OrdinalIgnoreCase));
        if (isNas)
        {
            //requires that annot.ValueOnDORRIBEX exists if not will throw IOException
            await _nasService.CopyAnnotationFileFromNasAsync(annot, markProjectDirty).ConfigureAwait(false);
        }
        else
        {
            await this.WebXiService.Master.DownloadAnnotationFromSlm(
                    annot,
                    cancellationTokenSource,
                    markProjectDirty)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the Measurement with the shared token so a cancel also reaches its loading; forceLoad
    /// and useCurrent are passed to the constructor unchanged.
    /// </summary>
    protected virtual Measurement? LoadMeasurement(IWebxiServiceClient client, MeasurementMetadata measurementMetadata, bool forceLoad = false, bool useCurrent = true)
    {
        Measurement measurement = new Measurement(client, this.ProjectService!.CurrentProject!, measurementMetadata, this.CancellationTokenSource.Token, forceLoad, useCurrent);

        // MeasurementNumber is copied from the metadata whenever metadata is given.
        if (measurementMetadata != null)
        {
            measurement.MeasurementNumber = measurementMetadata.MeasurementNumber;
        }

        return measurement;
    }

    /// <summary>
    /// Appends every annotation of the node, markers included, to the current measurement in time
    /// order; the method returns true once they are added.
    /// </summary>
    public async Task<bool> ReadAnnotationsAsync(string measurementNodePath)
    {
        DeviceType deviceType = this.DeviceInfo.DeviceType;
        List<Annotation>? annotations = await this.WebXiService.Master.GetAnnotationList(measurementNodePath, this.ProjectService?.CurrentProject?.CurrentMeasurement,
                deviceType == DeviceType.Desktop)
            .ConfigureAwait(false);

        List<Annotation>? sortedDatesAttached = annotations.OrderBy(x => x.Time).ToList();
        foreach (var attachedAnnots in sortedDatesAttached)
        {
            this.ProjectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata?.Add(attachedAnnots);
        }

        return true;
    }

    /// <summary>
    /// Asks the master to read measurement data with the shared token; the data it reads is not
    /// returned from here.
    /// </summary>
    public async Task<MeasurementMetadata> ReadMeasurementDataFromWebXiAsync()
    {
        await this.WebXiService.Master.ReadMeasurementDataFromWebXiAsync(this.CancellationTokenSource.Token)
            .ConfigureAwait(true);

        return null;
    }

    /// <summary>
    /// Reading reports whether the shared token is cancelled; writing true cancels it and writing
    /// false swaps in a new source, and both are ignored during a send.
    /// </summary>
    public bool IsCancelled
    {
        get => this.CancellationTokenSource.IsCancellationRequested;
        set
        {
            if (this._isSendingProject)
            {
                return;
            }

            if (value)
            {
                this.CancellationTokenSource.Cancel();
            }
            else
            {
                this.CancellationTokenSource = new CancellationTokenSource();
            }
        }
    }

    #endregion
}
