using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using Newtonsoft.Json;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Services.Measuring;

/// <summary>
/// Writing the building-acoustics calculation files: a measurement's stored average (its sequence
/// "{CreationTime:o}{Function}..."), the values edited in the result tables and the decay edits.
/// A band edited in a measurement's row keeps its calculated value in the sequence's domain data
/// "OriginalValues" (JSON float[], NaN = band not edited) and gets the MANUAL status bit. An edited
/// average is the sequence "{average name}Edited" (row 0: the edited bands on the partition's axis,
/// NaN = not edited); the edited ensemble decay keeps its regression points there as well.
/// </summary>
public partial class PELTAVELStorageService
{
    private const string EditedSuffix = "Edited";

    /// <summary>A sequence of a calculation file as it is written again.</summary>
    private sealed class StoredSequence
    {
        public string Name;
        public Sequence Template;
        public AxisDescriptor Axis;
        public Dictionary<string, string> Domaindata = new();
        public float[] Values;
    }

    /// <summary>
    /// Reads all sequences of the file, lets <paramref name="change"/> change the list and writes
    /// the file anew when it returns true (the Peltavel storage cannot change a written sequence). New sequences
    /// take function, axis and weighting from their template or, without one, are Leq spectra on
    /// their Axis.
    /// </summary>
    private static void RewriteCalculationFile(string file, Func<List<StoredSequence>, bool> change)
    {
        if (string.IsNullOrEmpty(file))
            return;
        lock (_calculationSequences)
        {
            Storage source = File.Exists(file) && new FileInfo(file).Length > 0 ? Storage.Open(file, StreamMode.RandomRead, true) : null;
            string tempDir = null;
            try
            {
                var list = source?.Sequences.Select(s => new StoredSequence
                {
                    Name = s.Name, Template = s, Values = ((Sequence<float>)s).Data.GetRow(0).ToArray(),
                    Domaindata = s.Domaindata.ToDictionary(d => d.Name, d => d.ValueString)
                }).ToList() ?? new List<StoredSequence>();
                if (!change(list))
                    return;
                tempDir = Directory.CreateTempSubdirectory().FullName;
                using (var target = Storage.Create(Path.Combine(tempDir, Path.GetFileName(file)), StreamMode.SequentialWrite))
                {
                    Table table = target.AddClockSource().AddTable();
                    var copies = new List<Sequence<float>>();
                    foreach (StoredSequence stored in list)
                    {
                        var copy = table.AddSequence<float>(stored.Template?.FunctionType ?? FunctionType.LeqSpectrum, stored.Name);
                        if (stored.Template != null)
                        {
                            copy.DataAxis = stored.Template.DataAxis;
                            copy.Averaging = stored.Template.Averaging;
                            copy.AcousticalWeighting = stored.Template.AcousticalWeighting;
                        }
                        else
                            (copy.DataAxis.CpbFirstBand, copy.DataAxis.CpbNumberFractions, copy.DataAxis.Length) = (stored.Axis.FirstValue, stored.Axis.Delta, stored.Values.Length);
                        foreach (var item in stored.Domaindata)
                            copy.Domaindata.Set(new MetadataItem<string>(item.Key, item.Value));
                        copies.Add(copy);
                    }
                    target.Save(false);
                    if (list.Count > 0)
                    {
                        table.CreateDataBuffers(1, true);
                        for (int k = 0; k < list.Count; k++)
                            for (int i = 0; i < copies[k].VectorLength && i < list[k].Values.Length; i++)
                                copies[k].Data[0, i] = list[k].Values[i];
                        table.Write(0, 1, 0);
                    }
                }
            }
            finally
            {
                source?.Dispose();
            }
            if (File.Exists(file))
                Storage.Delete(file);
            foreach (string part in Directory.GetFiles(tempDir))
                File.Move(part, Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileName(part)), true);
            Directory.Delete(tempDir);
            _calculationSequences.Remove(file);
        }
    }

    private static string CalculationsFileOf(IProject project, int partitionId) =>
        project.Partitions.FirstOrDefault(p => p.PartitionID == partitionId) is { } partition && partition != project.CurrentPartition
            ? Path.Combine(Path.GetDirectoryName(project.CalculationsFile)!, $"calculations{partitionId}.peltavel")
            : project.CalculationsFile;

    private static MeasurementMetadata MetadataOf(IProject project, Measurement measurement) =>
        project.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == measurement.StartDateTimeOffset.DateTime && m.SerialNo == measurement.SerialNumber);

    /// <summary>The stored sequence of a measurement; of several (T20 and T30), the one the project calculates with.</summary>
    private static StoredSequence SequenceOf(List<StoredSequence> list, IProject project, DateTime creationTime, string serialNo, SuppFunc function)
    {
        var all = list.Where(s => s.Name.StartsWith($"{creationTime:o}{function}") && s.Domaindata.TryGetValue("SerialNumber", out var serial) && serial == serialNo).ToList();
        return all.FirstOrDefault(s => s.Name.EndsWith(project.AppSetup.CalculateUsing.ToString())) ?? all.FirstOrDefault();
    }

    private static long[] StatusOf(StoredSequence stored) =>
        JsonConvert.DeserializeObject<long[]>(stored.Domaindata.GetValueOrDefault("Status") ?? "") ?? Enumerable.Repeat(CalculationSupport.DATAPRESENT, stored.Values.Length).ToArray();

    private static float[] OriginalsOf(StoredSequence stored) =>
        stored.Domaindata.TryGetValue("OriginalValues", out var json) ? JsonConvert.DeserializeObject<float[]>(json) : Enumerable.Repeat(float.NaN, stored.Values.Length).ToArray();

    /// <summary>
    /// The edited averages of a calculation file by average name, on the display axis of the
    /// partition (as RoomAverageCalculation.ApplyEditedAverage takes them).
    /// </summary>
    private static Dictionary<string, float[]> LoadEditedAverages(string calculationsFile, FrequencyRangeSetting range) =>
        ReadSequences(calculationsFile).Where(s => s.Name.EndsWith(EditedSuffix) && !s.Domaindata.Contains("SerialNumber"))
            .GroupBy(s => s.Name[..^EditedSuffix.Length])
            .ToDictionary(g => g.Key, g => ((Sequence<float>)g.First()).Data.GetRow(0).Skip(range?.OffsetDisplay ?? 0).ToArray());

    /// <summary>
    /// The average an edited cell belongs to: the storage key (source "S1", relation "S1R1" or
    /// empty) with the cell's function; a reverberation average may be named by the decay range
    /// the project calculates with (T20/T30).
    /// </summary>
    private static string AverageNameOf(IProject project, string averageStorageKey, string function)
    {
        string name = averageStorageKey + function;
        string byRange = averageStorageKey + project.AppSetup.CalculateUsing;
        return project.Averages.Keys.Any(k => k.Name == name) || !project.Averages.Keys.Any(k => k.Name == byRange) ? name : byRange;
    }

    /// <summary>
    /// Stores the current result of a measurement as its average in the calculation file and
    /// recalculates the partition's averages: the decay (with its edits) of a reverberation
    /// measurement, else the levels of its total-minus-exclude (or total) marker. Bands edited in
    /// the table keep their edited value; their calculated value is updated. A measurement without
    /// a stored sequence gets one.
    /// </summary>
    public static void UpdateCalculatedAverages(IProject project, Measurement measurement)
    {
        var meta = project == null || measurement == null ? null : MetadataOf(project, measurement);
        if (meta == null)
            return;
        var decay = measurement.Markers?.LastOrDefault(m => m.RangeFunctions?.OfType<DecayFunction>().Any() == true)?.RangeFunctions.OfType<DecayFunction>().First();
        // A reverberation measurement is stored from its decay only; its total levels are no result.
        var result = decay?.ResultCPBSpectrum() ?? (meta.Function is SuppFunc.T2 or SuppFunc.LF_t2 ? null : measurement.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.TotalMinusExclude)
                                                     ?? measurement.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.Total))
            ?.RangeFunctions?.OfType<SpectrumDoseAddFunction>().FirstOrDefault()?.ResultCPBSpectrum();
        if (result?.Values != null)
            RewriteCalculationFile(project.CalculationsFile, list =>
            {
                var stored = SequenceOf(list, project, meta.CreationTime, meta.SerialNo, meta.Function);
                if (stored == null)
                    list.Add(stored = new StoredSequence
                    {
                        Name = $"{meta.CreationTime:o}{meta.Function}", Axis = result.AxisDescriptor, Values = new float[result.Values.Length],
                        Domaindata = { ["SerialNumber"] = meta.SerialNo }
                    });
                float[] originals = OriginalsOf(stored);
                long[] status = StatusOf(stored);
                // The bands are matched by frequency: the result may start at another band than the stored sequence.
                int shift = (stored.Template?.DataAxis.CpbFirstBand ?? stored.Axis.FirstValue) - result.AxisDescriptor.FirstValue;
                for (int i = Math.Max(0, -shift); i < stored.Values.Length && i + shift < result.Values.Length; i++)
                {
                    if (!float.IsNaN(originals[i]))
                        originals[i] = result.Values[i + shift];
                    else
                    {
                        stored.Values[i] = result.Values[i + shift];
                        if (result.Status != null && i < status.Length)
                            status[i] = result.Status[i + shift];
                    }
                }
                stored.Domaindata["Status"] = JsonConvert.SerializeObject(status);
                if (originals.Any(v => !float.IsNaN(v)))
                    stored.Domaindata["OriginalValues"] = JsonConvert.SerializeObject(originals);
                if (decay != null)
                {
                    stored.Domaindata["EditedSpectrum"] = JsonConvert.SerializeObject(decay.EditedSpectrum.Values);
                    stored.Domaindata["EditedRegressionPoints"] = JsonConvert.SerializeObject(decay.EditedRegressionPoints);
                }
                return true;
            });
        LoadCalculatedAverages(project);
    }

    /// <summary>
    /// After a measurement was moved to another function (or partition, the current one): its
    /// stored sequences under the former function, in whichever partition file they are, go to the
    /// current calculation file under its new function; then the averages are recalculated.
    /// </summary>
    public static void UpdateCalculatedAverages(IProject project, Measurement measurement, SuppFunc function)
    {
        var meta = project == null || measurement == null ? null : MetadataOf(project, measurement);
        if (meta == null)
            return;
        string prefix = $"{meta.CreationTime:o}{function}";
        bool IsMoved(StoredSequence s) => s.Name.StartsWith(prefix) && s.Domaindata.GetValueOrDefault("SerialNumber") == meta.SerialNo;
        var moved = new List<StoredSequence>();
        foreach (string file in project.PartitionCalculationsFiles.Append(project.CalculationsFile).Distinct().Where(f => f != project.CalculationsFile))
            RewriteCalculationFile(file, list =>
            {
                moved.AddRange(list.Where(IsMoved).Select(s => new StoredSequence
                    { Name = s.Name, Axis = new DataAxisConfiguration(s.Template).AxisDescriptor, Values = s.Values, Domaindata = s.Domaindata }));
                return list.RemoveAll(IsMoved) > 0;
            });
        RewriteCalculationFile(project.CalculationsFile, list =>
        {
            list.AddRange(moved);
            foreach (var s in list.Where(IsMoved))
                s.Name = $"{meta.CreationTime:o}{meta.Function}{s.Name[prefix.Length..]}";
            return moved.Count > 0 || list.Any(s => s.Name.StartsWith($"{meta.CreationTime:o}{meta.Function}"));
        });
        LoadCalculatedAverages(project);
    }

    /// <summary>
    /// A value edited in a measurement's row of a result table: the band at the cell's position
    /// (index on the partition's axis) takes the value, its calculated value is kept; with revert
    /// the calculated value comes back. The averages are recalculated unless keepAverages.
    /// Returns whether a table edit was stored for the band (a reverberation time edited only in
    /// the decay plot has none: it is reverted by resetting the decay).
    /// </summary>
    public static bool UpdateCalculatedAverages(IProject project, Measurement measurement, EditedCellData editedCellData, bool revert, bool keepAverages)
    {
        var meta = project == null || measurement == null || editedCellData == null ? null : MetadataOf(project, measurement);
        if (meta == null)
            return false;
        bool stored = false;
        RewriteCalculationFile(CalculationsFileOf(project, editedCellData.PartitionID), list =>
        {
            var sequence = SequenceOf(list, project, meta.CreationTime, meta.SerialNo, meta.Function);
            int band = editedCellData.PositionIndex;
            if (sequence == null || band < 0 || band >= sequence.Values.Length)
                return false;
            float[] originals = OriginalsOf(sequence);
            long[] status = StatusOf(sequence);
            stored = !float.IsNaN(originals[band]);
            if (revert)
            {
                if (!stored)
                    return false;
                sequence.Values[band] = originals[band];
                originals[band] = float.NaN;
                CalculationSupport.Clr(ref status[band], CalculationSupport.MANUAL);
            }
            else
            {
                if (!stored)
                    originals[band] = sequence.Values[band];
                sequence.Values[band] = (float)editedCellData.Value;
                CalculationSupport.Set(ref status[band], CalculationSupport.MANUAL);
                stored = true;
            }
            sequence.Domaindata["Status"] = JsonConvert.SerializeObject(status);
            sequence.Domaindata["OriginalValues"] = JsonConvert.SerializeObject(originals);
            return true;
        });
        if (!keepAverages)
            LoadCalculatedAverages(project);
        return stored;
    }

    /// <summary>Reverts a value edited in a measurement's row; see UpdateCalculatedAverages.</summary>
    public static bool RevertMeasurementData(IProject project, Measurement measurement, EditedCellData editedCellData) =>
        UpdateCalculatedAverages(project, measurement, editedCellData, true, false);

    /// <summary>
    /// A value edited in an average's row: stored in the band of the average's "Edited" sequence
    /// (in the calculation file of the cell's partition unless a file is given); with revert the
    /// band is cleared and a sequence without edits is dropped. The averages are recalculated, the
    /// edits put over the calculated values.
    /// </summary>
    public static void EditAveragesData(IProject project, EditedCellData editedCellData, string averageStorageKey, string calculationsFile = null, bool revert = false)
    {
        if (project == null || editedCellData == null)
            return;
        string name = AverageNameOf(project, averageStorageKey ?? "", editedCellData.Function) + EditedSuffix;
        RewriteCalculationFile(calculationsFile ?? CalculationsFileOf(project, editedCellData.PartitionID), list =>
        {
            var edited = list.FirstOrDefault(s => s.Name == name);
            var template = list.FirstOrDefault(s => s.Domaindata.ContainsKey("SerialNumber"));
            if (edited == null && (revert || template == null))
                return false;
            if (edited == null)
                list.Add(edited = new StoredSequence { Name = name, Template = template.Template, Values = Enumerable.Repeat(float.NaN, template.Values.Length).ToArray() });
            if (editedCellData.PositionIndex < 0 || editedCellData.PositionIndex >= edited.Values.Length)
                return false;
            edited.Values[editedCellData.PositionIndex] = revert ? float.NaN : (float)editedCellData.Value;
            if (edited.Values.All(float.IsNaN) && !edited.Domaindata.ContainsKey("EditedRegressionPoints"))
                list.Remove(edited);
            return true;
        });
        LoadCalculatedAverages(project);
    }

    /// <summary>Reverts a value edited in an average's row; see EditAveragesData.</summary>
    public static void RevertAveragesData(IProject project, EditedCellData editedCellData, string averageStorageKey) =>
        EditAveragesData(project, editedCellData, averageStorageKey, null, true);

    /// <summary>
    /// The edits of the ensemble-average decay of the partition (the selected T2 relation, else the
    /// room's total): reverberation time per band (NaN = not edited) and the regression points, as
    /// DecayFunction.SetEditedData takes them; (null, null) without edits.
    /// </summary>
    public static (CPBSpectrum spectrum, (double, double)[] extremesOffsets_dB) LoadEditedSpectrumDecayAverage(IProject project, int partitionId)
    {
        string name = (project?.T2EnsembleAverage?.Relation ?? AverageNameOf(project, "", SuppFunc.T2.ToString())) + EditedSuffix;
        var edited = project == null ? null : ReadSequences(CalculationsFileOf(project, partitionId)).FirstOrDefault(s => s.Name == name && s.Domaindata.Contains("EditedRegressionPoints"));
        if (edited == null)
            return (null, null);
        var spectrum = new CPBSpectrum
        {
            AxisDescriptor = new DataAxisConfiguration(edited).AxisDescriptor, ParameterName = name, LocalName = name,
            BBParameters = new List<BroadbandValue>(), Values = ((Sequence<float>)edited).Data.GetRow(0).ToArray()
        };
        return (spectrum, JsonConvert.DeserializeObject<(double, double)[]>(edited.Domaindata["EditedRegressionPoints"].ValueString ?? ""));
    }

    /// <summary>
    /// Stores the edits of the ensemble-average decay of the partition (see
    /// LoadEditedSpectrumDecayAverage); the edited bands also replace the values of that average.
    /// </summary>
    public static void SaveEditedSpectrumDecayAverage(IProject project, int partitionId, DecayFunction decay)
    {
        if (project == null || decay == null)
            return;
        string name = (project.T2EnsembleAverage?.Relation ?? AverageNameOf(project, "", SuppFunc.T2.ToString())) + EditedSuffix;
        RewriteCalculationFile(CalculationsFileOf(project, partitionId), list =>
        {
            list.RemoveAll(s => s.Name == name);
            if (decay.EditedSpectrum.Values.Any(v => !float.IsNaN(v)))
                list.Add(new StoredSequence
                {
                    Name = name, Axis = decay.EditedSpectrum.AxisDescriptor, Values = (float[])decay.EditedSpectrum.Values.Clone(),
                    Domaindata = { ["EditedRegressionPoints"] = JsonConvert.SerializeObject(decay.EditedRegressionPoints) }
                });
            return true;
        });
        LoadCalculatedAverages(project);
    }
}
