/*
 * Contract for the FFT service. It takes streamed FFT packets or a cursor item as input and
 * exposes a spectrum with its timing, sample rate and analysis settings, plus optional tone
 * analysis. Consumers can follow its state through the five events and the IsBusy flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using SD = System.Diagnostics;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IFFTService
    {
        event EventHandler<EventArgs> SpectrumReady;
        event EventHandler<EventArgs> IsBusyChanged;
        event EventHandler<EventArgs> SpectrumInvalidated; 
        event EventHandler<EventArgs> MeasurementChanged;
        event EventHandler<EventArgs> SettingsChanged;

        bool IsBusy { get; }
        bool IsEnabled { get; set; }
        /// <summary>
        /// Write-only: callers can set IsConfiguring but cannot read it back through this
        /// interface.
        /// </summary>
        bool IsConfiguring { set; }
        void Cancel(bool cancelPressed = false);
        void SetCursorTime(FFTItem fFTItem);
        void SetStreamedData(FFTStreamPacket streamPacket);
        void DoToneAnalysis();
        void Update();

        DateTime StartTime { get; }
        FFTSpectrum Spectrum { get; }
        double AverageTime { get; }
        int SampleRate { get; }
        int LoggingInterval { get; }
        System.Guid CurrentMeasurement { get; }
        FFTPostWeights PostWeight { get; set; }
        int Lines { get; set; }
        /// <summary>
        /// NewLines is read-only, beside the settable Lines.
        /// </summary>
        int NewLines { get; }
        int Span { get; set; }
        FFTAverages FFTAverage { get; set; }
        bool AnalyzeTones { get; set; }
        List<FFTToneData> FFTTones { get; }
        DataTable ToneDataTable { get; set; }
        string ToneAnalysisStatus { get; set; }
        bool IsCalculatingTones { get; set; }
        /// <summary>
        /// Exposes an object for locking, kept beside the tone list, tone table and calculation
        /// flag.
        /// </summary>
        object ToneDataLock { get; }
        int NoOfDecimals { get; set; }
        /// <summary>
        /// Takes a list of FFTAudioFile and answers with a bool.
        /// </summary>
        bool ContainsWavChunk(List<FFTAudioFile> audioFiles);

        bool IsVibration { get; set; }
        double ObservationTime { get; }
        bool UseEngineeringUnit { get; set; }
    }
}
