/*
 * Builds a BA project with one partition and two B2 positions written into its calculation file,
 * loads the averages from that file, then edits and reverts them through PELTAVELStorageService.
 * Project() must run first in every test, since the edit, revert and decay calls all read the
 * partition and averages it sets up. Cell() and B2() address the same band: the edit goes in by
 * partition band, the check reads it back by displayed column.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Tests;

// Editing a BA result table: a cell of the room average or of a position row is stored in the
// partition's calculation file and comes back over the calculated value; reverting brings the calculated one back.
public class BaEditTests
{
    /// <summary>
    /// Project() relies on Core.Files and on services resolved from Mvx.IoCProvider, so each test
    /// runs between Core.Wire and Core.Unwire.
    /// </summary>
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    // Two B2 positions at 40 and 50 dB in every band: room average 10 lg((10^4 + 10^5) / 2) = 47.40 dB.
    private static (IProject project, Measurement first) Project()
    {
        var project = new BaProjectService(Core.Files, Mvx.IoCProvider.Resolve<IMvxTextProvider>(), Mvx.IoCProvider.Resolve<ISettings>(), Mvx.IoCProvider.Resolve<IDeviceInfo>()).CurrentProject;
        project.AppSetup = new ProjectAppSetup();
        project.CurrentTestType = SuppTask.Airborne;
        // PartitionID 1 is the partition that every edited cell and decay call names.
        project.Partitions.Add(project.CurrentPartition = new Partition { PartitionID = 1, FrequencyRange = new FrequencyRangeSetting(0, 3, 32, false, 11, 26, true, true) });
        // The loaded measurement gives the positions their serial number and start time.
        var first = Core.AddMeasurement((Project)project);
        // The calculation file's folder has to exist before Storage.Create writes the file there.
        Directory.CreateDirectory(Path.GetDirectoryName(project.CalculationsFile));
        using (var storage = Storage.Create(project.CalculationsFile, StreamMode.SequentialWrite))
        {
            var table = storage.AddClockSource().AddTable();
            foreach (int position in new[] { 1, 2 })
            {
                // Position 1 starts with the measurement, position 2 one minute later; the
                // sequence name repeats this time, the same one stored as the metadata's
                // CreationTime.
                var time = first.StartDateTimeOffset.DateTime.AddMinutes(position - 1);
                project.MeasurementsMetadata.Add(new MeasurementMetadata { CreationTime = time, Function = SuppFunc.B2, TestType = SuppTask.Airborne, SerialNo = first.SerialNumber, SourceNumber = 1, Position = position });
                var sequence = table.AddSequence<float>(FunctionType.LeqSpectrum, $"{time:o}B2");
                (sequence.DataAxis.CpbFirstBand, sequence.DataAxis.CpbNumberFractions, sequence.DataAxis.Length) = (11, 3, 33);
                sequence.Domaindata.Set(new MetadataItem<string>("SerialNumber", first.SerialNumber));
            }
            // The table layout is saved before buffers are made, filled and written as record 0.
            storage.Save(false);
            table.CreateDataBuffers(1, true);
            // Position 1 is 40 dB and position 2 is 50 dB in all 33 bands.
            for (int band = 0; band < 33; band++)
                (((Sequence<float>)table.Sequences[0]).Data[0, band], ((Sequence<float>)table.Sequences[1]).Data[0, band]) = (40, 50);
            table.Write(0, 1, 0);
        }
        // Fills project.Averages from the file, so B2 reads 47.40 dB in every column.
        PELTAVELStorageService.LoadCalculatedAverages(project);
        return (project, first);
    }

    // The table's column 2: PositionIndex counts from the partition's first band, the averages from the first displayed one.
    private static float B2(IProject project, int column = 2) => (float)Math.Round(project.Averages.Single(a => a.Key.Name == "B2").Value.Values[column], 2);

    /// <summary>
    /// Adding OffsetDisplay turns the displayed column 2 into the partition band index, so the edit
    /// lands where B2(project) reads.
    /// </summary>
    private static EditedCellData Cell(IProject project, float value) =>
        new() { Value = value, PositionIndex = 2 + project.CurrentPartition.FrequencyRange.OffsetDisplay, Function = "B2", PartitionID = 1 };

    [Test]
    public void EditedAverageCellComesBackAndRevertRestoresTheCalculatedValue()
    {
        var (project, _) = Project();
        // Only column 2 changes to 55 dB; column 3 stays calculated and OriginalValues keeps 47.40
        // dB.
        PELTAVELStorageService.EditAveragesData(project, Cell(project, 55), "", null, false);
        Assert.That((B2(project), B2(project, 3)), Is.EqualTo((55f, 47.4f)));
        Assert.That(project.Averages.Single(a => a.Key.Name == "B2").Value.OriginalValues[2], Is.EqualTo(47.4f).Within(0.01f));

        // Reverting the same cell puts the calculated 47.40 dB back.
        PELTAVELStorageService.RevertAveragesData(project, Cell(project, 55), "");
        Assert.That(B2(project), Is.EqualTo(47.4f));
    }

    [Test]
    public void PositionEditEntersTheAverageAndOnlyAStoredEditIsReverted()
    {
        var (project, first) = Project();
        // position 1 set to 50 dB: both positions 50 dB
        PELTAVELStorageService.UpdateCalculatedAverages(project, first, Cell(project, 50), false, false);
        Assert.That(B2(project), Is.EqualTo(50f));

        // The first revert finds the stored position edit and returns true; once it is gone, a
        // second revert returns false.
        Assert.That(PELTAVELStorageService.RevertMeasurementData(project, first, Cell(project, 50)), Is.True);
        Assert.That(B2(project), Is.EqualTo(47.4f));
        // nothing edited in the table any more (a decay edit is reset by the caller instead)
        Assert.That(PELTAVELStorageService.RevertMeasurementData(project, first, Cell(project, 50)), Is.False);
    }

    // The edited ensemble-average decay of a partition (band 1 kHz and its regression line) is stored in its calculation file.
    [Test]
    public void EditedEnsembleDecayAverageComesBackFromThePartition()
    {
        var (project, _) = Project();
        // Before any save the partition holds no edited decay, so both parts load as null.
        Assert.That(PELTAVELStorageService.LoadEditedSpectrumDecayAverage(project, 1), Is.EqualTo(((CPBSpectrum)null, ((double, double)[])null)));
        var axis = new AxisDescriptor(AxisType.CPB10, 11, 3, 33);
        // 401 samples at 80 dB up to sample 20, then 0.2 dB a sample down to the 20 dB floor at
        // sample 320.
        var spectra = Enumerable.Range(0, 401).Select(k => new CPBSpectrum { AxisDescriptor = axis, Values = Enumerable.Repeat(Math.Clamp(80 - 0.2f * (k - 20), 20f, 80f), 33).ToArray() }).ToList();
        var decay = new DecayFunction(new ParameterConfiguration { Name = "T20", AxisConfiguration = new DataAxisConfiguration(axis) }, "T20",
            ReverberationCalculation.CalculateReverberation(axis, spectra, Excitation.InterruptedNoise, 50, 5, 20, 0, 400, SuppStd.ISO, project.CurrentPartition), DateTime.Today, false, 0);
        // NaN marks unedited entries: one value per band, two regression points per band.
        var (values, points) = (Enumerable.Repeat(float.NaN, 33).ToArray(), Enumerable.Repeat((double.NaN, double.NaN), 66).ToArray());
        (values[19], points[38], points[39]) = (1.2f, (100, 70), (900, 40));
        decay.SetEditedData(values, points);

        PELTAVELStorageService.SaveEditedSpectrumDecayAverage(project, 1, decay);

        // The loaded spectrum and points must equal exactly what SetEditedData was given, NaN
        // entries included.
        var (spectrum, loaded) = PELTAVELStorageService.LoadEditedSpectrumDecayAverage(project, 1);
        Assert.That((spectrum.Values, loaded), Is.EqualTo((values, points)));
    }
}
