using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;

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
    public static IReadOnlyList<Sequence> CachedSequences(IProject project)
    {
        string file = project?.CalculationsFile;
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
}
