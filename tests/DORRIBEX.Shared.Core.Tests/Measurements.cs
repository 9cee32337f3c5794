using System.Xml.Linq;
using DORRIBEX.Shared.Core.Models;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>
/// A 2255 measurement as the core lays out its files in Meas/&lt;id&gt;/MeasurementFiles: a total file (stop and
/// elapsed time, LAeq of the whole run) and a logging file (LoggingPeriodTime of 1 s, the FullDose quality, one LAeq a second).
/// Levels are stored in hundredths of a dB, as the core writes them (GetdB100).
/// </summary>
public static class Measurements
{
    public static Measurement Open(Project project, float total, params float[] logged)
    {
        var folder = Core.Files.GetUniqueMeasurementFolder(project, Guid.NewGuid());
        var files = Path.Combine(folder, "MeasurementFiles");
        Write(Path.Combine(files, "m.total.peltavel"), Core.Start, logged.Length, total);
        Write(Path.Combine(files, "m.logging.peltavel"), Core.Start, 0, logged);
        var measurement = new Measurement(project, folder);
        project.Measurements.Add(measurement);
        return measurement;
    }

    internal static void Write(string path, DateTimeOffset start, int totalSeconds, params float[] levels)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var storage = Storage.Create(path, StreamMode.SequentialWrite);
        storage.MeasurementChain = new XElement("Configuration", new XElement("Frame", new XElement("Module", new XAttribute("Type", "2255"),
            new XAttribute("SerialNumber", "100001"), new XAttribute("SoftwareType", "BZ7300"), new XAttribute("SoftwareVersion", "4.7"))));
        storage.AddLicense("BZ-7300-1", "1", "2099-12-31");
        var table = storage.AddClockSource().AddTable();
        table.StartTime = new StartTime(start, new BKTimeSpan());
        if (totalSeconds > 0)
        {
            var seconds = BKTimeSpan.FromSeconds(totalSeconds);
            table.AddSequence<BKTimeSpan>(FunctionType.Instantaneous, "StopTime", IndexMappingType.Constant, false).IndexMapping.InitialValue = seconds;
            table.AddSequence<BKTimeSpan>(FunctionType.Instantaneous, "ElapsedTime", IndexMappingType.Constant, false).IndexMapping.InitialValue = seconds;
        }
        else
        {
            table.AddSequence<BKTimeSpan>(FunctionType.Instantaneous, "StartTime", IndexMappingType.Linear, true).IndexMapping.LinearDelta = BKTimeSpan.FromSeconds(1);
            table.AddSequence<BKTimeSpan>(FunctionType.Instantaneous, "LoggingPeriodTime", IndexMappingType.Constant, false).IndexMapping.InitialValue = BKTimeSpan.FromSeconds(1);
        }
        var quality = table.AddSequence<DataQuality>(FunctionType.Custom, "DataQuality", IndexMappingType.Constant, false);
        var fullDose = totalSeconds > 0 ? null : table.AddSequence<DataQuality>(FunctionType.Custom, "FullDose", IndexMappingType.Constant, false);
        var laeq = table.AddSequence<short>(FunctionType.FirFilteredSquaretimeresponse, "LAeq");
        laeq.AcousticalWeighting = new AcousticalWeightingDescriptorGroup(laeq) { AcousticalWeighting = AcousticalWeightingType.A };
        storage.Save(false);
        table.CreateDataBuffers(levels.Length, true);
        quality.Deviations.Add(new Deviation<DataQuality>(0, new DataQuality(DataValidity.Unknown)));
        fullDose?.Deviations.Add(new Deviation<DataQuality>(0, new DataQuality(DataValidity.Valid)));
        for (int i = 0; i < levels.Length; i++)
            laeq.Data[i, 0] = (short)Math.Round(levels[i] * 100);
        table.Write(0, levels.Length, 0);
    }

    /// <summary>
    /// As <see cref="Open(Project, float, float[])"/>, recorded by an instrument that lists the given options among its
    /// licences in the total file (the Lden and Ldn values of a logging need the option BZ-7405).
    /// </summary>
    public static Measurement Open(Project project, string[] options, float total, params float[] logged)
    {
        var unlicensed = Open(project, total, logged);
        var folder = unlicensed.MeasurementFolder;
        using (var storage = Storage.Open(Path.Combine(folder, "MeasurementFiles", "m.total.peltavel"), StreamMode.RandomModify, true))
        {
            foreach (var option in options)
                storage.AddLicense(option, "1", "2099-12-31");
            storage.SaveWithData(false);
        }
        project.Measurements.Remove(unlicensed);
        var measurement = new Measurement(project, folder);
        project.Measurements.Add(measurement);
        return measurement;
    }
}
