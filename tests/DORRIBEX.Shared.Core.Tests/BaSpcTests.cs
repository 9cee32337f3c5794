using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Tests;

// Speech privacy class of an SPC partition as the apps compute it (SPCCalculations.CalculateAverages):
// the measured averages come from the partition's calculation file, one third-octave sequence per
// measurement named by its creation time and function; the single values are taken over 160 Hz..5 kHz.
public class BaSpcTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    private static IProject Calculate(params (SuppFunc function, int source, int position, float level)[] measured)
    {
        var service = new BaProjectService(Core.Files, Mvx.IoCProvider.Resolve<IMvxTextProvider>(), Mvx.IoCProvider.Resolve<ISettings>(), Mvx.IoCProvider.Resolve<IDeviceInfo>());
        var project = service.CurrentProject;
        project.AppSetup = new ProjectAppSetup();
        project.CurrentTestType = SuppTask.SPC;
        Directory.CreateDirectory(Path.GetDirectoryName(project.CalculationsFile));
        using (var storage = Storage.Create(project.CalculationsFile, StreamMode.SequentialWrite))
        {
            var table = storage.AddClockSource().AddTable();
            for (int k = 0; k < measured.Length; k++)
            {
                var (function, source, position, _) = measured[k];
                var time = Core.Start.DateTime.AddMinutes(k);
                project.MeasurementsMetadata.Add(new MeasurementMetadata { CreationTime = time, Function = function, TestType = SuppTask.SPC, SerialNo = "100001", SourceNumber = source, Position = position });
                var sequence = table.AddSequence<float>(FunctionType.LeqSpectrum, $"{time:o}{function}");
                (sequence.DataAxis.CpbFirstBand, sequence.DataAxis.CpbNumberFractions, sequence.DataAxis.Length) = (11, 3, 33);
                sequence.Domaindata.Set(new MetadataItem<string>("SerialNumber", "100001"));
            }
            storage.Save(false);
            table.CreateDataBuffers(1, true);
            for (int k = 0; k < measured.Length; k++)
                for (int band = 0; band < 33; band++)
                    ((Sequence<float>)table.Sequences[k]).Data[0, band] = measured[k].level;
            table.Write(0, 1, 0);
        }
        SPCCalculations.CalculateAverages(service);
        return project;
    }

    private static IEnumerable<(int, float)> Single(IProject project, string name) =>
        project.SPCResults.Single(r => r.Key.Name == name).Value.Select(v => (v.PositionNumber, (float)Math.Round(v.Value, 2)));

    [Test]
    public void SpcIsTheLevelDifferencePlusTheBackground()
    {
        // Lr is 15 dB above the background, so it is not corrected: SPC = (Ls - Lr) + Lb = 30 + 35
        var project = Calculate((SuppFunc.Ls, 1, 1, 80), (SuppFunc.Lr, 1, 1, 50), (SuppFunc.Lb, 1, 1, 35));
        Assert.That(Single(project, "SPC"), Is.EqualTo(new[] { (1, 65f) }));
    }

    [Test]
    public void EachSourceCountsOnceInTheSourceRoomLevel()
    {
        // source 1 at two positions, source 2 at one: Ls = 10 lg((10^8 + 10^7) / 2) = 77.40 dB, not the mean of all three
        var project = Calculate((SuppFunc.Ls, 1, 1, 80), (SuppFunc.Ls, 1, 2, 80), (SuppFunc.Ls, 2, 1, 70));
        Assert.That(Single(project, "Ls"), Is.EqualTo(new[] { (0, 77.4f) }));
    }
}
