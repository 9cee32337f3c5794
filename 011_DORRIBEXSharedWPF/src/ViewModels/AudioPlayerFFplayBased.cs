using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using MvvmCross.Commands;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Helpers;
using MvvmCross.ViewModels;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Threading;
using System.Windows;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using CSCore.CoreAudioAPI;
using System.Windows.Threading;
using DORRIBEX.Shared.WPF.Models;
using NAudio.Wave;

namespace DORRIBEX.Shared.WPF.ViewModels;

[LocalInfoClass("Audio Player")]
public class AudioPlayerFFplayBased : ViewModelBase, IDisposable
{
    #region Fields

    private readonly TimeSpan _updateRate = new(0, 0, 0, 0, 100);
    private VolumeMixerController _volumeMixerController = new();

    private string _audioPath;
    private double _volume = 0.5;
    private TimeSpan _playTime;
    private float _playbackSpeed = 1f;
    private bool _ranToCompletion;
    private double _unMutedVolume = 0.5;
    private ICommand _playStopSoundCommand;

    private bool _isPlaying;
    private bool _containsAudio;
    private Process _process;
    private Timer _updateCursor;
    private DigitalGainEntry _digitalGain;
    private ICommand _muteCommand;
    private bool _loop;

    #endregion Fields

    public virtual bool LoadProfileSound(string path)
    {
        // Reapplies the remembered volume to any running process; the mute flag is true when the
        // shown volume differs from the unmuted one.
        _volumeMixerController.SetVolume((float)_unMutedVolume, _unMutedVolume != _volume, _process? .Id ?? -1);
        RanToCompletion = false;
        if (File.Exists(path))
        {
            _audioPath = path;
            return true;
        }
        else
        {
            _audioPath = null;
            return false;
        }
    }

    #region Properties

    public TimeSpan PlayTime
    {
        get => _playTime;
        set
        {
            // Small forward steps under the 100 ms update rate are dropped to limit change
            // notifications; backward jumps and larger steps always apply.
            if (value > _playTime && value - _playTime < _updateRate) return;
            SetProperty(ref _playTime, value);
        }
    }

    public bool RanToCompletion
    {
        get => _ranToCompletion;
        set => SetProperty(ref _ranToCompletion, value);
    }

    private void StopPlayer()
    {
        // Stop duration tracking
        _updateCursor?.Dispose();
        _updateCursor = null;

        // Stop FFplay process
        if (_process != null && !_process.HasExited)
        {
            _process.Exited -= Process_Exited;
            _process?.Kill();
        }
        _process = null;
        IsPlaying = false;
    }



    public ICommand PlayStopSoundCommand
        { get => _playStopSoundCommand ??= new MvxCommand(PlayStopNAudio); set => _playStopSoundCommand = value; }

