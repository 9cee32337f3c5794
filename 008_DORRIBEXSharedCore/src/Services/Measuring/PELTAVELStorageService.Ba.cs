using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using Newtonsoft.Json;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Services.Measuring;

/// <summary>
/// Building-acoustics calculation files (calculations{PartitionID}.peltavel of the project): one
/// sequence per measured average, named by the measurement's creation time ("o") and function, with
/// the instrument serial number in its domain data.
/// </summary>
public partial class PELTAVELStorageService
{
    private static readonly Dictionary<string, (DateTime WriteTime, IReadOnlyList<Sequence> Sequences)> _calculationSequences = new();

    /// <summary>
    /// All sequences of the project's current calculation file, read with their data. The file is read
    /// again only when it has been written since; a missing or empty file gives an empty list.
    /// </summary>
    public static IReadOnlyList<Sequence> CachedSequences(IProject project) => ReadSequences(project?.CalculationsFile);

    private static IReadOnlyList<Sequence> ReadSequences(string file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file) || new FileInfo(file).Length == 0)
            return Array.Empty<Sequence>();
        DateTime writeTime = File.GetLastWriteTimeUtc(file);
        lock (_calculationSequences)
        {
            if (_calculationSequences.TryGetValue(file, out var cached) && cached.WriteTime == writeTime)
                return cached.Sequences;
            using var storage = Storage.Open(file, StreamMode.RandomRead, true);
            IReadOnlyList<Sequence> sequences = storage.Sequences.ToList();
            _calculationSequences[file] = (writeTime, sequences);
            return sequences;
        }
    }

    /// <summary>Calculation files of the partitions, by partition id (filled when a project is opened).</summary>
    private static readonly Dictionary<int, string> _reusedCalculationFiles = new();

    /// <summary>
    /// Registers the calculation file of a partition and reads it, so that measurements of that
    /// partition reused in other partitions are found there (see LoadMeasurementsAverages' apc2).
    /// </summary>
    public static void UpdateReusedCache(int partitionID, string calculationsFile, IProject project)
    {
        lock (_reusedCalculationFiles)
            _reusedCalculationFiles[partitionID] = calculationsFile;
        ReadSequences(calculationsFile);
    }

    /// <summary>
    /// The stored averages (band levels of row 0) of the given measurements, each with its metadata,
    /// in the order of the metadata. Excluded measurements are included; callers test Excluded.
    /// allFunctions: a measurement's sequence is taken under its own function, not only under
    /// <paramref name="function"/> (overviews over all functions, composite functions).
    /// combineSerials: serial-band measurements of one position are merged into one spectrum.
    /// apc2: the measurements are linked ones; measurements not in this file are looked up in the
    /// calculation files of the other partitions.
    /// </summary>
    public static IEnumerable<(CPBSpectrum measurement, MeasurementMetadata MeasurementMetadata)> LoadMeasurementsAverages(string calculationsFile,
        IEnumerable<MeasurementMetadata> measurementsMetadata, IProject project, SuppFunc function, bool allFunctions = false, bool combineSerials = false, bool apc2 = false)
    {
        var result = new List<(CPBSpectrum measurement, MeasurementMetadata MeasurementMetadata)>();
        if (measurementsMetadata == null)
            return result;
        IEnumerable<Sequence> sequences = ReadSequences(calculationsFile);
        if (apc2)
        {
            List<string> others;
            lock (_reusedCalculationFiles)
                others = _reusedCalculationFiles.Values.Concat(project?.PartitionCalculationsFiles ?? new HashSet<string>()).Distinct().Where(f => f != calculationsFile).ToList();
            sequences = sequences.Concat(others.SelectMany(ReadSequences));
        }
        var all = sequences.ToList();
        foreach (MeasurementMetadata meta in measurementsMetadata)
        {
            string prefix = $"{meta.CreationTime:o}{(allFunctions ? meta.Function : function)}";
            // A measurement may stand in several files (reused); the first match is taken per sequence name.
            foreach (Sequence sequence in all.Where(s => s.Name.StartsWith(prefix) && IsOfSerial(s, meta.SerialNo))
                         .GroupBy(s => s.Name).Select(g => g.First()))
                result.Add((ToSpectrum(sequence, meta), meta));
        }
        if (combineSerials && result.Any(r => r.measurement.SerialBand != 0))
        {
            var combined = CombineSerials(result.Select(r => r.measurement).ToList(), project?.CurrentPartition);
            result = combined.Select(c => (c, result.First(r => r.measurement.ParameterName == c.ParameterName && r.measurement.SourceNumber == c.SourceNumber &&
                r.measurement.PositionNumber == c.PositionNumber && r.measurement.DecayNumber == c.DecayNumber).MeasurementMetadata)).ToList();
        }
        return result;
    }

    private static bool IsOfSerial(Sequence sequence, string serialNo) =>
        sequence.Domaindata != null && sequence.Domaindata.Contains("SerialNumber") && sequence.Domaindata["SerialNumber"].ValueString == serialNo;

    /// <summary>
    /// One stored sequence as a spectrum; the parameter name is the sequence name without the
    /// creation time (function name plus what the writer appended, e.g. "LZeq@Pos1").
    /// </summary>
    private static CPBSpectrum ToSpectrum(Sequence sequence, MeasurementMetadata meta)
    {
        string parameterName = sequence.Name.Substring($"{meta.CreationTime:o}".Length);
        var spectrum = new CPBSpectrum
        {
            AxisDescriptor = new DataAxisConfiguration(sequence).AxisDescriptor,
            LocalName = parameterName,
            ParameterName = parameterName,
            MeasurementTime = meta.CreationTime,
            SourceNumber = meta.SourceNumber,
            PositionNumber = meta.Position,
            DecayNumber = meta.DecayNumber,
            SerialBand = meta.SerialBand,
            BBParameters = new List<BroadbandValue>(),
            Values = ((Sequence<float>)sequence).Data.GetRow(0).ToArray(),
            Status = JsonConvert.DeserializeObject<long[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "Status")?.Value as string ?? ""),
            Regression = JsonConvert.DeserializeObject<short[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "Regression")?.Value as string ?? ""),
            DecayOutput = JsonConvert.DeserializeObject<short[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "DecayOutput")?.Value as string ?? "")
        };
        // Bands edited in the result table: their calculated values (see PELTAVELStorageService.BaEdit).
        var originals = JsonConvert.DeserializeObject<float[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "OriginalValues")?.Value as string ?? "");
        if (originals != null)
            spectrum.OriginalValues = spectrum.Values.Select((v, i) => i < originals.Length && !float.IsNaN(originals[i]) ? originals[i] : v).ToArray();
        return spectrum;
    }

    /// <summary>
    /// Merges the serial-band measurements of one parameter, source, position and decay into one
    /// spectrum: a serial-band measurement gives the level (and status) of its band only, the band
    /// number being the band's frequency index (as AxisDescriptor.FirstValue counts); the other
    /// bands come from the measurement without serial band, or from the first serial one. Without
    /// serial bands in the partition the spectra are returned as they are.
    /// </summary>
    public static List<CPBSpectrum> CombineSerials(List<CPBSpectrum> spectra, Partition partition)
    {
        if (spectra == null || (partition != null && string.IsNullOrEmpty(partition.SerialBands) && string.IsNullOrEmpty(partition.T2SerialBands)))
            return spectra;
        var combined = new List<CPBSpectrum>();
        foreach (var group in spectra.GroupBy(s => (s.ParameterName, s.SourceNumber, s.PositionNumber, s.DecayNumber)))
        {
            var serials = group.Where(s => s.SerialBand != 0).ToList();
            if (serials.Count == 0)
            {
                combined.AddRange(group);
                continue;
            }
            var baseSpectrum = new CPBSpectrum(group.FirstOrDefault(s => s.SerialBand == 0) ?? serials[0]);
            baseSpectrum.SerialBand = 0;
            foreach (var serial in serials)
            {
                int band = serial.SerialBand - baseSpectrum.AxisDescriptor.FirstValue;
                int bandInSerial = serial.SerialBand - serial.AxisDescriptor.FirstValue;
                if (band < 0 || band >= baseSpectrum.Values.Length || bandInSerial < 0 || bandInSerial >= serial.Values.Length)
                    continue;
                baseSpectrum.Values[band] = serial.Values[bandInSerial];
                if (baseSpectrum.Status != null && serial.Status != null && bandInSerial < serial.Status.Length && band < baseSpectrum.Status.Length)
                    baseSpectrum.Status[band] = serial.Status[bandInSerial];
            }
            combined.Add(baseSpectrum);
        }
        return combined;
    }

    /// <summary>
    /// Removes the stored sequences of a measurement from the current partition's calculation file
    /// or, with allPartitions (the measurement leaves the project), from every partition's file.
    /// The Peltavel storage cannot drop a sequence, so a file is written anew with the other sequences (see
    /// RewriteCalculationFile).
    /// </summary>
    public static void RemoveMeasurementFromCalculationFile(IProject project, MeasurementMetadata measurementMetadata, bool allPartitions = false)
    {
        if (project == null || measurementMetadata == null)
            return;
        var files = allPartitions ? project.PartitionCalculationsFiles.Append(project.CalculationsFile).Distinct().ToList() : new List<string> { project.CalculationsFile };
        string prefix = $"{measurementMetadata.CreationTime:o}{measurementMetadata.Function}";
        foreach (string file in files)
            RewriteCalculationFile(file, list => list.RemoveAll(s => s.Name.StartsWith(prefix) && s.Domaindata.GetValueOrDefault("SerialNumber") == measurementMetadata.SerialNo) > 0);
    }

    /// <summary>
    /// Calculates the averages of the current partition from the stored measurement averages into
    /// project.Averages (and the T2 ensembles): every function measured in the partition or reused
    /// in it, background functions first (the receiving-room averages correct for B2). Values
    /// edited in the result tables replace the calculated ones (see PELTAVELStorageService.BaEdit).
    /// </summary>
    public static void LoadCalculatedAverages(IProject project)
    {
        if (project?.CurrentPartition == null)
            return;
        project.Averages.Clear();
        project.T2EnsembleAverages.Clear();
        var functions = project.MeasurementsMetadata.Select(m => m.Function).Distinct()
            .OrderBy(f => f == SuppFunc.B2 || f == SuppFunc.LF_b2 ? 0 : 1).ThenBy(f => f).ToList();
        var edited = LoadEditedAverages(project.CalculationsFile, project.CurrentPartition.FrequencyRange);
        foreach (SuppFunc function in functions)
        {
            var all = LoadMeasurementsAverages(project.CalculationsFile, project.GetLinkedFunctionMeasurementsMetadata(function), project, function, false, false, true).ToList();
            if (all.Count == 0)
                continue;
            Sequence first = ReadSequences(project.CalculationsFile).FirstOrDefault(s => s.Name.EndsWith(all[0].measurement.ParameterName))
                             ?? CachedSequencesOfAll(project).FirstOrDefault(s => s.Name.EndsWith(all[0].measurement.ParameterName));
            var config = new ParameterConfiguration
            {
                // Reverberation time is averaged under the decay range calculated with (T20/T30), as the results look it up.
                Name = function.GetFunctionName(project.AppSetup.CalculateUsing),
                LocalName = function.GetFunctionName(project.AppSetup.CalculateUsing),
                AveragingMode = first?.Averaging.AveragingMode ?? default,
                Weighting = first?.AcousticalWeighting.AcousticalWeighting ?? default,
                AxisConfiguration = new DataAxisConfiguration(all[0].measurement.AxisDescriptor)
            };
            var included = all.Where(a => !a.MeasurementMetadata.Excluded).Select(a => a.measurement).ToList();
            if (function == SuppFunc.T2 || function == SuppFunc.LF_t2)
                RoomAverageCalculation.CalculateRoomAverageRT(project, config, included, edited, all.Select(a => a.measurement).ToList());
            else
                RoomAverageCalculation.CalculateRoomAverage(project, function, config, included, edited);
        }
    }

    /// <summary>
    /// The decay edits of a measurement, kept in the domain data of its stored sequence (the one
    /// of the parameter when there are several): "EditedSpectrum" (JSON float[], reverberation time
    /// per band, NaN = band not edited, as DecayFunction.EditedSpectrum) and
    /// "EditedRegressionPoints" (JSON, two (time in ms, level) points per band, as
    /// DecayFunction.EditedRegressionPoints). (null, null) when the file holds no edits for it.
    /// </summary>
    public static (float[] spectrum, (double, double)[] regressionPoints) LoadEditedDecay(string calculationsFile, DateTime creationTime, string serialNo, SuppFunc function, string parameterName)
    {
        string prefix = $"{creationTime:o}{function}";
        var edited = ReadSequences(calculationsFile)
            .Where(s => s.Name.StartsWith(prefix) && IsOfSerial(s, serialNo) && s.Domaindata.Contains("EditedSpectrum"))
            .OrderBy(s => !string.IsNullOrEmpty(parameterName) && s.Name.Contains(parameterName) ? 0 : 1)
            .FirstOrDefault();
        if (edited == null)
            return (null, null);
        var spectrum = JsonConvert.DeserializeObject<float[]>(edited.Domaindata["EditedSpectrum"].ValueString ?? "");
        var points = edited.Domaindata.Contains("EditedRegressionPoints")
            ? JsonConvert.DeserializeObject<(double, double)[]>(edited.Domaindata["EditedRegressionPoints"].ValueString ?? "")
            : null;
        return (spectrum, points);
    }

    private static IEnumerable<Sequence> CachedSequencesOfAll(IProject project)
    {
        List<string> files;
        lock (_reusedCalculationFiles)
            files = _reusedCalculationFiles.Values.Concat(project.PartitionCalculationsFiles).Distinct().ToList();
        return files.SelectMany(ReadSequences);
    }
}
