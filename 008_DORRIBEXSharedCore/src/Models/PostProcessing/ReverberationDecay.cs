/*
 * Records a room's sound decay from a sequence of CPB spectra and derives T20, T30 and EDT for
 * each frequency band. AnalyzeSpectra scales each spectrum to hundredths of a dB and passes it to
 * Compute. Compute either fills a fixed window of spectra set in the constructor, or runs a
 * trigger-driven state machine: a one-second pre-recording ring, trigger detection, then recording
 * until the decay length is reached or found automatically, with optional ensemble averaging. All
 * samples live in one short array: a 15-value header followed by one block per band. When
 * recording ends, this array is reordered, compacted to the decay length and passed to
 * Reverberation for level and regression calculations.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Content:              Reverberation decay recording and calculation of reverberation times
    /// (T20, T30 and EDT) from CPB spectra.
    /// Status information     
    /// SERIALMEAS   serially measurement (set at each step) 
    /// OVERLOADED   Input signal overload
    /// Output data: decay, generator level, reverberation times, status, regression lines and elapsed time.
    ///
    /// </summary>    
    public class ReverberationDecay : IDisposable
    {
        #region Input
        /// <summary>
        /// These setters only store references. AnalyzeSpectra replaces cpbInput and overloadInput
        /// with fresh arrays on every call, so values set here for those two are overwritten there.
        /// </summary>
        public bool[] OverloadInput { set { overloadInput = value; } }
        public bool[] GeneratorOnInput { set { generatorOnInput = value; } }
        public short[,] CpbInput { set { cpbInput = value; } }
        public short[,] CpbInstInput { set { cpbInstInput = value; } }
        #endregion

        #region Output   
        public short[,] CpbInstOutput { get { cpbInstOutput = new short[1, noSpectralLines]; return cpbInstOutput; } }
        /// <summary>
        /// The getters return the internal arrays themselves, not copies. Start,
        /// CompressDecayOutput and SetAfterEnsembleAverage assign new arrays, so a reference taken
        /// earlier keeps pointing at the old data.
        /// </summary>
        public bool[] DataAvailableOutput { get { return dataAvailable; } }
        public long[] ElapsedTimeOutput { get { return elapsedTime; } }
        /// <summary>
        /// Holds the compacted recording: the 15-value header followed by decayLength samples for
        /// each band, in band order.
        /// </summary>
        public short[] DecayOutput { get { return decayOutput; } }
        public short[] GeneratorLevel { get { return generatorLevel; } }
        public short[] T20Output { get { return t20; } }
        public short[] T30Output { get { return t30; } }
        public short[] EdtOutput { get { return edt; } }
        /// <summary>
        /// Status words collect CalculationSupport flag bits, such as SERIALMEAS and OVERLOADED,
        /// set during CalculateReverberationTime.
        /// </summary>
        public long[] T20Status { get { return t20Status; } }
        public long[] T30Status { get { return t30Status; } }
        public long[] EdtStatus { get { return edtStatus; } }
        /// <summary>
        /// Each regression array reserves six values per band; CalculateReverberationTime advances
        /// its index by 6 for each band.
        /// </summary>
        public short[] T20Regression { get { return t20Regression; } }
        public short[] T30Regression { get { return t30Regression; } }
        public short[] EdtRegression { get { return edtRegression; } }
        #endregion

        public int DecayCount { get => decayCount; }
        /// <summary>
        /// The interval is in milliseconds, since the constructor divides 1000 by it to get samples
        /// per second; for example, 10 ms gives 100.
        /// </summary>
        public double SamplingInterval { get; private set; } = ProjectAppSetup.Default2255SamplingInterval;
        private int noAutoDetectSamples = 200; // 1 second
        private bool _triggerFound = false;
        /// <summary>
        /// -1 selects the trigger-driven mode. Any other value makes AnalyzeSpectra process this
        /// many spectra after _generatorOnSamplesStart, with no trigger search.
        /// </summary>
        private int _decayLengthFromDORRIBEX = -1;
        /// <summary>
        /// Holds the first band found above the trigger level while interrupted noise is on. It is
        /// -1 until then, and it is reset to -1 before each further ensemble.
        /// </summary>
        private int _triggerUpInBandInterruptedNoise = -1;
        /// <summary>
        /// When not -1, this is the index in the spectra list from which the trigger counts as
        /// found, replacing level-based detection in TriggerFound.
        /// </summary>
        private int _generatorOnSamples = 0;
        private int _generatorOnSamplesStart = 0;
        private Reverberation reverberation = null;
        private bool[] overloadInput;
        private bool[] generatorOnInput;
        private short[,] cpbInput;
        private short[,] cpbInstInput;
        protected bool disposed = false;
        private bool[] dataAvailable;
        private long[] elapsedTime;

        private short[,] cpbInstOutput;

        /// <summary>
        /// Least-squares sums per band, with X the sample index and Y the level;
        /// FindAutoDecayLength fills them and clears them once per detection window.
        /// </summary>
        struct RTSums { public long sumX; public long sumY; public long sumX2; public long sumY2; public long sumXY; }

        private short[] decayOutput = null;
        private short[] decayOutputTemp = null;
        public string decayName = "single";
        /// <summary>
        /// After the first ensemble, later decays are recorded here and then averaged into
        /// decayOutputTemp.
        /// </summary>
        private short[] ensembleAveragingInputBuffer = null;
        /// <summary>
        /// This is the buffer currently being written. Start points it at decayOutputTemp, and
        /// ensemble averaging switches it between that array and ensembleAveragingInputBuffer.
        /// </summary>
        private short[] multibuffer = null;
        private short[] generatorLevel = null;
        private short[] t20 = null;
        private short[] t30 = null;
        private short[] edt = null;
        private long[] t20Status = null;
        private long[] t30Status = null;
        private long[] edtStatus = null;
        private short[] t20Regression = null;
        private short[] t30Regression = null;
        private short[] edtRegression = null;
        private BandwidthCpb bandwidth;

        private const short version = 0;
        /// <summary>
        /// Both defaults are replaced in the constructor by FrequencyRange, using the axis
        /// descriptor.
        /// </summary>
        private short noSpectralLines = 22;
        private short firstFrequencyIndex = 17;
        private short axisDescriptorFirstValue = 0;
        private short axisDescriptorCount = 0;
        /// <summary>
        /// The first 15 shorts of every decay buffer form the header. ResetDecay writes slots 0 to
        /// 4 and 6 to 9; slot 6 is later changed to the compacted length and slot 7 to a start
        /// offset.
        /// </summary>
        private const int decayHeaderLength = 15;
        /// <summary>
        /// Besides sizing the pre-recording and padding maxDecayTime, this value is passed as the
        /// upper range bound for EDT in CalculateReverberationTime.
        /// </summary>
        private const int preRecordingTime = 1000; // 1 second prerecording
        private const int maxDectctableReverberationTime = 20000; // 20 seconds
        private bool LFBands = false;

        /// <summary>
        /// Constructor.
        /// Input generatorOnInput, is TRUE for generator ON, FALSE for OFF
        /// </summary>
        public ReverberationDecay(AxisDescriptor axisDescriptor, Enumerations.Excitation excitation, float triggerLevelFloat, double samplingInterval,
            int generatorOnsamples, int generatorOnsamplesStart, int decayLengthFromDORRIBEX, BACalculation.SuppStd standard)
        {
            _generatorOnSamples = generatorOnsamples;
            _generatorOnSamplesStart = generatorOnsamplesStart;
            // A caller value of 0 is stored as -1, so 0 also selects the trigger-driven mode.
            _decayLengthFromDORRIBEX = decayLengthFromDORRIBEX == 0 ? -1 : decayLengthFromDORRIBEX;
            SamplingInterval = samplingInterval;
            // Sets the auto-detect window to one second of samples; at 10 ms this is 1000 / 10 =
            // 100.
            this.noAutoDetectSamples = (int)(1000.0 / samplingInterval);
            reverberation = new Reverberation();
            this.standard = standard;

            {
                dataAvailable = new bool[1];
                elapsedTime = new long[1];
            }
            automatic = true;
            // Converts the trigger level to the same hundredths-of-a-dB scale that UnScaleValue
            // produces, so 45.5 becomes 4550.
            triggerLevel = (short)(triggerLevelFloat * 100.0f);
            reverberationMethod = excitation;
            // Sets the pre-recording length in samples: 1000 ms / 10 ms gives 100.
            noPreRecordings = (int)(preRecordingTime / SamplingInterval);
            // Through the setter this stores 30 × 1000 + 1000 = 31000 ms; Start later turns it
            // into maxDecayLength = 3100 samples at 10 ms.
            MaxDecayTime = 30;
            overloadBuffer = new bool[noPreRecordings];
            //post processing out
            cpbInstOutput = new short[1, 45];
            // The Delta test casts 0 or 1 to CpbBandwidth, and FrequencyRange throws unless the
            // result is Octaves or ThirdOctaves. FrequencyRange and the AxisDescriptor command
            // both take the descriptor's first value, so the band offset used when reading
            // cpbInput is zero here.
            FrequencyRange((CpbBandwidth)(axisDescriptor.Delta == 3 ? 0 : 1), (short)axisDescriptor.FirstValue, (short)(axisDescriptor.FirstValue + axisDescriptor.NoOfBands - 1));
            CommandHandler(CommandType.AxisDescriptor, axisDescriptor);
            // Start must come last, because it sizes every per-band array from noSpectralLines and
            // maxDecayTime, which are set just above.
            CommandHandler(CommandType.Start, null);
        }

        /// <summary>
        /// Feeds a whole spectra list through Compute in one pass, then finishes any decay that did
        /// not complete on its own. Each spectrum is written into row 0 of cpbInput, one band at a
        /// time, before its Compute call.
        /// </summary>
        public void AnalyzeSpectra(List<CPBSpectrum> spectra, Partition partition)
        {
            cpbInput = new short[1, noSpectralLines];
            overloadInput = new bool[1];
            // The low-frequency flag of the first spectrum applies to the whole analysis; an empty
            // list gives false.
            LFBands = spectra.Count > 0? spectra[0].LFBands : false;
            try
            {
                if (_decayLengthFromDORRIBEX == -1)
                {
                    for (int s = 0; s < spectra.Count; s++)
                    {
                        for (int n = 0; n < noSpectralLines; n++) cpbInput[0, n] = UnScaleValue(spectra[s].Values[n]);
                        // With a generator-on index given, every spectrum from that index onward
                        // counts as triggered.
                        if (_generatorOnSamples != -1 && s >= _generatorOnSamples) _triggerFound = true;
                        // On the last spectrum, setting decayLength to decayCount + 1 makes
                        // Compute's test decayCount < decayLength - 1 fail, so recording ends on
                        // this call. For example, decayCount 250 gives decayLength 251, and 250 <
                        // 250 is false.
                        if (s == spectra.Count - 1 && !decayTimeFound)
                        {
                            decayLength = decayCount + 1;
                            decayTimeFound = true;
                        }
                        Compute(partition);
                        // Once Compute has finished the decay, any remaining spectra are ignored.
                        if (_state == ReverberationDecayState.Stopped)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Turns the field into the absolute index of the last spectrum. With start 20
                    // and length 300 it becomes 320, and the loop covers spectra 20 to 320
                    // inclusive.
                    _decayLengthFromDORRIBEX = _decayLengthFromDORRIBEX + _generatorOnSamplesStart;

                    for (int s = _generatorOnSamplesStart; s <= _decayLengthFromDORRIBEX; s++)
                    {
                        for (int n = 0; n < noSpectralLines; n++) cpbInput[0, n] = UnScaleValue(spectra[s].Values[n]);
                        // Setting decayLength to decayCount makes this call finish without adding
                        // its own spectrum. In the example above, spectra 20 to 319 fill samples 0
                        // to 299, and at 320 the test 300 < 299 fails.
                        if (s == _decayLengthFromDORRIBEX && !decayTimeFound)
                        {
                            decayLength = decayCount;
                            decayTimeFound = true;
                        }
                        Compute(partition);
                        if (_state == ReverberationDecayState.Stopped)
                        {
                            break;
                        }
                    }
                }
            }
            catch { }
            // If Compute never reached its final branch, the partial decay is still made usable.
            // The ring is reordered only in trigger mode, the buffer is compacted, and times are
            // calculated only if the state has left Started, meaning a trigger was seen.
            if (!dataAvailable[0])
            {
                if (_decayLengthFromDORRIBEX == -1 && preRecordingFull && preRecordingRead != 0) ReshufflePreRecording();
                CompressDecayOutput();
                if (_state != 0) CalculateReverberationTime(partition);
            }
        }

        private short UnScaleValue(float value)
        {
            // NaN becomes the Int16.MinValue marker. Other values are multiplied by 100 and
            // rounded half away from zero, so 63.25 becomes 6325.
            return float.IsNaN(value) ? Int16.MinValue : (short)Math.Round(value * 100.0f, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Handles sequence and computation commands. Calls execution methods.
        /// </summary>
        public void CommandHandler(CommandType command, object data)
        {
            // While calibration is active, every command, including Start, is ignored.
            if (calibrationActive) return;
            switch (command)
            {
                case CommandType.Start:
                    {
                        // Start clears all recording state and allocates fresh per-band arrays
                        // from the current noSpectralLines and maxDecayTime.
                        started = true;
                        dataAvailable[0] = false;
                        elapsedTime[0] = 0;
                        latchedOverload = false;
                        preRecordingWrite = 0;
                        preRecordingFull = false;
                        preRecordingRead = 0;
                        autoDetectCount = 0;
                        rtSums = new RTSums[noSpectralLines];
                        // At 10 ms, 31000 / 10 gives 3100 samples per band.
                        maxDecayLength = (int)(maxDecayTime / SamplingInterval);
                        decayLength = maxDecayLength;
                        // Each decay buffer holds 15 header values plus noSpectralLines ×
                        // maxDecayLength samples; with 22 bands and 3100 samples that is 68215
                        // shorts.
                        decayOutputTemp = new short[decayHeaderLength + noSpectralLines * maxDecayLength];
                        ensembleAveragingInputBuffer = new short[decayHeaderLength + noSpectralLines * maxDecayLength];
                        // Recording starts into decayOutputTemp itself; multibuffer is the same
                        // array, not a copy.
                        multibuffer = decayOutputTemp;
                        generatorLevel = new short[noSpectralLines];
                        t20 = new short[noSpectralLines];
                        t30 = new short[noSpectralLines];
                        edt = new short[noSpectralLines];

                        t20Status = new long[noSpectralLines];
                        t30Status = new long[noSpectralLines];
                        edtStatus = new long[noSpectralLines];
                        t20Regression = new short[noSpectralLines * 6];
                        t30Regression = new short[noSpectralLines * 6];
                        edtRegression = new short[noSpectralLines * 6];
                        autoDetectFound = new bool[noSpectralLines];
                        decayTimeFound = false;
                        decayCount = 0;
                        ensembleAveragingCount = 0;
                        decayStatus = new long[noSpectralLines];
                        ensembleAverageStatus = new long[noSpectralLines];
                        // ResetDecay must follow the allocation and the decayLength assignment,
                        // because it writes into these buffers and copies decayLength into header
                        // slot 6.
                        ResetDecay();
                        _state = ReverberationDecayState.Started;
                    }
                    break;

                case CommandType.AxisDescriptor:
                    AxisDescriptor axisDescriptor = (AxisDescriptor)data;
                    // Only the descriptor's first band and band count are kept; the first band is
                    // the base subtracted when indexing cpbInput.
                    this.axisDescriptorFirstValue = (short)axisDescriptor.FirstValue;
                    this.axisDescriptorCount = (short)axisDescriptor.NoOfBands;
                    break;

                case CommandType.Stop:
                    // Stop only clears started; Compute then ignores input, and buffers and
                    // results stay as they are.
                    started = false;
                    break;

                case CommandType.Reset:
                    started = false;
                    // Reset also fills the outputs with Int16.MinValue markers and zero status.
                    ResetOutputs();
                    break;

                case CommandType.Compute:	// Should be handled at the top level
                    break;
                // The remaining known commands are accepted and ignored, while any other value
                // throws.
                case CommandType.Continue:
                case CommandType.BackErase:
                case CommandType.ResetLogging:
                case CommandType.ResetPeriodReport:
                case CommandType.ResetTotalPeriod:
                case CommandType.ResetTotalPeriodEarlyWarning:
                case CommandType.BufferOverrun:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("LeqAverager: Unknown command:" + command.ToString());
            }
        }

        public void FrequencyRange(CpbBandwidth bandwidth, short lowerIndex, short higherIndex)
        {
            // Only Octaves and ThirdOctaves are accepted; anything else throws before any field
            // changes.
            if (bandwidth == CpbBandwidth.Octaves) this.bandwidth = BandwidthCpb.Octaves;
            else if (bandwidth == CpbBandwidth.ThirdOctaves) this.bandwidth = BandwidthCpb.ThirdOctaves;
            else throw new System.InvalidOperationException("Incorrect bandwidth, value: " + bandwidth.ToString());
            firstFrequencyIndex = lowerIndex;
            // The range is inclusive: 17 to 38 gives 22 bands.
            noSpectralLines = (short)(higherIndex - lowerIndex + 1);
        }

        public bool Automatic { set { automatic = value; } }
        public bool CalibrationActive { set { calibrationActive = value; } }
        public Enumerations.Excitation ReverberationMethod { set { reverberationMethod = value; } }
        /// <summary>
        /// The value is in seconds and is stored in milliseconds plus the pre-recording time: 30
        /// becomes 31000.
        /// </summary>
        public int MaxDecayTime { set { maxDecayTime = value * preRecordingTime + preRecordingTime; } }
        public short TriggerLevel { set { triggerLevel = value; } }
        public BACalculation.SuppStd Standard { set { standard = value; } }
        /// <summary>
        /// Compute reads this value directly. Header slot 2 receives it only in ResetDecay, which
        /// also forces it to 1 for impulsive excitation.
        /// </summary>
        public int NoEnsembleAverages { set { this.noEnsembleAverages = value; } }

        /// <summary>
        /// Decay- und ensemble average buffers are initiated.
        /// </summary>
        private void ResetDecay()
        {
            // Initiate buffers for decay and ensemble average
            for (int i = decayHeaderLength; i < decayOutputTemp.Length; i++)
            {
                // Only the sample area is cleared; the header slots are rewritten below.
                decayOutputTemp[i] = 0;
                ensembleAveragingInputBuffer[i] = 0;
            }

            // Impulsive decays are never averaged, so the count and header slot 2 are forced to 1.
            if (reverberationMethod == Enumerations.Excitation.Impulsive) noEnsembleAverages = 1;

            decayOutputTemp[0] = ensembleAveragingInputBuffer[0] = (short)0;
            decayOutputTemp[1] = ensembleAveragingInputBuffer[1] = (short)decayHeaderLength;
            decayOutputTemp[2] = ensembleAveragingInputBuffer[2] = (short)noEnsembleAverages;
            // The cast truncates, so a 10.5 ms interval is stored as 10.
            decayOutputTemp[3] = ensembleAveragingInputBuffer[3] = (short)SamplingInterval;
            decayOutputTemp[4] = ensembleAveragingInputBuffer[4] = noSpectralLines;
            // At this point decayLength equals maxDecayLength; CompressDecayOutput rewrites slot 6
            // with the final length.
            decayOutputTemp[6] = ensembleAveragingInputBuffer[6] = (short)decayLength;
            // Slot 7 starts as the pre-recording count and is overwritten with an offset when a
            // trigger is found.
            decayOutputTemp[7] = ensembleAveragingInputBuffer[7] = (short)noPreRecordings;
            decayOutputTemp[8] = ensembleAveragingInputBuffer[8] = (short)bandwidth;
            decayOutputTemp[9] = ensembleAveragingInputBuffer[9] = firstFrequencyIndex;

            for (int i = 0; i < noSpectralLines; i++) decayStatus[i] = 0;
            for (int n = 0; n < noPreRecordings; n++) overloadBuffer[n] = false;
        }

        /// <summary>
        /// Sets instantaneous data to null.
        /// </summary>
        private void ResetOutputs()
        {
            dataAvailable[0] = false;
            elapsedTime[0] = 0;
            // decayOutput stays null until CompressDecayOutput or SetAfterEnsembleAverage assigns
            // it, which is why it is checked here.
            if (decayOutput != null)
            {
                for (int i = 0; i < decayOutput.Length; i++) decayOutput[i] = Int16.MinValue;
            }
            if (t20 != null) for (int i = 0; i < t20.Length; i++) t20[i] = Int16.MinValue;
            if (t30 != null) for (int i = 0; i < t30.Length; i++) t30[i] = Int16.MinValue;
            if (edt != null) for (int i = 0; i < edt.Length; i++) edt[i] = Int16.MinValue;
            if (t20Status != null) for (int i = 0; i < t20Status.Length; i++) t20Status[i] = 0;
            if (t30Status != null) for (int i = 0; i < t30Status.Length; i++) t30Status[i] = 0;
            if (edtStatus != null) for (int i = 0; i < edtStatus.Length; i++) edtStatus[i] = 0;
            if (t20Regression != null) for (int i = 0; i < t20Regression.Length; i++) t20Regression[i] = Int16.MinValue;
            if (t30Regression != null) for (int i = 0; i < t30Regression.Length; i++) t30Regression[i] = Int16.MinValue;
            if (edtRegression != null) for (int i = 0; i < edtRegression.Length; i++) edtRegression[i] = Int16.MinValue;
        }

        /// <summary>
        /// Copies instantaneous Cpb-values to new array.
        /// </summary>
        private void CopyToCpbInstOutput()
        {
            if (cpbInstInput != null)
            {
                for (int i = 0; i < noSpectralLines; i++)
                {
                    cpbInstOutput[0, i] = cpbInstInput[0, i + firstFrequencyIndex - axisDescriptorFirstValue];
                }
            }
        }

        /// <summary>
        /// Filter computation
        /// </summary>
        private void Compute(Partition partition)
        {
            // Called once per spectrum. After completion or Stop, started is false and input is
            // ignored apart from the elapsed-time update being skipped too.
            if (started)
            {
                // In fixed-length mode there is no pre-recording or trigger search; samples are
                // stored from index 0.
                if (_decayLengthFromDORRIBEX != -1)
                {
                    if (decayCount < decayLength - 1)
                    {
                        MultiBufferAdd(decayCount);
                        decayCount++;
                    }
                    else
                    {
                        // Impulsive decays are backward-integrated; noise decays only get their
                        // ensemble status marked. In both cases the buffer is then compacted,
                        // times are calculated and the result is published.
                        if (reverberationMethod == Enumerations.Excitation.Impulsive)
                        {
                            BackwardIntegration();
                        }
                        else
                        {
                            for (int i = 0; i < noSpectralLines; i++) ensembleAverageStatus[i] = 1;
                        }
                        CompressDecayOutput();
                        CalculateReverberationTime(partition);
                        dataAvailable[0] = true;
                        started = false;
                        _state = ReverberationDecayState.Stopped;
                    }
                }
                else
                {
                    // decayCount also returns to 0 after each completed ensemble, so the next
                    // decay waits for a new trigger.
                    if (decayCount == 0) // No trigger found at the moment
                    {
                        if (!TriggerFound)
                        {
                            // Until a trigger arrives, each sample goes into the pre-recording
                            // ring.
                            PreRecording();
                        }
                        else // Trigger found
                        {
                            // Overload seen before the trigger is dropped here.
                            // ReshufflePreRecording, when it runs, ORs the ring's overload flags
                            // back in.
                            latchedOverload = false;
                            if (preRecordingFull)
                            {
                                // With a full ring, the trigger sample is stored just after the
                                // ring, at index noPreRecordings (100 at 10 ms), and slot 7
                                // becomes noPreRecordings minus the write position.
                                decayCount = noPreRecordings;
                                multibuffer[7] = (short)(decayCount - preRecordingWrite);
                            }
                            else
                            {
                                // With a partly filled ring, the trigger sample follows the
                                // recorded ones: after 40 samples it goes to index 40, and slot 7
                                // is 40.
                                decayCount = preRecordingWrite;
                                multibuffer[7] = (short)decayCount;
                            }
                            MultiBufferAdd(decayCount);
                            // Automatic length detection runs only on the first ensemble and only
                            // until a length is found, so later ensembles reuse that length.
                            if (automatic && ensembleAveragingCount == 0 && !decayTimeFound)
                            {
                                FindAutoDecayLength();
                            }
                            decayCount++;
                            _state = ReverberationDecayState.Activated;
                        }
                    }
                    else if (decayCount < decayLength - 1) // The decay is alive
                    {
                        MultiBufferAdd(decayCount);
                        if (automatic && ensembleAveragingCount == 0 && !decayTimeFound)
                        {
                            FindAutoDecayLength();
                        }
                        decayCount++;
                    }
                    else
                    {
                        // Reached when decayCount hits decayLength - 1, either from the maximum
                        // length or from a length found automatically; this call finishes without
                        // storing its sample.
                        if (reverberationMethod == Enumerations.Excitation.Impulsive)
                        {
                            // Reorders the ring so the oldest pre-recorded sample comes first
                            // before integration.
                            if (preRecordingFull && preRecordingRead != 0)
                            {
                                ReshufflePreRecording();
                            }
                            BackwardIntegration();
                            CompressDecayOutput();
                            CalculateReverberationTime(partition);
                            dataAvailable[0] = true;
                            started = false;
                            _state = ReverberationDecayState.Stopped;
                        }
                        else
                        {
                            // <Ensemble averages>
                            if (noEnsembleAverages > 1)
                            {
                                if (ensembleAveragingCount == 0)
                                {
                                    if (preRecordingFull && preRecordingRead != 0)
                                    {
                                        ReshufflePreRecording();
                                    }
                                    // The first completed decay stays in decayOutputTemp; the
                                    // following decays are recorded into the second buffer.
                                    multibuffer = ensembleAveragingInputBuffer;
                                    ensembleAveragingCount = 1;
                                }
                                else
                                {
                                    if (preRecordingFull && preRecordingRead != 0)
                                    {
                                        ReshufflePreRecording();
                                    }
                                    // Each later decay is averaged into decayOutputTemp, and the
                                    // counter is passed by reference so the averaging call can
                                    // update it.
                                    reverberation.EnsammbleAveraging(noSpectralLines, decayHeaderLength, decayLength,
                                        1, multibuffer, ref ensembleAveragingCount, decayOutputTemp);
                                }

                                if (ensembleAveragingCount < noEnsembleAverages)
                                {
                                    // More ensembles are needed: the decay and the noise trigger
                                    // are reset, but the pre-recording ring indices are not, so
                                    // the ring continues from where it was.
                                    decayCount = 0;
                                    _triggerUpInBandInterruptedNoise = -1;
                                    _state = ReverberationDecayState.NextEnsemble;
                                }
                                else
                                {
                                    // Points multibuffer back at decayOutputTemp, the same
                                    // aliasing Start sets up.
                                    multibuffer = decayOutputTemp;
                                    for (int i = 0; i < noSpectralLines; i++) ensembleAverageStatus[i] = 1;
                                    CompressDecayOutput();
                                    CalculateReverberationTime(partition);
                                    dataAvailable[0] = true;
                                    started = false;
                                    _state = ReverberationDecayState.Stopped;
                                }
                            }
                            else
                            {
                                if (preRecordingFull && preRecordingRead != 0)
                                {
                                    ReshufflePreRecording();
                                }
                                for (int i = 0; i < noSpectralLines; i++) ensembleAverageStatus[i] = 1;
                                CompressDecayOutput();
                                CalculateReverberationTime(partition);
                                dataAvailable[0] = true;
                                started = false;
                                _state = ReverberationDecayState.Stopped;
                            }
                            // </Ensemble averages>
                        }
                    }
                }
                // The elapsed time is decayCount × interval in milliseconds, since the /1000 and
                // *1000 cancel; 250 samples at 10 ms give 2500.
                elapsedTime[0] = (long)((decayCount * SamplingInterval / 1000.0) * 1000.0);
            }
        }

        /// <summary>
        /// Finds reverberation trigger pulse, when the generatorOnInput is FALSE
        /// </summary>
        private bool TriggerFound
        {
            get
            {
                // With a generator-on index, the flag set by AnalyzeSpectra is returned and levels
                // are not inspected.
                if (_generatorOnSamples != -1) return _triggerFound;
                else
                {
                    bool triggerFound = false;
                    // For impulsive excitation, any band above the trigger level is a trigger.
                    if (reverberationMethod == Enumerations.Excitation.Impulsive)
                    {
                        for (int i = 0; i < noSpectralLines; i++)
                        {
                            if (cpbInput[0, i + firstFrequencyIndex - axisDescriptorFirstValue] > triggerLevel)
                            {
                                triggerFound = true;
                                break;
                            }
                        }
                        return triggerFound;
                    }
                    else
                    {
                        // Interrupted noise uses two phases. First it waits for any band to rise
                        // above the trigger level, and that call still returns false.
                        if (_triggerUpInBandInterruptedNoise == -1)
                        {
                            for (int i = 0; i < noSpectralLines; i++)
                            {
                                if (cpbInput[0, i + firstFrequencyIndex - axisDescriptorFirstValue] > triggerLevel)
                                {
                                    _triggerUpInBandInterruptedNoise = i;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Second, it counts bands below the trigger level; the trigger fires
                            // when more than a third are below. With 22 bands, 22 / 3 = 7, so 8 or
                            // more are needed.
                            int j = 0;
                            for (int i = 0; i < noSpectralLines; i++)
                            {
                                if (cpbInput[0, i + firstFrequencyIndex - axisDescriptorFirstValue] < triggerLevel) j++;
                                if (i == noSpectralLines - 1) triggerFound = j > noSpectralLines / 3;
                            }
                        }
                        return triggerFound;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the first multibuffer space with input signals and latches
        /// up to the length of the pre recording storage.
        /// </summary>
        private void PreRecording()
        {
            // The ring occupies the first noPreRecordings sample positions of each band, with one
            // overload flag per slot.
            MultiBufferAdd(preRecordingWrite);
            overloadBuffer[preRecordingWrite] = overloadInput[0];
            preRecordingWrite++;
            if (preRecordingWrite == noPreRecordings) preRecordingWrite = 0;
            // Once the ring is full, the read index follows the write index and marks the oldest
            // slot. With 100 slots, the 100th call wraps write to 0 and sets full; the next call
            // leaves both at 1.
            if (preRecordingFull)
            {
                preRecordingRead++;
                if (preRecordingRead == noPreRecordings) preRecordingRead = 0;
            }
            else
            {
                if (preRecordingWrite == 0) preRecordingFull = true;
            }
        }

        /// <summary>
        /// Multibuffer contains decay bands lined up. 
        /// This method adds input signals to multibuffer.
        /// </summary>
        private void MultiBufferAdd(int startIndex)
        {
            // Band k, sample t is stored at 15 + k × maxDecayLength + t. In single-band mode only
            // that band's block is written.
            int i = decayHeaderLength;
            int j = 0;
            int lineMax = noSpectralLines;
            if (updateSingleFrequencyBand)
            {
                j = SingleFrequencyBandToCopy;
                lineMax = SingleFrequencyBandToCopy + 1;
                i = i + (maxDecayLength * j);
            }
            for (int line = j; line < lineMax; line++)
            {
                multibuffer[i + startIndex] = cpbInput[0, line + firstFrequencyIndex - axisDescriptorFirstValue];
                i += maxDecayLength;
            }
            // Overload latches and stays set until Start, the trigger or SingleFrequencyBandToCopy
            // clears it.
            latchedOverload |= overloadInput[0];
        }

        /// <summary>
        /// This method is used when the pre recording is used
        /// </summary>
        private void ReshufflePreRecording()
        {
            // Rotates each band's ring so the oldest sample sits at index 0. With 100 slots and
            // read index 30, slots 30–99 move to 0–69 and slots 0–29 move to 70–99.
            short[] shuffleBuffer = new short[preRecordingRead];
            int lineMin = updateSingleFrequencyBand ? SingleFrequencyBandToCopy : 0;
            int lineMax = updateSingleFrequencyBand ? SingleFrequencyBandToCopy + 1 : noSpectralLines;
            int i = maxDecayLength * lineMin, j, k, m;
            int noInDecay = noPreRecordings - preRecordingRead;
            for (int line = lineMin; line < lineMax; line++)
            {
                j = decayHeaderLength + i;
                for (int n = 0; n < preRecordingRead; n++) shuffleBuffer[n] = multibuffer[n + j];
                k = j + preRecordingRead;
                for (int n = 0; n < noInDecay; n++) multibuffer[n + j] = multibuffer[n + k];
                m = j + noInDecay;
                for (int n = 0; n < preRecordingRead; n++) multibuffer[n + m] = shuffleBuffer[n];
                i += maxDecayLength;
            }
            // ORs the ring's overload flags into the latch; the loop stops at the first set flag,
            // since more ORs cannot change it.
            for (int n = 0; n < noPreRecordings; n++)
            {
                latchedOverload |= overloadBuffer[n];
                if (latchedOverload) return;
            }
        }

        /// <summary>
        /// Find decay length automatically, by monitoring the reverberation data.
        /// </summary>
        private void FindAutoDecayLength()
        {
            // Fits a least-squares line per band over windows of noAutoDetectSamples samples,
            // using the sample just added.
            short X, Y;
            int i = decayHeaderLength;
            for (int line = 0; line < noSpectralLines; line++)
            {
                // X is the absolute sample index within the decay, not a position inside the
                // window.
                X = (short)(decayCount);
                Y = multibuffer[i + decayCount];
                rtSums[line].sumX += X;
                rtSums[line].sumY += Y;
                rtSums[line].sumX2 += X * X;
                rtSums[line].sumY2 += Y * Y;
                rtSums[line].sumXY += X * Y;
                i += maxDecayLength;
            }

            autoDetectCount++;
            if (autoDetectCount >= noAutoDetectSamples)
            {
                double slope;
                bool allDetected = true;
                // The test slope is 60 dB (6000 hundredths) over 20 s, expressed per sample; at 10
                // ms this is 6000 × 0.0005 = 3 hundredths of a dB per sample.
                double slopeTest = (6000.0 * (SamplingInterval / 1000.0 / 20.0));
                for (int band = 0; band < noSpectralLines; band++)
                {
                    // Uses the standard least-squares slope (nΣXY − ΣXΣY) / (nΣX² − (ΣX)²), in
                    // hundredths of a dB per sample.
                    slope = (double)(noAutoDetectSamples * rtSums[band].sumXY - rtSums[band].sumX * rtSums[band].sumY) /
                        (double)(noAutoDetectSamples * rtSums[band].sumX2 - rtSums[band].sumX * rtSums[band].sumX);
                    // A band counts as levelled once its slope is no steeper than −slopeTest; the
                    // flag is never cleared here, so it stays set.
                    if (slope >= -slopeTest) // Reverberation_slope_test 
                    { // 60 dB in 20 seconds is slope test
                        autoDetectFound[band] = true;
                    }
                    allDetected = allDetected & autoDetectFound[band];
                }
                autoDetectCount = 0;

                for (int band = 0; band < noSpectralLines; band++)
                {
                    rtSums[band].sumX = 0;
                    rtSums[band].sumY = 0;
                    rtSums[band].sumX2 = 0;
                    rtSums[band].sumY2 = 0;
                    rtSums[band].sumXY = 0;
                }

                // When every band has levelled, decayLength becomes decayCount + 1. After Compute
                // increments decayCount, the next call finishes the decay.
                if (allDetected)
                {
                    decayLength = decayCount + 1;
                    decayTimeFound = true;
                }
            }
        }

        /// <summary>
        /// Runs on multibuffer before compaction, so bands are spaced maxDecayLength apart. A band
        /// the integration rejects gets decayStatus 1.
        /// </summary>
        private void BackwardIntegration()
        {
            int lineIndex = decayHeaderLength;
            bool valid;
            for (int line = 0; line < noSpectralLines; line++)
            {
                valid = reverberation.BackwardIntegration(lineIndex, decayLength, multibuffer);
                if (!valid) decayStatus[line] = 1;
                lineIndex += maxDecayLength;
            }
        }

        public int SingleFrequencyBandToCopy
        {
            get
            {
                return singleFrequencyBandToCopy;
            }
            set
            {
                // A negative value only switches single-band mode off; a value of 0 or more
                // restarts recording of that one band and keeps the other bands' data.
                this.updateSingleFrequencyBand = value > -1;
                if (updateSingleFrequencyBand)
                {
                    this.singleFrequencyBandToCopy = value;

                    this.started = true;
                    dataAvailable[0] = false;
                    latchedOverload = false;
                    preRecordingWrite = 0;
                    preRecordingFull = false;
                    preRecordingRead = 0;
                    autoDetectCount = 0;
                    rtSums = new RTSums[noSpectralLines];
                    maxDecayLength = (int)(maxDecayTime / SamplingInterval);
                    // Buffers are allocated only if Start never ran.
                    if (decayOutputTemp == null)
                    {
                        decayOutputTemp = new short[decayHeaderLength + noSpectralLines * maxDecayLength];
                        ensembleAveragingInputBuffer = new short[decayHeaderLength + noSpectralLines * maxDecayLength];
                        multibuffer = new short[decayHeaderLength + noSpectralLines * maxDecayLength];
                    }
                    autoDetectFound = new bool[noSpectralLines];
                    // decayLength and decayTimeFound are not reset, so a length found earlier
                    // stays in force and automatic detection is skipped if it already succeeded.
                    decayCount = 0;
                    ensembleAveragingCount = 0;

                    // Clears only the chosen band's block: for band 3 with 3100 samples, indices
                    // 9315 to 12414.
                    for (int i = decayHeaderLength + maxDecayLength * value; i < decayHeaderLength + maxDecayLength * (value + 1); i++)
                    {
                        decayOutputTemp[i] = 0;
                        ensembleAveragingInputBuffer[i] = 0;
                    }

                    for (int i = 0; i < noPreRecordings; i++) overloadBuffer[i] = false;

                    _state = ReverberationDecayState.Started;
                }
            }
        }
        #region RevTime methods

        /// <summary>
        /// Calculates reverberation times t20, t30 and edt from decayOutput
        /// </summary>
        private void CalculateReverberationTime(Partition partition)
        {
            // Reads decayOutput after compaction, where bands are spaced decayLength apart.
            short y_avg;
            short firstFrequencyIndex = this.firstFrequencyIndex;
            int lineIndex = decayHeaderLength;
            int regressionLineIndex = 0;
            int lineMin = 0;
            int lineMax = noSpectralLines;
            if (updateSingleFrequencyBand)
            {
                lineMin = SingleFrequencyBandToCopy;
                lineMax = SingleFrequencyBandToCopy + 1;
                firstFrequencyIndex += (short)lineMin;
                // Offsets use decayLength because the buffer is already compacted.
                lineIndex += (decayLength * lineMin);
                regressionLineIndex += 6 * lineMin;
                t20Status[SingleFrequencyBandToCopy] |= CalculationSupport.SERIALMEAS;
                t30Status[SingleFrequencyBandToCopy] |= CalculationSupport.SERIALMEAS;
                edtStatus[SingleFrequencyBandToCopy] |= CalculationSupport.SERIALMEAS;
            }

            // Overload assigns OVERLOADED outright, replacing the SERIALMEAS bit set just above.
            if (latchedOverload)
            {
                for (int line = lineMin; line < lineMax; line++)
                {
                    t20Status[line] = CalculationSupport.OVERLOADED;
                    t30Status[line] = CalculationSupport.OVERLOADED;
                    edtStatus[line] = CalculationSupport.OVERLOADED;
                }
            }

            // In fixed-length mode, slot 7 becomes the generator-on index relative to the first
            // analysed spectrum, e.g. 120 − 20 = 100.
            if (_decayLengthFromDORRIBEX != -1) decayOutput[7] = (short)(_generatorOnSamples - _generatorOnSamplesStart);

            for (int line = lineMin; line < lineMax; line++)
            {
                var isLowFrequencyROM = partition.FrequencyRange.NoOfLFBands > 0 && line >= (partition.FrequencyRange.IndexOf100Hz - partition.FrequencyRange.NoOfLFBands) && line < partition.FrequencyRange.IndexOf100Hz;

                // The generator level is taken from the start of the decay, with slot 7 passed as
                // the offset.
                reverberation.Calc_YAvg(lineIndex, decayOutput, decayOutput[7], out y_avg);
                generatorLevel[line] = y_avg;

                // The range pairs 500/2500, 500/3500 and 0/1000, read in the hundredths of a dB
                // used for stored levels, are 5–25, 5–35 and 0–10 dB for T20, T30 and EDT.
                reverberation.CalculateRTX(500, 2500, standard, bandwidth, firstFrequencyIndex, lineIndex, decayLength,
                    decayOutput, decayOutput[7], SamplingInterval, y_avg, decayOutput[2], out t20[line],
                    regressionLineIndex, t20Regression, ref t20Status[line], isLowFrequencyROM? LFBands: false);
                reverberation.CalculateRTX(500, 3500, standard, bandwidth, firstFrequencyIndex, lineIndex, decayLength,
                    decayOutput, decayOutput[7], SamplingInterval, y_avg, decayOutput[2], out t30[line],
                    regressionLineIndex, t30Regression, ref t30Status[line], isLowFrequencyROM ? LFBands : false);
                // T30 and its status are passed by reference together with the T20 result and
                // regression, so T30 can be checked against T20.
                reverberation.CompareT30T20(t20[line], regressionLineIndex, t20Regression, T20Status[line],
                    ref t30[line], t30Regression, ref T30Status[line]);
                reverberation.CalculateRTX(0, preRecordingTime, standard, bandwidth, firstFrequencyIndex, lineIndex, decayLength,
                    decayOutput, decayOutput[7], SamplingInterval, y_avg, decayOutput[2], out edt[line],
                    regressionLineIndex, edtRegression, ref edtStatus[line], isLowFrequencyROM ? LFBands : false);

                // Bands more than three below the 100 Hz index have their T20 and T30 status
                // cleared; EDT status is kept.
                if (line < partition.FrequencyRange.IndexOf100Hz - 3)
                {
                    t20Status[line] = 0;
                    t30Status[line] = 0;
                }

                firstFrequencyIndex++;
                lineIndex += decayLength;
                regressionLineIndex += 6;
            }
        }

        /// <summary>
        /// Replaces the T20 and T30 results and the decay with the room average from RoomAverageRT.
        /// EDT and generator level are left unchanged, and the LFBands parameter here shadows the
        /// field.
        /// </summary>
        public bool SetAfterEnsembleAverage(IProject project, RoomAverageRT roomAverageRT, bool LFBands, Partition partition)
        {
            short[][] t2030;
            double[][] coefXAB;
            long[][] status;
            short[][] regressionLines;
            short[] decayOutput;
            short[][] decayOutputValue;

            roomAverageRT.GetAverageRTEnsemble(out t2030, out coefXAB, out status, out regressionLines, out decayOutput, out decayOutputValue, project.AppSetup.Standard, LFBands, partition);
            // Returns false, with nothing changed, when the average has no T20 and T30 data.
            if (t2030 == null) return false;
            this.t20 = t2030[0];
            this.t30 = t2030[1];
            this.t20Status = status[0];
            this.t30Status = status[1];
            this.t20Regression = regressionLines[0];
            this.t30Regression = regressionLines[1];
            this.decayOutput = decayOutput;
            noEnsembleAverages = this.decayOutput[2];
            // Recovers the per-band length from the array size: 15 + 22 × 300 = 6615 gives 6600 /
            // 22 = 300.
            decayLength = (decayOutput.Length - decayHeaderLength) / this.decayOutput[4];
            this.decayOutput[6] = (short)decayLength;
            return true;
        }

        private void CompressDecayOutput()
        {
            // Copies the header and the first decayLength samples of each band into a tight array.
            // For example, 22 bands with a maximum of 3100 and a length of 400 give 15 + 8800 =
            // 8815 values.
            if (decayLength != maxDecayLength)
            {
                decayOutput = new short[decayHeaderLength + noSpectralLines * decayLength];
                for (int i = 0; i < decayHeaderLength; i++)
                {
                    decayOutput[i] = decayOutputTemp[i];
                }
                decayOutput[6] = (short)decayLength;
                int k = decayHeaderLength;
                int l = decayHeaderLength;
                for (int line = 0; line < noSpectralLines; line++)
                {
                    for (int i = 0; i < decayLength; i++)
                    {
                        decayOutput[l + i] = decayOutputTemp[k + i];
                    }
                    k += maxDecayLength;
                    l += decayLength;
                }
            }
            else
            {
                // When the lengths are equal no copy is made, so decayOutput and decayOutputTemp
                // are the same array.
                decayOutput = decayOutputTemp;
            }
        }

        #endregion

        #region IDisposable Members
        ~ReverberationDecay()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Holds no unmanaged resources; disposing only sets the flag, under a lock on the
        /// instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (this)
            {
                if (!disposed)
                {
                    disposed = true;
                }
                return;
            }
        }
        #endregion

        #region [Private]
        /// <summary>
        /// The numeric values matter: AnalyzeSpectra tests _state != 0, meaning the state has left
        /// Started.
        /// </summary>
        public enum ReverberationDecayState { Started = 0, Activated = 1, Stopped = 2, NextEnsemble = 4 }
        private ReverberationDecayState _state = ReverberationDecayState.Started; 

        private bool updateSingleFrequencyBand = false;
        private bool started;                   // Reverb computation in progress  
        private int singleFrequencyBandToCopy = -1;
        private bool automatic;                 // Automatic finding of decay time. Max decay time is used if not automatic true
        private bool latchedOverload;           // Overload detected 
        /// <summary>
        /// Holds one overload flag per pre-recording slot, written alongside the ring samples.
        /// </summary>
        private bool[] overloadBuffer;
        private Enumerations.Excitation reverberationMethod;  // Reverberation excitation method
        private int maxDecayTime;               // Maximum decay time in msec
        private short triggerLevel;             // Level for finding trigger on/off
        private int maxDecayLength;             // Maximum length of decay
        private int decayLength;                // Decay length
        private int decayCount;                 // Length of decay so far measured
        private int ensembleAveragingCount;     // Ensemble averaging counter
        private int autoDetectCount;            // Auto detect counter
        private int noPreRecordings;            // Number of prerecording samples for the trigger detect
        /// <summary>
        /// preRecordingRead and preRecordingWrite are ring positions within the first
        /// noPreRecordings samples of each band.
        /// </summary>
        private int preRecordingRead;
        private int preRecordingWrite;
        private bool preRecordingFull;
        /// <summary>
        /// Set to 1 for a band when backward integration rejects it.
        /// </summary>
        private long[] decayStatus;
        /// <summary>
        /// Set to 1 for every band when a noise decay completes.
        /// </summary>
        private long[] ensembleAverageStatus;
        private RTSums[] rtSums = null;
        /// <summary>
        /// Per-band flags from FindAutoDecayLength, showing that a band's decay has levelled off.
        /// </summary>
        private bool[] autoDetectFound;
        private bool decayTimeFound = false;
        /// <summary>
        /// Set through CalibrationActive; while true, CommandHandler ignores every command.
        /// </summary>
        private bool calibrationActive;
        private int noEnsembleAverages = 1;
        private BACalculation.SuppStd standard;

        #endregion
    }
}