    public bool ContainsAudio
    {
        get => _containsAudio;
        set => SetProperty(ref _containsAudio, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetProperty(ref _isPlaying, value);
    }

    public double Volume
    {
        get => _volume;
        set
        {
            SetProperty(ref _volume, value);
            _unMutedVolume = value;
            _volumeMixerController.SetVolume((float)_unMutedVolume, _unMutedVolume != _volume, _process? .Id ?? -1);
        }
    }

    public bool IsPlayerNull()
    {
        return _process == null;
    }

    private static string PathToFFplay => ExternalAudioTools.FFplayPath;
    private static string PathToFFmpeg => ExternalAudioTools.FFmpegPath;

    #endregion Properties

    #region Private Methods

    public virtual void PlayStopNAudio()
    {
        if (!IsPlaying)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.UserBehaviour, "StartingAudioPlayback"));
            StartPlayer();
        }
    }

    public void SetStartTime(TimeSpan startTime)
    {
        _playTime = startTime;
    }

    public void StartPlayer()
    {
        // Kill any existing process first
        _process?.Kill();

        // Check if FFplay is available
        if (!ExternalAudioTools.EnsureFFplay())
        {
            // No audio device - use timer-only mode
            StartSilentPlayer();
            return;
        }

        _process = new Process();
        _process.StartInfo.FileName = PathToFFplay;

        // Seconds and milliseconds are joined by hand, padded to three digits, so 5 s 7 ms becomes "5.007".
        string duration = $"{(long)PlayTime.TotalSeconds}.{PlayTime.Milliseconds:D3}";

        // Negative gain uses a compressor curve instead of a volume filter; zero or positive gain
        // is applied as dB through the volume filter.
        var FFPlayParameters = DigitalGain.DigitalGain < 0
            ? $"-af {'"'}compand=attacks=0.3:decays=0.8:points=-300/-250|-64/-14|0/0, atempo = {PlaybackSpeed}{'"'} -autoexit {'"'}{_audioPath}{'"'} -nodisp -ss {duration}"
            : $"-af {'"'}atempo = {PlaybackSpeed}, volume ={DigitalGain.DigitalGain}dB{'"'} -autoexit {'"'}{_audioPath}{'"'} -nodisp -ss {duration}";

        // At normal speed the atempo filter is left out of the chain.
        if (PlaybackSpeed == "1")
            FFPlayParameters = DigitalGain.DigitalGain < 0
            ? $"-af {'"'}compand=attacks=0.3:decays=0.8:points=-300/-250|-64/-14|0/0 {'"'} -autoexit {'"'}{_audioPath}{'"'} -nodisp -ss {duration}"
            : $"-af {'"'}volume ={DigitalGain.DigitalGain}dB{'"'} -autoexit {'"'}{_audioPath}{'"'} -nodisp -ss {duration}";

        _process.StartInfo.Arguments = FFPlayParameters;
        _process.StartInfo.UseShellExecute = false;
        _process.StartInfo.CreateNoWindow = true;

        // Only use directsound when WebSockets are NOT supported (ExperTool mode)
        // This allows volume control in the MixerPad. WASAPI (default) doesn't appear
        // in the Windows Volume Mixer in newer Windows versions, but DirectSound does.
        // Without WebSockets, there's no sync issue between browser and desktop.
        if (!Mvx.IoCProvider.Resolve<IAppDetails>().WebSocketsSupported &&
            !_process.StartInfo.EnvironmentVariables.ContainsKey("SDL_AUDIODRIVER"))
            _process.StartInfo.EnvironmentVariables.Add("SDL_AUDIODRIVER", "directsound");

        _process.EnableRaisingEvents = true;
        // Exit is subscribed before Start so a very short playback still raises the completion
        // event.
        _process.Exited += Process_Exited;
        _process.Start();
        IsPlaying = true;

        // Start a timer to track playback time (approximately)
        DateTime? _audioPlayStartTime = DateTime.MinValue;
        var _playTimeInitialValue = PlayTime;
        _updateCursor = new Timer(_ =>
        {
            // Until the start time is set, each tick retries the volume call and returns without
            // moving the cursor.
            if (_audioPlayStartTime == DateTime.MinValue)
            {
                int pid = -1;
                try
                {
                    pid = _process?.Id ?? -1;
                }
                catch (InvalidOperationException) { pid = -1; }
                if (pid != -1)
                {
                    if (_volumeMixerController.SetVolume((float)_unMutedVolume, _unMutedVolume != _volume, _process?.Id ?? -1))
                        _audioPlayStartTime = DateTime.Now;
                    else
                        return;
                }
                else
                    return;
            }
            // The clock starts only once the mixer volume has been applied to the live process, so
            // time spent before the process is visible is not counted; elapsed wall time is scaled
            // by speed, e.g. 4 s at 1.5x from 10 s gives 16 s.
            PlayTime = TimeSpan.FromSeconds(_playbackSpeed * (DateTime.Now - (DateTime)_audioPlayStartTime).TotalSeconds) + _playTimeInitialValue;
        }, null, 100, 100);
    }

    /// <summary>
    /// Starts a "silent" player that only tracks time without actual audio playback.
    /// Used when no audio output device is available (e.g., server without sound card).
    /// </summary>
    private void StartSilentPlayer()
    {
        _process = null;
        IsPlaying = true;

        // Get duration to handle auto-stop
        var duration = GetAudioDuration();

        // Start a timer to track playback time
        DateTime startTime = DateTime.Now;
        TimeSpan playTimeInitialValue = PlayTime;

        Timer timer = null;
        timer = new Timer(state =>
        {
            // Ignore callbacks from a stale timer (e.g. one that was replaced by StopPlayer/StartPlayer)
            if (!ReferenceEquals(_updateCursor, timer)) return;

            var currentPlaybackTime = TimeSpan.FromSeconds(_playbackSpeed * (DateTime.Now - startTime).TotalSeconds) + playTimeInitialValue;

            // Auto-stop when playback reaches the end (matches real FFplay behavior)
            if (duration.HasValue && currentPlaybackTime >= duration.Value)
            {
                StopPlayer();
                RanToCompletion = true;
            }
            else
            {
                PlayTime = currentPlaybackTime;
            }
        }, null, Timeout.Infinite, Timeout.Infinite);
        // The timer is created stopped and only started after it is stored, so the first tick sees
        // itself as current.
        _updateCursor = timer;
        timer.Change(100, 100);
    }

    /// <summary>
    /// Gets the duration of the currently loaded audio file using TagLib.
    /// Used by the silent player to know when playback has reached the end.
    /// </summary>
    private TimeSpan? GetAudioDuration()
    {
        try
        {
            using var fileHandle = TagLib.File.Create(_audioPath);
            return fileHandle.Properties.Duration;
        }
        catch (Exception)
        {
            // Any read failure yields null, which disables auto-stop.
            return null;
        }
    }

    /// <summary>
    /// Handles FFplay process exit (for natural end of playback).
    /// </summary>
    private void Process_Exited(object sender, EventArgs e)
    {
        // When FFplay exits naturally (end of file), mark playback as complete
        StopPlayer();
        RanToCompletion = true;
    }

    public virtual DigitalGainEntry DigitalGain
    {
        get => _digitalGain;
        set
        {
            // Null is ignored so the player always has a gain entry.
            if (value == null) return;
            SetProperty(ref _digitalGain, value);
            // Restart player with new digital gain
            if (IsPlaying)
            {
                StopPlayer();
                StartPlayer();
            }
        }
    }

    public virtual string PlaybackSpeed
    {
        get => _playbackSpeed.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (value == null) return;
            string v = value.Replace("x", "");
            // A plain number is parsed directly with the invariant culture.
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
            {
                // Parse "x0.5" or "0.5x" format
                int pos = v.IndexOfAny("0123456789".ToCharArray());
                speed = (float)Convert.ToDouble(v.Substring(pos), CultureInfo.InvariantCulture);
            }
            SetProperty(ref _playbackSpeed, speed);
            // Restart player with new speed
            if (IsPlaying)
            {
                StopPlayer();
                StartPlayer();
            }
        }
    }

    #endregion Private Methods

    #region Mute

    public ICommand MuteCommand
        { get => _muteCommand ??= new MvxCommand(Mute);}

    public void Mute()
    {
        // Mute sets the backing field only, so the unmuted volume is kept for the next toggle.
        if (Math.Abs(Volume) > 0.0000001)
        {
            _volume = 0;
            RaisePropertyChanged("Volume");
        }
        else
        {
            Volume = _unMutedVolume;
        }
        _volumeMixerController.SetVolume((float)_unMutedVolume, _unMutedVolume != _volume, _process? .Id ?? -1);
    }

    #endregion

    #region IDisposable
    public void Dispose()
    {
        // Stop any working thread
        StopPlayer();
        // Update UI Button if Player is stopped
        IsPlaying = false;
    }
    #endregion IDisposable

    #region looping
    public bool Loop
    {
        get => _loop;
        set => SetProperty(ref _loop, value);
    }

    #endregion looping

    #region FFMpeg Based Methods

    private bool _digitalGainControl = true;
    public bool DigitalGainControl
    {
        get => _digitalGainControl;
        set => SetProperty(ref _digitalGainControl, value);
    }

    public bool GenerateAudioFilesFromMarker(string[] baseMeasurementFiles, string ouputFolder, Marker SelectedMarker, IProgressService progressReporter)
    {
        if (!ExternalAudioTools.IsFFmpegAvailable) return false;
        var returnValue = false;
        var audioFiles = baseMeasurementFiles.Where(x => x.EndsWith(".mp3") || x.EndsWith(".flac") || x.EndsWith(".wav"));
        
        List<string> filesToFilter = new List<string>();
        
        foreach (var filePath in audioFiles)
        {
            // Validate filename starts with valid timestamp
            // Format: yyyy_MM_dd_HH_mm_ss (19 chars)
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            // A name shorter than the 19 timestamp characters is taken whole and fails the parse below.
            string fileNameSubstring = fileName.Substring(0, Math.Min(fileName.Length, "yyyy_MM_dd_HH_mm_ss".Length));
            
            DateTime parsedFileStartDateTime;
            if (!DateTime.TryParseExact(fileNameSubstring, "yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedFileStartDateTime))
            {
                // Invalid filename - skip this file
                continue;
            }

            // Skip files that start after the marker ends
            if (parsedFileStartDateTime >= SelectedMarker.EndTime)
            {
                continue;
            }

            // Read metadata and validate file contains marker time interval
            var audioFile = TagLib.File.Create(filePath);
            // Files ending at or before the marker start hold none of the span.
            if (parsedFileStartDateTime.AddSeconds(audioFile.Properties.Duration.TotalSeconds) <= SelectedMarker.StartTime)
            {
                continue;
            }

            //throw away audio bits that are less than a second, so we avoid branching recordings
            if ((parsedFileStartDateTime.AddSeconds(audioFile.Properties.Duration.TotalSeconds).Ticks) - SelectedMarker.StartTime.Ticks < new DateTime().AddSeconds(1).Ticks)
            {
                continue;
            }

            filesToFilter.Add(filePath);
        }
        
        var i = 0.0;
        //reading each audio file separatly to avoid reading to much data into memory 
        foreach (var file in filesToFilter)
        {
            // Validate filename starts with valid timestamp
            // Format: yyyy_MM_dd_HH_mm_ss (19 chars)
            string fileName = Path.GetFileNameWithoutExtension(file);
            string fileNameSubstring = fileName.Substring(0, "yyyy_MM_dd_HH_mm_ss".Length);
            
            DateTime parsedFileStartDateTime;
            if (!DateTime.TryParseExact(fileNameSubstring, "yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedFileStartDateTime))
            {
                // Invalid filename - skip this file
                continue;
            }

            // Read metadata
            var audioFile = TagLib.File.Create(file);
            
            // Calculate marker bounds within this file
            var markerStartInFile = parsedFileStartDateTime < SelectedMarker.StartTime ? SelectedMarker.StartTime : parsedFileStartDateTime;
            // Offsets are rounded to whole seconds, e.g. a file from 10:00:00 and a marker from
            // 10:00:02.6 give an offset of 3.
            var startTimeOffsetInSeconds = parsedFileStartDateTime < SelectedMarker.StartTime
                ? Convert.ToInt32(SelectedMarker.StartTime.Subtract(parsedFileStartDateTime).TotalSeconds)
                : 0;
            // Int32.MinValue means the file ends before the marker, so the cut runs to the end of
            // the file.
            var durationInSeconds = parsedFileStartDateTime.AddSeconds(Math.Floor(audioFile.Properties.Duration.TotalSeconds)) > SelectedMarker.EndTime
                ? Convert.ToInt32(SelectedMarker.EndTime.Subtract(parsedFileStartDateTime).TotalSeconds) - startTimeOffsetInSeconds
                : Int32.MinValue;

            // Generate output filename
            var fileType = file.Split(".").Last();
            var newAudioFilePath = "";

            // The output is named after the start of the cut, not the source file.
            newAudioFilePath = ouputFolder + "\\" + markerStartInFile.ToString("yyyy_MM_dd_HH_mm_ss") + "." + fileType;

            // Extract audio segment using FFmpeg
            returnValue = CopyAudioFileInterval(file, newAudioFilePath, startTimeOffsetInSeconds, durationInSeconds, audioFile.Properties.AudioChannels) || returnValue;

            // Copy analytics file if it exists
            var audioFilePath = baseMeasurementFiles.FirstOrDefault(x => x == file.Replace(".Part2."+fileType, "") && file.Contains(".Part2."));
            // Fallback: derive analytics path from the audio file path
            audioFilePath ??= Path.Combine(Path.GetDirectoryName(baseMeasurementFiles[0]), Path.GetFileName(file)) + ".peltavel";
            if (File.Exists(audioFilePath))
                File.Copy(audioFilePath, newAudioFilePath + ".peltavel", true);

            // On cancel the method returns true at once, leaving files already written in place.
            if (progressReporter.IsCancelling)
                return true;

            i++;
            // Progress is the share of processed files, e.g. 2 of 8 reports 25.
            progressReporter.Report(Convert.ToInt32(i / filesToFilter.Count * 100), ProgressDialogType.Save);
        }
        return returnValue;
    }

    private bool CopyAudioFileInterval(string oldAudioFile, string newAudioFile, int startTime, int duration, int nChannels)
    {
        // 24-bit WAV files are not extracted
        if (oldAudioFile.EndsWith(".wav") && File.Exists(oldAudioFile) && !oldAudioFile.Contains("flac"))
        {
            using var wavReader = new NAudio.Wave.WaveFileReader(oldAudioFile);
            // A 24-bit source is reported as true and no file is written.
            if (wavReader.WaveFormat.BitsPerSample == 24)
                return true;
        }

        // Build FFmpeg command for audio extraction
        string audioFlags = "-i \"" + oldAudioFile + "\"";

        if (startTime != 0)
            audioFlags += $" -ss {startTime}";
        if (duration != Int32.MinValue)
            audioFlags += $" -t {duration}";

        // With neither a start nor an end the stream is copied without re-encoding; any cut
        // re-encodes.
        if (startTime == 0 && duration == Int32.MinValue)
            audioFlags = audioFlags + " -c copy \"" + newAudioFile + "\"";
        else
            audioFlags = audioFlags + " \"" + newAudioFile + "\"";

        // Start FFmpeg process
        var proc_startInfo = new ProcessStartInfo(PathToFFmpeg);
        proc_startInfo.RedirectStandardInput = false;
        proc_startInfo.RedirectStandardOutput = true;
        proc_startInfo.RedirectStandardError = true;
        proc_startInfo.UseShellExecute = false;
        proc_startInfo.CreateNoWindow = true;
        proc_startInfo.Arguments = audioFlags;

        var ffmpegProcess = new Process();
        ffmpegProcess.StartInfo = proc_startInfo;
        // The streams are read asynchronously so a full output pipe does not block the wait below.
        ffmpegProcess.Start();

        ffmpegProcess.OutputDataReceived += (sender, e) =>
        {
        };

        ffmpegProcess.ErrorDataReceived += (sender, e) =>
        {
        };

        ffmpegProcess.BeginOutputReadLine();
        ffmpegProcess.BeginErrorReadLine();

        ffmpegProcess.WaitForExit();
        ffmpegProcess.Dispose();

        // FFmpeg does not keep the bkdk chunk, so copy it into the extracted file
        if (oldAudioFile.EndsWith(".wav") && File.Exists(newAudioFile) && !oldAudioFile.Contains("flac"))
        {
            using var originalWavReader = new NAudio.Wave.WaveFileReader(oldAudioFile);
            // The chunk is read from the source and written into the new file after FFmpeg has
            // finished.
            var bkdk = BkdkDescriptor.ReadChunk(originalWavReader, nChannels);
            if (bkdk is not null)
            {
                FlacToWavConverter.AddBkDkChunk(newAudioFile, bkdk);
            }
        }

        return false;
    }

    public List<AudioFile> MergeAudioFilesForExport(IEnumerable<AudioFile> audioFiles, string destinationPath)
    {
        var mergedFiles = new List<AudioFile>();

        if (!ExternalAudioTools.IsFFmpegAvailable)
            return mergedFiles; // Fall back to original files if FFmpeg is not installed

        // Group files by format for proper merging
        var mp3Files = audioFiles.Where(x => x.FileName.EndsWith(".mp3"));
        var wavFiles = audioFiles.Where(x => x.FileName.EndsWith(".wav"));

        // Merge each format group separately using FFmpeg
        mergedFiles.AddRange(MergeFilesAudioFiles(mp3Files.ToList(), destinationPath, ".mp3"));
        mergedFiles.AddRange(MergeFilesAudioFiles(wavFiles.ToList(), destinationPath, ".wav"));

        return mergedFiles;
    }

    private List<AudioFile> MergeFilesAudioFiles(List<AudioFile> audioFiles, string destinationPath, string extension)
    {
        var mergedFiles = new List<AudioFile>();
        var currentMergeGroup = new List<AudioFile>();

        // Grouping follows the input order, so files are expected sorted by start time.
        for (int i = 0; i < audioFiles.Count; i++)
        {
            var currentFile = audioFiles.ElementAt(i);

            if (!currentMergeGroup.Any())
            {
                currentMergeGroup.Add(currentFile);
                continue;
            }

            // Check if current file is contiguous with the last file in the merge group
            var lastFileInGroup = currentMergeGroup.Last();
            // A gap or overlap of up to one second still counts as back-to-back.
            if (AreFilesContiguous(lastFileInGroup, currentFile, TimeSpan.FromSeconds(1)))
            {
                currentMergeGroup.Add(currentFile);
            }
            else
            {
                // Finalize the current merge group and start a new one
                var mergedFile = MergeAudioFilesWithFFmpeg(currentMergeGroup, destinationPath, extension);
                if (mergedFile != null)
                    mergedFiles.Add(mergedFile);

                currentMergeGroup.Clear();
                currentMergeGroup.Add(currentFile);
            }
        }

        // Don't forget the last merge group
        if (currentMergeGroup.Any())
        {
            var mergedFile = MergeAudioFilesWithFFmpeg(currentMergeGroup, destinationPath, extension);
            if (mergedFile != null)
                mergedFiles.Add(mergedFile);
        }

        return mergedFiles;
    }

    private bool AreFilesContiguous(AudioFile file1, AudioFile file2, TimeSpan tolerance)
    {
        var file1EndTime = file1.StartTime.Add(file1.Duration);
        var file2StartTime = file2.StartTime;
        var gap = file2StartTime - file1EndTime;

        // Files are contiguous if the gap between them is within the tolerance
        return Math.Abs(gap.TotalMilliseconds) <= tolerance.TotalMilliseconds;
    }

    private AudioFile MergeAudioFilesWithFFmpeg(List<AudioFile> mergeGroup, string destinationPath, string extension)
    {
        var firstFile = mergeGroup.First();
        // The merged file is made in the destination folder. Replace changes every occurrence of
        // the extension in the file name, not only the suffix.
        var newFileName = Path.Combine(destinationPath, Path.GetFileName(firstFile.FileName).Replace(extension, "_merged" + extension));

        // Calculate total duration
        var totalDuration = TimeSpan.Zero;
        foreach (var file in mergeGroup)
            totalDuration += file.Duration;

        // Reuse an already merged file
        if (File.Exists(newFileName))
            return new AudioFile(newFileName, firstFile.StartTime, totalDuration);

        // If only one file in group, just copy it instead of merging
        if (mergeGroup.Count == 1)
        {
            var audioFile = mergeGroup.First();
            // A single file is copied, so the source stays as it is.
            File.Copy(audioFile.FileName, newFileName, true);

            return new AudioFile(newFileName, audioFile.StartTime, totalDuration);
        }

        string tempFileName = Path.GetTempFileName(); // Create a temporary file for the concat list

        // Build concat list file
        var concatList = string.Join("\n", mergeGroup.Select(af =>
            $"file '{af.FileName.Replace("'", "'\\''")}'"));
        File.WriteAllText(tempFileName, concatList);

        // Use FFmpeg concat demuxer for seamless merging
        var ffmpegArgs = $"-f concat -safe 0 -i \"{tempFileName}\" -c copy \"{newFileName}\"";

        var proc_startInfo = new ProcessStartInfo(PathToFFmpeg)
        {
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            Arguments = ffmpegArgs
        };

        using (var ffmpegProcess = new Process { StartInfo = proc_startInfo })
        {
            ffmpegProcess.Start();
            ffmpegProcess.WaitForExit();

            // Clean up temporary file
            if (File.Exists(tempFileName))
                File.Delete(tempFileName);
        }

        // Create merged AudioFile
        return new AudioFile(newFileName, mergeGroup.First().StartTime, totalDuration);
    }


    #endregion FFMpeg Based Methods

}

public class DigitalGainEntry
{
    public short DigitalGain {get; set;}
    public string NiceName { get; set; }
}
