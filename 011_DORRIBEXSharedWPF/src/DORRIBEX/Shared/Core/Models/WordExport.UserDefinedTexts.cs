/*
 * Fills a Hashtable with the placeholder texts for one partition's page of a Word test report,
 * keyed by names such as "Client", "Description" or "ReceivingRoomVolume". Most values come from
 * the partition's own report settings first, then from the project's AppSetup, then from the
 * supplied defaults, and finally from an empty string. Fixed wording comes from the localized text
 * provider and is formatted with room names, position counts and units. The partition's test type
 * decides which keys are added at all. Hashtable.Add throws on an existing key, so each key is
 * added at most once per call and the table passed in must not already hold any of them.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class WordExport
    {
        public static void AddUserDefinedTexts(
            IProject project, Partition partition,
            Hashtable texts,
            MvvmCross.Localization.IMvxTextProvider textProvider,
            string defaultSignature, string defaultTestInstitute,
            bool useTextSignature, bool useImperialUnits,
            int currentPageNr, int totalPageNr,
            BckSpectrumsWrapper BckSpectrums)
        {
            // --- Standard Header Info ---
            texts.Add("Client", partition.Client ?? project.AppSetup.ReportSettingsClient ?? string.Empty);
            // With no date of signature set on the partition or the project, today's date is used,
            // in the current culture's short format.
            texts.Add("Date", partition.ReportSettingsDateOfSignature ?? project.AppSetup.ReportSettingsDateOfSignature ?? DateTime.Now.Date.ToShortDateString());

            // Find Test Date (Earliest measurement for this partition)
            Measurement measurement = project.CurrentTestType != BACalculation.SuppTask.Facade && project.CurrentTestType != BACalculation.SuppTask.RoomBckMeasurement
                ? project.Measurements.Where(m => m.SourceRoom == partition.SourceRoom && m.ReceiverRoom == partition.ReceiverRoom && m.TestType == partition.TestType).OrderBy(m => m.StartDateTimeOffset).FirstOrDefault()
                : project.Measurements.Where(m => m.ReceiverRoom == partition.ReceiverRoom && m.TestType == partition.TestType).OrderBy(m => m.StartDateTimeOffset).FirstOrDefault();

            // With no stored test date and no matching measurement, the null-conditional chain
            // ends in an empty string.
            texts.Add("DateOfTest", partition.ReportSettingsDateOfTest ?? measurement?.StartDateTimeOffset.Date.ToShortDateString() ?? string.Empty);
            texts.Add("NameOfTestInstitute", partition.ReportSettingsTestInstitute ?? project.AppSetup.ReportSettingsTestInstitute ?? defaultTestInstitute ?? string.Empty);
            // The default report number is the partition's 1-based position in the project. For
            // example, the third partition gives "3". A partition not found in the list gives
            // IndexOf -1, which becomes "0".
            texts.Add("NoOfTestReport", partition.ReportSettingsNoOfReport ?? (project.Partitions.IndexOf(partition) + 1).ToString());
            // When useTextSignature is false, the key is still added but with an empty value,
            // whatever signature is configured.
            texts.Add("Signature", useTextSignature ? partition.ReportSettingsSignature ?? project.AppSetup.ReportSettingsSignature ?? defaultSignature ?? string.Empty : string.Empty);

            // --- Description Logic ---
            var description = string.IsNullOrEmpty(partition.ReportSettingsDescription) ? null : partition.ReportSettingsDescription;

            if (partition.TestType == BACalculation.SuppTask.RoomBckMeasurement)
            {
                // A null receiver room turns into an empty string in the concatenation, which
                // leaves only the localized label and a trailing space.
                texts.Add("Description", description ?? textProvider.GetText("", "", "ReportSettingsBckRoomMeasurementType") + " " + partition.ReceiverRoom?.ToString());
            }
            else if (partition.TestType == BACalculation.SuppTask.SPC)
            {
                // For SPC, the localized format string receives only the source room as its single
                // argument.
                texts.Add("Description", description ?? string.Format(textProvider.GetText("", "", "ReportSettingsDescriptionValueSPC"), partition.SourceRoom?.ToString()));
            }
            else if (partition.TestType == BACalculation.SuppTask.Airborne)
            {
                // The receiver room is dereferenced directly here, while the source room uses the
                // null-conditional operator.
                texts.Add("Description", description ?? string.Format(textProvider.GetText("", "", "ReportSettingsDescriptionValueAirborne"), partition.SourceRoom?.ToString(), partition.ReceiverRoom.ToString()));
            }
            else if (partition.TestType == BACalculation.SuppTask.Impact)
            {
                texts.Add("Description", description ?? string.Format(textProvider.GetText("", "", "ReportSettingsDescriptionValueImpact"), partition.SourceRoom?.ToString(), partition.ReceiverRoom.ToString()));
            }
            else
            {
                // Facade and every test type not handled above use the facade template, which
                // receives only the receiver room.
                texts.Add("Description", description ?? string.Format(textProvider.GetText("", "", "ReportSettingsDescriptionValueFacade"), partition.ReceiverRoom.ToString()));
            }

            // --- Partition Details ---
            texts.Add("Manufacturer", partition.Manufacturer ?? project.AppSetup.ReportSettingsManufacturer ?? string.Empty);
            texts.Add("Product", partition.Product ?? project.AppSetup.ReportSettingsProduct ?? string.Empty);
            texts.Add("TestRoom", partition.TestRoom ?? project.AppSetup.ReportSettingsTestRoom ?? string.Empty);
            texts.Add("TestElement", partition.TestElement ?? project.AppSetup.ReportSettingsTestElement ?? string.Empty);
            // The unit suffix is appended even when no value is set. For example, "250" becomes
            // "250 kg/m²", and an empty value becomes " kg/m²".
            texts.Add("Mass", (partition.ReportSettingsMass ?? project.AppSetup.ReportSettingsMass ?? string.Empty) + " kg/m²");

            if (partition.TestType == BACalculation.SuppTask.Impact)
            {
                // The curing time is reported for impact tests only, so the "Curing" key is
                // missing for every other type.
                texts.Add("Curing", (partition.ReportSettingsCuring ?? project.AppSetup.ReportSettingsCuring ?? string.Empty) + " h");
            }

            texts.Add("Temperature", (partition.ReportSettingsTemperature ?? project.AppSetup.ReportSettingsTemperature ?? string.Empty) + " °C");
            texts.Add("Temperature2", (partition.ReportSettingsTemperature2 ?? project.AppSetup.ReportSettingsTemperature2 ?? string.Empty) + " °C");
            texts.Add("Humidity", (partition.ReportSettingsHumidity ?? project.AppSetup.ReportSettingsHumidity ?? string.Empty) + " %");
            texts.Add("Humidity2", (partition.ReportSettingsHumidity2 ?? project.AppSetup.ReportSettingsHumidity2 ?? string.Empty) + " %");
            texts.Add("Pressure", (partition.ReportSettingsPressure ?? project.AppSetup.ReportSettingsPressure ?? string.Empty) + " MPa");

            // --- Fixed Report Text ---
            texts.Add("StatementOfResults", textProvider.GetText("", "", "reportTextStatementOfResults"));
            // TestMethod, TestProcedure and SummaryResult are added as empty strings, so the keys
            // exist without content.
            texts.Add("TestMethod", string.Empty);

            // Room background and SPC reports get no compliance sentence. For the others, the
            // standard's name is taken from the first list entry that matches both the project's
            // standard and the partition's test type.
            if (partition.TestType != BACalculation.SuppTask.RoomBckMeasurement && partition.TestType != BACalculation.SuppTask.SPC)
                texts.Add("ComplyStandard", string.Format(textProvider.GetText("", "", "ReportTextComplyStandard"), GetStandardList(textProvider).FirstOrDefault(x => x.Standard == project.AppSetup.Standard && x.TestType == partition.TestType).Name));

            var exceptionText = partition.ReportSettingsFollowingException;
            // The exception sentence is added only when the stored text has some non-whitespace
            // content.
            if (!string.IsNullOrWhiteSpace(exceptionText))
                texts.Add("FollowingException", string.Format(textProvider.GetText("", "", "ReportTextFollowingException"), exceptionText));

            texts.Add("Disclaimer", textProvider.GetText("", "", "ReportTextDisclaimer"));
            texts.Add("TestProcedure", string.Empty);

            // --- Detailed Test Procedure (Positions) ---
            texts.Add("LevelMeasurementMethod",
                (partition.TestType == BACalculation.SuppTask.SPC && project?.AppSetup?.SpcIndoorMethod == IndoorMethod.DiscretePoints) ||
                (partition.TestType != BACalculation.SuppTask.SPC && project?.AppSetup?.IndoorMethod == IndoorMethod.DiscretePoints)
                ? textProvider.GetText("", "", "FixedMicrophone")
                : textProvider.GetText("", "", "MovingMicrophone"));

            if (partition.TestType == BACalculation.SuppTask.SPC)
            {
                // The SPC branch adds both the L1 and L2 keys plus the source count itself. The
                // non-SPC block further down is therefore skipped for SPC, which avoids adding
                // those keys twice.
                texts.Add("NumberL1Positions", string.Format(textProvider.GetText("", "", "ReportTextNumberLsPositions"),
                    project?.AppSetup?.SpcIndoorMethod == IndoorMethod.DiscretePoints ? textProvider.GetText("", "", "fixed") : textProvider.GetText("", "", "moving")));
                // Position counts are stored as raw values taken from AppSetup, not as formatted
                // strings.
                texts.Add("L1Positions", project.AppSetup.SPCNoOfSRMic);

                // string.Format is called with no arguments, so the localized text is used as it
                // stands.
                texts.Add("NumberL2Positions", string.Format(textProvider.GetText("", "", "ReportTextNumberReceivingPoints")));
                texts.Add("L2Positions", project.AppSetup.SPCNoOfRPMic);
                texts.Add("NumberOfSourcePositions", project.AppSetup.SPCNoOfSources);
            }
            else if (!(partition.TestType == BACalculation.SuppTask.Impact))
            {
                texts.Add("NumberL1Positions", string.Format(textProvider.GetText("", "", "ReportTextNumberL1Positions"),
                    project?.AppSetup?.IndoorMethod == IndoorMethod.DiscretePoints ? textProvider.GetText("", "", "fixed") : textProvider.GetText("", "", "moving")));
                // Airborne tests use the airborne microphone count. Facade and room background
                // tests both fall to the facade count.
                texts.Add("L1Positions", partition.TestType == BACalculation.SuppTask.Airborne ? project.AppSetup.L1L2L1NoOfMicAirborne : project.AppSetup.L1L2L1NoOfMicFacade);
            }

            // Impact tests add no L1 keys above but do get the L2 and source-position keys here,
            // as do airborne, facade and room background tests.
            if (!(partition.TestType == BACalculation.SuppTask.SPC))
            {
                texts.Add("NumberL2Positions", string.Format(textProvider.GetText("", "", "ReportTextNumberL2Positions"),
                    project?.AppSetup?.IndoorMethod == IndoorMethod.DiscretePoints ? textProvider.GetText("", "", "fixed") : textProvider.GetText("", "", "moving")));
                // The L2 microphone count and the number of sources are both worked out from
                // AppSetup for the partition's test type by helper methods.
                texts.Add("L2Positions", GetL2NoOfMicPosForPartition(project.AppSetup, partition.TestType));
                texts.Add("NumberOfSourcePositions", GetNoOfSourcesForPartition(project.AppSetup, partition.TestType));
            }

            // --- Extra Settings ---
            var evFl = partition.ReportSettingsEvaluateFlanking;
            // The flanking note is skipped for impact tests and whenever the stored text is blank.
            if (partition.TestType != BACalculation.SuppTask.Impact && !string.IsNullOrWhiteSpace(evFl))
                texts.Add("EvaluateFlanking", evFl);

            // The "not complete alone" note appears only when the project's standard is ISO EN
            // 717-1.
            if (project.AppSetup.Standard == BACalculation.SuppStd.ISOEN_717_1)
                texts.Add("NotCompleteAlone", textProvider.GetText("", "", "ReportTextNotCompleteAlone"));

            // --- Environment & Rooms ---
            texts.Add("EnviromentPartitionTitle", textProvider.GetText("", "", "EnviromentPartitionTitle"));

            // Source room keys are added only for test types that have a source room, which means
            // neither facade nor room background.
            if (partition.TestType != BACalculation.SuppTask.Facade && partition.TestType != BACalculation.SuppTask.RoomBckMeasurement)
            {
                texts.Add("SourceRoomTitle", textProvider.GetText("", "", "SourceRoom"));
                texts.Add("SourceRoomName", partition.SourceRoom.Name);
                texts.Add("SourceRoomDescription", partition.SourceRoom.Description ?? string.Empty);
                // The volume is converted when imperial units are requested. Imperial values are
                // shown with two decimals, and metric values use the default numeric format; for
                // example, 50.5 becomes "50.5" followed by the localized cubic-metre unit.
                texts.Add("SourceRoomVolume", $"{MetricImperialUnitConversion(partition.SourceRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString(useImperialUnits ? "0.00" : "")} {textProvider.GetText("", "", useImperialUnits ? "CubicFeet" : "CubicMeter")}");
                texts.Add("SourceRoomInformation", partition.SourceRoom.AdditionalInformation ?? string.Empty);
            }

            if (partition.TestType == BACalculation.SuppTask.RoomBckMeasurement && BckSpectrums != null)
            {
                // The LAeqLUT parameter reads its single level from the LAeq spectrum, and every
                // other parameter reads ResultSpectrum.Value.
                bool isLAeqResult = BckSpectrums.ResultParameter == RoomBackgroundResultParameter.LAeqLUT;
                float result = isLAeqResult ? BckSpectrums.LAeqSpectrum.LAeq : BckSpectrums.ResultSpectrum.Value;

                texts.Add("RatingNoiseType", BckSpectrums.ResultParameter.ToString() + " :");
                // A NaN result is shown as "--- dB" instead of a number.
                texts.Add("RatingNoise", !float.IsNaN(result) ? $"{result} dB" : "--- dB");
                // LAeqLUT results get no band label. LA and LC results are labelled "decisive
                // band" and get the band with " Hz" appended, for example 500 becomes "500 Hz".
                // Any other parameter is labelled "classification" and stores the DecisiveBand
                // value unformatted.
                var bandType = isLAeqResult ? "" : (BckSpectrums.ResultParameter == RoomBackgroundResultParameter.LA || BckSpectrums.ResultParameter == RoomBackgroundResultParameter.LC ? textProvider.GetText("", "", "DecisiveBand") + " :" : textProvider.GetText("", "", "Classification") + " :");
                object bandValue = isLAeqResult ? "" : (BckSpectrums.ResultParameter == RoomBackgroundResultParameter.LA || BckSpectrums.ResultParameter == RoomBackgroundResultParameter.LC ? (object)$"{BckSpectrums.ResultSpectrum.DecisiveBand} Hz" : BckSpectrums.ResultSpectrum.DecisiveBand);

                texts.Add("DecisivebandType", bandType);
                texts.Add("Decisiveband", isLAeqResult ? "" : bandValue);

                texts.Add("ReportingRoomVolumeName", textProvider.GetText("", "", "ReportTextReportingRoomVolume") + ":");
                // A NaN receiver volume leaves the reporting volume empty instead of printing a
                // converted NaN.
                texts.Add("ReportingRoomVolume", !float.IsNaN(partition.ReceiverRoom.Volume) ? $"{MetricImperialUnitConversion(partition.ReceiverRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString(useImperialUnits ? "0.00" : "")} {textProvider.GetText("", "", useImperialUnits ? "CubicFeet" : "CubicMeter")}" : "");
            }

            // Every test type except SPC gets the receiving room and the separating-partition
            // keys, including room background tests, which have already added the reporting-volume
            // keys above.
            if (!(partition.TestType == BACalculation.SuppTask.SPC))
            {
                texts.Add("ReceivingRoomTitle", textProvider.GetText("", "", "ReceivingRoom"));
                texts.Add("ReceivingRoomName", partition.ReceiverRoom.Name);
                texts.Add("ReceivingRoomDescription", partition.ReceiverRoom.Description ?? string.Empty);
                texts.Add("ReceivingRoomVolume", $"{MetricImperialUnitConversion(partition.ReceiverRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString(useImperialUnits ? "0.00" : "")} {textProvider.GetText("", "", useImperialUnits ? "CubicFeet" : "CubicMeter")}");
                texts.Add("ReceivingRoomInformation", partition.ReceiverRoom.AdditionalInformation ?? string.Empty);

                texts.Add("SeparatingPartitionTitle", textProvider.GetText("", "", "SeparatingPartitionTitle"));
                // The common area is converted and formatted by the same rules as the volumes,
                // using square-foot or square-metre units.
                texts.Add("SeparatingPartitionCommonArea", $"{MetricImperialUnitConversion(partition.Area, GeometricUnitType.Area, useImperialUnits).ToString(useImperialUnits ? "0.00" : "")} {textProvider.GetText("", "", useImperialUnits ? "SquareFeet" : "SquareMeter")}");
                texts.Add("SeparatingPartitionInformation", partition.ReportSettingsCommonSurfaceAreaInformation ?? string.Empty);
            }

            // A page number is added only for multi-page reports. The current page and the total
            // page count fill the localized format string.
            if (totalPageNr > 1)
                texts.Add("PageNr", string.Format(textProvider.GetText("", "", "ReportTextPageNr"), currentPageNr, totalPageNr));

            texts.Add("SummaryResult", string.Empty);
        }
    }
}
