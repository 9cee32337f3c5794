/*
 * Turns the project's single-number ratings, its selected standard and test type and the
 * partition's geometry into the text fields of a measurement report, returned as one Hashtable.
 * CalculateDomainParameters walks a fixed list of field names in order and builds a string for
 * each one from project.SingleValues, project.AppSetup, project.CurrentTestType,
 * partition.TestType, the partition's rooms and frequency range, and texts from textProvider. Each
 * string is stored under the key returned by GetLocalDomainDataName. Some fields format earlier
 * entries read back from the table, so the list order is part of the contract. Every listed name
 * ends up with an entry, which may be empty, a single space or formatted text.
 */
#nullable disable
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using MvvmCross.Localization;
using Svg;
using System.Collections;
using System.Drawing.Imaging;
using System.Linq;
using System.Resources;
using DocumentFormat.OpenXml.Office2013.Drawing;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DocumentFormat.OpenXml.Bibliography;
using DocumentFormat.OpenXml.Vml.Spreadsheet;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class WordExport
    {
        /// <summary>
        /// Calculates the domain parameters for a given project and partition.
        /// </summary>
        /// <param name="project">The project to calculate the domain parameters for.</param>
        /// <param name="partition">The partition to calculate the domain parameters for.</param>
        /// <param name="textProvider">An instance of IMvxTextProvider used for retrieving localized text.</param>
        /// <param name="useImperialUnits">Optional. Specifies whether to use imperial units for calculations. Default is false.</param>
        /// <returns>A Hashtable containing the calculated domain parameters.</returns>
        public static Hashtable CalculateDomainParameters(IProject project, Partition partition, IMvxTextProvider textProvider, bool useImperialUnits = false)
        {
            // Keys are the localized names from GetLocalDomainDataName, so two entries in
            // domainParams that map to the same local name make table.Add throw an
            // ArgumentException.
            Hashtable table = new Hashtable();

            // The standard is read once here and drives ReportStandard, RatingStandard, the area
            // and volume fields, MeasurementType and both calc fields. Test-type decisions read
            // project.CurrentTestType in some cases and partition.TestType in others, so each
            // branch follows its own source.
            Core.Models.PostProcessing.BACalculation.SuppStd standard = project.AppSetup.Standard;

            #region Calculate Additional Values

            // Single-number values get one decimal only when the reference curve moves in 0.05
            // steps, otherwise none. For example, 52.34 prints as "52.3" with 0.05 steps and as
            // "52" with any other increment.
            string precisionString = project.AppSetup.RefCurveIncrement == Core.Models.PostProcessing.BACalculation.Precision.tenthdB ? "f1" : "f0";

            // Order matters. MeasurementType reads the finished singleresultDesc and
            // ReportStandard entries, GraphType and RatingStandardType read RatingStandard,
            // SingleValueType reads Octave, and DINStandardType reads ReportStandard. Each of
            // those sources must come earlier in this list. A Hashtable returns null for a missing
            // key, and string.Format renders null as empty text, so a later source only blanks the
            // field and never throws.
            string[] domainParams = new string[]
            {
                 "singleresult",
                 "C1", "C2", "C3", "Ctr1", "Ctr2", "Ctr3",
                 "singleresultName",
                 "singleresultDesc",
                 "Octave",
                 "BackgroundCorrection",
                 "ReportStandard",
                 "RatingStandard",
                 "MeasurementType",
                 "singleresultAbsolute",
                 "C1Absolute", "C2Absolute", "C3Absolute", "Ctr1Absolute", "Ctr2Absolute", "Ctr3Absolute",
                 "PartAreaName", "PartAreaValue",
                 "SourceRoomVolName", "SourceRoomVolValue",
                 "ReceivingRoomVolName", "ReceivingRoomVolValue",
                 "Result",
                 "ResultC",
                 "ResultCtr",
                 "T0",
                 "SumUnfavDeviations",
                 "calc1",
                 "calc2",
                 "GraphType",
                 "SingleValueType",
                 "RatingStandardType",
                 "Frequency",
                 "DINStandardType",
                 "NoiseType",
                 "FilterType",
                 "ASTM Deficiencies name",
                 "ASTM Deficiencies value",
                 "ASTM Classification name",
                 "ASTM Classification value",
                 "ASTM Frequency"
             };

            // The loop runs by index because the shared name/value branches below test
            // domainParams[i] to decide whether they produce a label or a formatted number.
            for (int i = 0; i < domainParams.Length; i++)
            {
                // The name is kept in param for the final table.Add. Every case leaves it
                // unchanged, so the key always matches the field that was processed.
                string param = domainParams[i];
                // Every parameter gets an entry, even when no case sets a value. Template fields
                // that nothing fills stay empty rather than missing.
                string value = string.Empty;

                // Case labels are compared as exact strings with the entries in domainParams. A
                // name added to the list without a matching case still gets an entry, holding
                // string.Empty.
                switch (domainParams[i])
                {
                    //first single value as fallback if the standard differs
                    case "singleresult":
                        // The first entry of SingleValues is taken as the headline rating
                        // throughout this method, so the enumeration order of that collection
                        // decides which value is reported.
                        if (project.SingleValues.Count >= 1)
                        {
                            // EndsWith("C") also matches any other key whose name happens to end
                            // in C. The first match in enumeration order wins, and NaN marks an
                            // absent term.
                            float C = project.SingleValues.Any(a => a.Key.Name.EndsWith("C")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("C")).First().Value : float.NaN;
                            // The suffixes do not overlap. A key ending in Ci ends in 'i' and one
                            // ending in Ctr ends in 'r', so neither is picked up by the
                            // EndsWith("C") lookup above.
                            float Ci = project.SingleValues.Any(a => a.Key.Name.EndsWith("Ci")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ci")).First().Value : float.NaN;
                            // Ctr is read independently of C. The branch below needs both, so a
                            // project holding only a Ctr-named value falls through to the Ci test
                            // or to the plain rating.
                            float Ctr = project.SingleValues.Any(a => a.Key.Name.EndsWith("Ctr")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ctr")).First().Value : float.NaN;
                            // C and Ctr are only printed together when both exist. Ci is used as
                            // the sole term only when that pair is incomplete.
                            if (project.SingleValues.Any(a => a.Key.Name.EndsWith("C")) && project.SingleValues.Any(a => a.Key.Name.EndsWith("Ctr")))
                            {
                                // Spectrum terms are shown relative to the rating. For example, a
                                // rating of 52, a C-named value of 51 and a Ctr-named value of 47
                                // give "(-1; -5) dB" after the name.
                                value = project.SingleValues.First().Key.LocalName + "(C;Ctr) = " + project.SingleValues.First().Value.ToString(precisionString) + " (" + (C - project.SingleValues.First().Value).ToString(precisionString) + "; " + (Ctr - project.SingleValues.First().Value).ToString(precisionString) + ")" + " dB";
                            }
                            else if (project.SingleValues.Any(a => a.Key.Name.EndsWith("Ci")))
                            {
                                // Example with precision f0: a rating of 60 and a Ci-named value
                                // of 58 give "<name>(Ci) = 60 (-2) dB". Ci is only reached when
                                // the C and Ctr pair is incomplete.
                                value = project.SingleValues.First().Key.LocalName + "(Ci) = " + project.SingleValues.First().Value.ToString(precisionString) + " (" + (Ci - project.SingleValues.First().Value).ToString(precisionString) + ") dB";
                            }
                            else
                            {
                                // When no C, Ctr or Ci term exists, only the rating is printed.
                                // For example, 52.34 with f1 gives "<name> = 52.3 dB".
                                value = project.SingleValues.First().Key.LocalName + " = " + project.SingleValues.First().Value.ToString(precisionString) + " dB";
                            }
                        }
                        // If SingleValues is empty, no branch runs and this entry stays
                        // string.Empty, not a space.
                        break;
                    //first single value as fallback if the standard differs
                    case "singleresultAbsolute":
                        // This is the same key lookup as singleresult, but the spectrum-adapted
                        // sums are printed as they are instead of as differences from the rating.
                        if (project.SingleValues.Count >= 1)
                        {
                            // These lookups repeat the ones in singleresult, because each case
                            // computes its own locals. A change to the suffix rules has to be made
                            // in both cases.
                            float C = project.SingleValues.Any(a => a.Key.Name.EndsWith("C")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("C")).First().Value : float.NaN;
                            float Ci = project.SingleValues.Any(a => a.Key.Name.EndsWith("Ci")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ci")).First().Value : float.NaN;
                            float Ctr = project.SingleValues.Any(a => a.Key.Name.EndsWith("Ctr")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ctr")).First().Value : float.NaN;
                            if (project.SingleValues.Any(a => a.Key.Name.EndsWith("C")) && project.SingleValues.Any(a => a.Key.Name.EndsWith("Ctr")))
                            {
                                // For example, a rating named Rw with value 52 and terms 51 and 47
                                // gives "Rw(RwC;RwCtr) = 52 (51; 47) dB".
                                value = project.SingleValues.First().Key.LocalName + "(" + project.SingleValues.First().Key.LocalName + "C;" + project.SingleValues.First().Key.LocalName + "Ctr) = " + project.SingleValues.First().Value.ToString(precisionString) + " (" + C.ToString(precisionString) + "; " + Ctr.ToString(precisionString) + ")" + " dB";
                            }
                            else if (project.SingleValues.Any(a => a.Key.Name.EndsWith("Ci")))
                            {
                                // Example with f0: a rating named Lnw with value 60 and a Ci-named
                                // value of 58 give "Lnw(LnwCi) = 60 (58) dB". The term is printed
                                // as stored, not as a difference.
                                value = project.SingleValues.First().Key.LocalName + "(" + project.SingleValues.First().Key.LocalName + "Ci) = " + project.SingleValues.First().Value.ToString(precisionString) + " (" + Ci.ToString(precisionString) + ")" + " dB";
                            }
                            else
                            {
                                // This is the same text as the plain singleresult fallback, so
                                // both fields read alike when no spectrum term exists.
                                value = project.SingleValues.First().Key.LocalName + " = " + project.SingleValues.First().Value.ToString(precisionString) + " dB";
                            }
                        }
                        break;
                    // All twelve spectrum-adapted fields share this branch. The inner switch maps
                    // the plain and Absolute forms of each name to the same lookup, and only the
                    // final format depends on the Absolute suffix.
                    case "C1":
                    case "C2":
                    case "C3":
                    case "Ctr1":
                    case "Ctr2":
                    case "Ctr3":
                    case "C1Absolute":
                    case "C2Absolute":
                    case "C3Absolute":
                    case "Ctr1Absolute":
                    case "Ctr2Absolute":
                    case "Ctr3Absolute":
                        // A bandwidth delta of 1 means octave bands. The extended ranges are then
                        // labelled with octave centre frequencies, such as 63-2000 instead of
                        // 50-3150, while the lookup name stays in third-octave form.
                        bool isOctave = partition.FrequencyRange.BandwidthDelta == 1;
                        // name is the third-octave label. After hyphens become underscores it is
                        // also the lookup fragment, while displayName is the label shown and
                        // changes only in octave mode.
                        string name = string.Empty;
                        string displayName = string.Empty;
                        // The inner switch only sets name and displayName. It does not read
                        // values, so a name without a case here would keep both empty.
                        switch (domainParams[i])
                        {
                            case "C1":
                            case "C1Absolute":
                                // Example: in third-octave mode the label stays "C50-3150" and the
                                // lookup fragment is "C50_3150". In octave mode only the label
                                // changes, to "C63-2000".
                                name = "C50-3150";
                                displayName = isOctave ? "C63-2000" : name;
                                // When an impact term Ci50_2500 exists, it takes the C1 slot in
                                // place of the airborne C50-3150.
                                if (project.SingleValues.Any(a => a.Key.Name.EndsWith("Ci50_2500")))
                                {
                                    // The presence test uses EndsWith on Ci50_2500, while the
                                    // value lookup below uses Contains on the same fragment after
                                    // the hyphen is replaced.
                                    name = "Ci50-2500";
                                    displayName = isOctave ? "Ci63-2000" : name;
                                }
                                break;
                            case "C2":
                            case "C2Absolute":
                                name = "C50-5000";
                                displayName = isOctave ? "C63-4000" : name;
                                // Ci20-2500 keeps its third-octave label even in octave mode,
                                // because no octave display name is set for it.
                                if (project.SingleValues.Any(a => a.Key.Name.EndsWith("Ci20_2500")))
                                {
                                    // Once the Ci20_2500 override applies, both name and label
                                    // become "Ci20-2500", whatever the bandwidth.
                                    name = "Ci20-2500";
                                    displayName = name;
                                }

                                break;
                            case "C3":
                            case "C3Absolute":
                                // The C3 and Ctr3 ranges start at 100 in third-octave form and at
                                // 125 in octave form, and no impact override exists for them.
                                name = "C100-5000";
                                displayName = isOctave ? "C125-4000" : name;
                                break;
                            case "Ctr1":
                            case "Ctr1Absolute":
                                // The Ctr names map like the C names, with the same octave labels
                                // but no Ci override.
                                name = "Ctr50-3150";
                                displayName = isOctave ? "Ctr63-2000" : name;
                                break;
                            case "Ctr2":
                            case "Ctr2Absolute":
                                name = "Ctr50-5000";
                                displayName = isOctave ? "Ctr63-4000" : name;
                                break;
                            case "Ctr3":
                            case "Ctr3Absolute":
                                name = "Ctr100-5000";
                                displayName = isOctave ? "Ctr125-4000" : name;
                                break;
                        }
                        // Keys use underscores where labels use hyphens, so "C50-3150" is looked
                        // up as any key containing "C50_3150". Because this is a Contains match,
                        // "Ctr50_3150" is not hit by "C50_3150", but any longer name that embeds
                        // the fragment would be.
                        float singleValue = project.SingleValues.Any(a => a.Key.Name.Contains(name.Replace("-", "_"))) ? project.SingleValues.First(a => a.Key.Name.Contains(name.Replace("-", "_"))).Value : float.NaN;
                        // The presence test repeats the lookup. When no key contains the fragment,
                        // the field becomes a single space, not empty.
                        if (project.SingleValues.Any(a => a.Key.Name.Contains(name.Replace("-", "_"))))
                        {
                            // Absolute fields print the sum itself as "rating+term". The others
                            // print the term as the difference from the first single value. For
                            // example, a sum of 50 against a rating of 52 shows "-2 dB".
                            if (domainParams[i].Contains("Absolute"))
                            {
                                // Example: a headline LocalName "Rw", the label "C50-3150" and a
                                // stored sum of 50 give "Rw+C50-3150 = 50 dB". A stored NaN prints
                                // "N/A" in place of the number.
                                value = project.SingleValues.First().Key.LocalName + "+" + displayName + " = " + (!float.IsNaN(singleValue) ? singleValue.ToString(precisionString) : "N/A") + " dB";
                            }
                            else
                            {
                                // Example in octave mode: a sum of 50 against a headline 52 gives
                                // "C63-2000 = -2 dB". The difference is rounded with
                                // precisionString after it is taken.
                                value = displayName + " = " + (!float.IsNaN(singleValue) ? (singleValue - project.SingleValues.First().Value).ToString(precisionString) : "N/A") + " dB";
                            }
                        }
                        else value = " ";
                        break;
                    // The formula names come from the static PostProcessing.ResultCalculation
                    // selections, not from the project. The text therefore reflects whatever
                    // formula is selected there when the report is built.
                    case "singleresultName":
                        switch (project.CurrentTestType)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                // The resource key is the enum member's name, so each
                                // ImpactFormula member needs a text resource under that exact
                                // name.
                                value = textProvider.GetText("", "", PostProcessing.ResultCalculation.ImpactFormula.ToString());
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                value = textProvider.GetText("", "", PostProcessing.ResultCalculation.FacadeFormula.ToString());
                                break;
                            default:
                                // Every test type other than Impact and Facade, including
                                // background and SPC partitions, falls here and uses the airborne
                                // Formula name.
                                value = textProvider.GetText("", "", PostProcessing.ResultCalculation.Formula.ToString());
                                // Under ISO 10140 the Rw_Rn airborne formula is named Dne instead
                                // of its formula name.
                                if (project.AppSetup.Standard == Core.Models.PostProcessing.BACalculation.SuppStd.ISO10140 && PostProcessing.ResultCalculation.Formula == Core.Models.PostProcessing.BACalculation.Airb_Formula.Rw_Rn) value = textProvider.GetText("", "", "Dne");
                                break;
                        }
                        break;
                    // Test types not listed here, such as SPC, leave the description empty.
                    // MeasurementType later formats this entry as its {0} argument, so it would be
                    // blank there too.
                    case "singleresultDesc":
                        switch (project.CurrentTestType)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Airborne:
                                // The resource key is built by appending the airborne formula's
                                // enum name to "ReportingResultSpectrum".
                                value = textProvider.GetText("", "", "ReportingResultSpectrum" + PostProcessing.ResultCalculation.Formula.ToString());
                                // This keeps the description in step with the Dne name chosen for
                                // singleresultName.
                                if (project.AppSetup.Standard == Core.Models.PostProcessing.BACalculation.SuppStd.ISO10140 && PostProcessing.ResultCalculation.Formula == Core.Models.PostProcessing.BACalculation.Airb_Formula.Rw_Rn) value = textProvider.GetText("", "", "ReportingResultSpectrumDne");
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                // Pairs of formulas that share a spectrum description map to one
                                // resource key. Any other formula falls back to
                                // "ReportingResultSpectrum" plus the enum name, so a new enum
                                // member needs a matching resource.
                                switch (PostProcessing.ResultCalculation.FacadeFormula)
                                {
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.DnT:
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.DnT_R:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrumD");
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.DnTA:
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.DnTA_R:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrumDn");
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.DnTAtr:
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.DnTAtr_R:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrumDnT");
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.R_:
                                    case Core.Models.PostProcessing.BACalculation.Facade_Formula.R_R:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrumR_");
                                        break;
                                    default:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrum" + PostProcessing.ResultCalculation.FacadeFormula.ToString());
                                        break;
                                }
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                switch (PostProcessing.ResultCalculation.ImpactFormula)
                                {
                                    case Core.Models.PostProcessing.BACalculation.Impact_Formula.Ln_R:
                                    case Core.Models.PostProcessing.BACalculation.Impact_Formula.Ln_R_Lab:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrumLn");
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.Impact_Formula.Ln_R_T:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrumLnT");
                                        break;
                                    default:
                                        value = textProvider.GetText("", "", "ReportingResultSpectrum" + PostProcessing.ResultCalculation.ImpactFormula.ToString());
                                        break;
                                }
                                break;
                            // For background measurements the description is the NoiseLevel text,
                            // whatever formula is selected.
                            case Core.Models.PostProcessing.BACalculation.SuppTask.RoomBckMeasurement:
                                value = textProvider.GetText("", "", "NoiseLevel");
                                break;
                        }
                        break;
                    // Any BandwidthDelta other than 1 is reported as third-octave. SingleValueType
                    // later formats this entry.
                    case "Octave":
                        if (partition.FrequencyRange.BandwidthDelta == 1) value = textProvider.GetText("", "", "ReportingBandwidthOctave"); else value = textProvider.GetText("", "", "ReportingBandwidthThirdOctave");
                        break;
                    // SPC always enters this block, RoomBckMeasurement never does, and every other
                    // type enters only when CorrectForBackgroundNoise is set. Outside the block
                    // the value is a single space.
                    case "BackgroundCorrection":
                        // RoomAcousticsNT always gets a background note. The other types get one
                        // only when correction is enabled, and never for NoiseLevel.
                        if ((project.AppSetup.CorrectForBackgroundNoise && partition.TestType != Core.Models.PostProcessing.BACalculation.SuppTask.RoomBckMeasurement) || partition.TestType == Core.Models.PostProcessing.BACalculation.SuppTask.SPC)
                        {
                            // SPC partitions are judged from the project's SPC results, not from
                            // the single values, so a note can appear with no rating at all.
                            if (partition.TestType == Core.Models.PostProcessing.BACalculation.SuppTask.SPC)
                            {
                                // LR is read but does not feed into the text below.
                                var LR = project.SPCAverages.FirstOrDefault(a => a.Key.Name == "Lr").Value;
                                // A note appears when any measured point in any SPC result carries
                                // a background status. Otherwise the value stays empty rather than
                                // becoming a space.
                                if (project.SPCResults.Any(c => c.Value.Any(a => IsContaminatedByBackground(a.Status))))
                                {
                                    // The note names the localized "Measurement" text rather than
                                    // a result name, and always uses ≥.
                                    value = "B: " + textProvider.GetText("", "", "Measurement") + " ≥ " + textProvider.GetText("", "", "ReportingBackgroundCorrectionValueShown");
                                }
                            }
                            else if (project.SingleValues.Count >= 1)
                            {
                                // Only the first result's per-band status flags are checked.
                                long[] statusList = project.Results.First().Value.Status;

                                // Each unflagged band before the first flagged one sets the value
                                // to a space. Example: statuses [0, flagged, 0] give a space, then
                                // the note, and then stop. An empty status array leaves the value
                                // string.Empty.
                                for (int j = 0; j < statusList.Length; j++)
                                {
                                    // Status is a bit field. A band is flagged when the
                                    // BACKGRUNACC bit (background too close) is set, whatever the other bits are.
                                    if ((statusList[j] & CalculationSupport.BACKGRUNACC) > 0)
                                    {
                                        // The result name is the first Results key's LocalName,
                                        // which need not match the SingleValues headline. The ≤ or
                                        // ≥ choice below reads project.CurrentPartition, not the
                                        // partition argument.
                                        string resultName = project.Results.First().Key.LocalName;
                                        // Background noise raises a measured receiving level. An
                                        // impact level is therefore an upper bound (≤), while
                                        // airborne level differences are a lower bound (≥).
                                        if (project.CurrentPartition.TestType == Core.Models.PostProcessing.BACalculation.SuppTask.Impact)
                                            value = "B: " + resultName + " ≤ " + textProvider.GetText("", "", "ReportingBackgroundCorrectionValueShown");
                                        else
                                            value = "B: " + resultName + " ≥ " + textProvider.GetText("", "", "ReportingBackgroundCorrectionValueShown");
                                        // The first flagged band ends the scan, so a later
                                        // unflagged band cannot overwrite the note with a space.
                                        break;
                                    }
                                    else value = " ";
                                }
                            }
                        }
                        else value = " ";
                        // A project without single values that is not SPC keeps string.Empty here,
                        // even when background correction is enabled.
                        break;
                    // ReportStandard feeds the {1} argument of MeasurementType and the first
                    // argument of DINStandardType, so it must stay before both in domainParams.
                    case "ReportStandard":
                        // The shown measurement standard depends on both the selected standard and
                        // the test type. Combinations that are not listed leave the value empty.
                        switch (standard)
                        {
                            // Only airborne, impact and facade tests are mapped. Background and
                            // SPC partitions under this standard get an empty ReportStandard.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NEN2019:
                                switch (project.CurrentTestType)
                                {
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Airborne:
                                        value = "NEN-EN-ISO 16283-1";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                        value = "NEN-EN-ISO 16283-2";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                        value = "NEN-EN-ISO 16283-3";
                                        break;
                                }
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppStd.ISO16283:
                                switch (project.CurrentTestType)
                                {
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Airborne:
                                        value = "ISO 16283-1";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                        value = "ISO 16283-2";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                        value = "ISO 16283-3";
                                        break;
                                }
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppStd.CTEISO16283:
                                switch (project.CurrentTestType)
                                {
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Airborne:
                                        value = "CTE-ISO 16283-1";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                        value = "CTE-ISO 16283-2";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                        value = "CTE-ISO 16283-3";
                                        break;
                                }
                                break;
                            // ISO 10140 has no facade entry, so a facade test under this standard
                            // leaves the field empty.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.ISO10140:
                                switch (project.CurrentTestType)
                                {
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Airborne:
                                        value = "ISO 10140-2";
                                        break;
                                    case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                        value = "ISO 10140-3";
                                        break;
                                }
                                break;
                            // For ISO 140 and EN 20140 the part number is chosen from the name of
                            // the headline single value, not from CurrentTestType. An unlisted
                            // name leaves the field empty.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.ISO:
                                {
                                    // This break only leaves the standard switch, and the entry is
                                    // still added as empty.
                                    if (project.SingleValues.Count < 1) break;
                                    // Names are matched exactly and case-sensitively. For example,
                                    // "DnTw" gives "ISO 140-4", while a name in another form, such
                                    // as "DnTA", matches nothing and stays empty.
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "Rw":
                                            value = "ISO 140-3";
                                            break;
                                        case "R_w":
                                        case "Dw":
                                        case "Dnw":
                                        case "DnTw":
                                            value = "ISO 140-4";
                                            break;
                                        case "R_45w":
                                        case "R_trsw":
                                        case "Dls2mw":
                                        case "Dtr2mw":
                                        case "Dls2mnw":
                                        case "Dtr2mnw":
                                        case "Dls2mnTw":
                                        case "Dtr2mnTw":
                                            value = "ISO 140-5";
                                            break;
                                        case "Lnw":
                                            value = "ISO 140-6";
                                            break;
                                        case "L_nTw":
                                        case "L_nw":
                                            value = "ISO 140-7";
                                            break;

                                    }
                                    // This break ends the standard switch. The explicit braces
                                    // keep the block's early break from falling into the next
                                    // case.
                                    break;
                                }
                            // The mapping is the same as the ISO block above, with the EN 20140
                            // prefix and the same part numbers per name.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.SS:
                                {
                                    if (project.SingleValues.Count < 1) break;
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "Rw":
                                            value = "EN 20140-3";
                                            break;
                                        case "R_w":
                                        case "Dw":
                                        case "Dnw":
                                        case "DnTw":
                                            value = "EN 20140-4";
                                            break;
                                        case "R_45w":
                                        case "R_trsw":
                                        case "Dls2mw":
                                        case "Dtr2mw":
                                        case "Dls2mnw":
                                        case "Dtr2mnw":
                                        case "Dls2mnTw":
                                        case "Dtr2mnTw":
                                            value = "EN 20140-5";
                                            break;
                                        case "Lnw":
                                            value = "EN 20140-6";
                                            break;
                                        case "L_nTw":
                                        case "L_nw":
                                            value = "EN 20140-7";
                                            break;

                                    }
                                    break;
                                }
                            case Core.Models.PostProcessing.BACalculation.SuppStd.BS:
                                {
                                    // With no single value the BS text is skipped and the field
                                    // stays empty.
                                    if (project.SingleValues.Count < 1) break;
                                    // BS EN reports the building-regulations reference instead of
                                    // a measurement standard, and only when a single value exists.
                                    value = "Part E of Building Regulations 2000";
                                    break;
                                }
                            // ÖNORM and DIN get a fixed text, whatever the test type and whether
                            // or not single values exist.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                value = "ÖNORM";
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                                value = "DIN 52210";
                                break;
                            // Any standard without its own case here, for example Sia or NF,
                            // prints the bare enum member name.
                            default:
                                // Standards without a mapping print their enum name.
                                value = standard.ToString();
                                break;
                        }
                        break;
                    // RatingStandard is formatted later by GraphType and RatingStandardType, so it
                    // must stay before both in domainParams.
                    case "RatingStandard":
                        switch (standard)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppStd.ISO:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.ISO16283:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.ISO10140:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.CTEISO16283:
                                {
                                    // With no single values this block leaves the field empty, and
                                    // the later fields that format it then show an empty argument.
                                    if (project.SingleValues.Count < 1) break;
                                    // Impact ratings (Lnw, L_nTw, L_nw) use part 2 of the rating
                                    // standard. Every other name uses part 1.
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "Lnw":
                                        case "L_nTw":
                                        case "L_nw":
                                            value = "ISO 717-2";
                                            break;
                                        default:
                                            value = "ISO 717-1";
                                            break;
                                    }
                                    break;
                                }
                            // Same split as the ISO family, with the NEN EN prefix.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NEN2019:
                                {
                                    if (project.SingleValues.Count < 1) break;
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "Lnw":
                                        case "L_nTw":
                                        case "L_nw":
                                            value = "NEN EN ISO 717-2";
                                            break;
                                        default:
                                            value = "NEN EN ISO 717-1";
                                            break;
                                    }
                                    break;
                                }
                            // Same split again, with the SS-ISO prefix.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.SS:
                                {
                                    if (project.SingleValues.Count < 1) break;
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "Lnw":
                                        case "L_nTw":
                                        case "L_nw":
                                            value = "SS-ISO 717-2";
                                            break;
                                        default:
                                            value = "SS-ISO 717-1";
                                            break;
                                    }
                                    break;
                                }
                            case Core.Models.PostProcessing.BACalculation.SuppStd.BS:
                                {
                                    // With no single value, the BS rating standard stays empty.
                                    if (project.SingleValues.Count < 1) break;
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        // Under BS EN only DnTw counts as airborne. Every other
                                        // name falls to part 2.
                                        case "DnTw":
                                            value = "BS EN 717-1";
                                            break;
                                        default:
                                            value = "BS EN 717-2";
                                            break;
                                    }
                                    break;
                                }
                            case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                value = "ÖNORM";
                                break;
                            case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                                value = "DIN 4109";
                                break;
                            // Standards without a mapping, such as NF or NBN, print their enum
                            // name, as ReportStandard does.
                            default:
                                value = standard.ToString();
                                break;
                        }
                        break;
                    case "MeasurementType":
                        // NoiseLevel and RoomAcousticsNT are checked first, so they get fixed
                        // texts whatever the standard is and whether or not single values exist.
                        if (partition.TestType == Core.Models.PostProcessing.BACalculation.SuppTask.RoomBckMeasurement)
                        {
                            value = textProvider.GetText("", "", "ReportSettingsBckRoomMeasurementType");
                            break;
                        }
                        if (partition.TestType == Core.Models.PostProcessing.BACalculation.SuppTask.SPC)
                        {
                            value = textProvider.GetText("", "", "ReportSettingsSPCMeasurementType");
                            break;
                        }
                        // Other test types without a single value keep string.Empty, and no
                        // standard is consulted.
                        if (project.SingleValues.Count >= 1)
                        {
                            switch (standard)
                            {
                                // For DIN and ÖNORM the lab or field choice below is skipped, and
                                // one DIN-specific resource is formatted with three arguments.
                                case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                                case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                    // The last placeholder is 3 for DIN and ÖNORM, or 5 for facade
                                    // tests.
                                    int facadeMinus = 3;
                                    // Only facade tests change the value, so airborne, impact and
                                    // every other type pass 3.
                                    switch (project.CurrentTestType)
                                    {
                                        case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                            facadeMinus = 5;
                                            break;
                                    }
                                    // This relies on singleresultDesc and ReportStandard already
                                    // being in the table, as they come before MeasurementType in
                                    // domainParams.
                                    value = string.Format(textProvider.GetText("", "", "ReportingDINMeasurementType"), table[GetLocalDomainDataName("singleresultDesc")], table[GetLocalDomainDataName("ReportStandard")], facadeMinus.ToString());
                                    break;
                                default:
                                    // Outside DIN and ÖNORM the headline value's name chooses
                                    // among the facade, impact-lab, impact-field, airborne-lab and
                                    // airborne-field resources.
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "R_45w":
                                        case "R_trsw":
                                        case "Dls2mw":
                                        case "Dtr2mw":
                                        case "Dls2mnw":
                                        case "Dtr2mnw":
                                        case "Dls2mnTw":
                                        case "Dtr2mnTw":
                                            value = textProvider.GetText("", "", "ReportingMeasurementTypeFacade");
                                            break;
                                        // Of the impact names, only "Lnw" counts as lab. The
                                        // field-impact group below also takes names such as "IIC"
                                        // and "AIIC" as they stand.
                                        case "Lnw":
                                            value = textProvider.GetText("", "", "ReportingMeasurementTypeImpactLab");
                                            break;
                                        case "L_nTw":
                                        case "L_nw":
                                        case "LnA":
                                        case "LnAT":
                                        case "IIC":
                                        case "ISR":
                                        case "NISR":
                                        case "AIIC":
                                            value = textProvider.GetText("", "", "ReportingMeasurementTypeImpactField");
                                            break;
                                        case "Rw":
                                            value = textProvider.GetText("", "", "ReportingMeasurementTypeAirborneLab");
                                            break;
                                        case "Dnw":
                                            // Dnw counts as a lab measurement only when its
                                            // localized name equals the localized "Dnew".
                                            // Otherwise it is treated as field.
                                            if (project.SingleValues.First().Key.LocalName == textProvider.GetText("", "", "Dnew"))
                                                value = textProvider.GetText("", "", "ReportingMeasurementTypeAirborneLab");
                                            else
                                                value = textProvider.GetText("", "", "ReportingMeasurementTypeAirborneField");
                                            break;
                                        // Any other headline name, including "Dw", "R_w" and
                                        // "DnTw", is reported as an airborne field measurement.
                                        default:
                                            value = textProvider.GetText("", "", "ReportingMeasurementTypeAirborneField");
                                            break;
                                    }
                                    // Every measurement-type resource in this branch is used as a
                                    // format string with the description as {0} and the standard
                                    // as {1}.
                                    value = string.Format(value, table[GetLocalDomainDataName("singleresultDesc")], table[GetLocalDomainDataName("ReportStandard")]);
                                    break;
                            }
                        }
                        break;
                    // Without single values both area fields stay empty, for every standard.
                    case "PartAreaName":
                    case "PartAreaValue":
                        // The name and value fields share one branch. domainParams[i] chooses the
                        // label or the formatted area.
                        if (project.SingleValues.Count >= 1)
                        {
                            // DIN and ÖNORM show an area for every listed rating. Other standards
                            // show it only for facade and Rw or R_w ratings.
                            switch (standard)
                            {
                                case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                                case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                    // Under DIN and ÖNORM, facade ratings get the facade label and
                                    // the others get the plain label. Names not listed leave both
                                    // fields empty.
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        case "Dls2mw":
                                        case "Dtr2mw":
                                        case "Dls2mnw":
                                        case "Dtr2mnw":
                                        case "Dls2mnTw":
                                        case "Dtr2mnTw":
                                        case "R_45w":
                                        case "R_trsw":
                                            // Example: an area of 12.5 prints as "12.50 m²". With
                                            // imperial units the value is converted by
                                            // MetricImperialUnitConversion and suffixed with ft².
                                            // A NaN area leaves the value empty while the label is
                                            // still set.
                                            if (domainParams[i] == "PartAreaName") value = textProvider.GetText("", "", "ReportingPartAreaNameFacade") + ":";
                                            else if (domainParams[i] == "PartAreaValue") value = double.IsNaN(partition.Area) ? "" : !useImperialUnits ? partition.Area.ToString("0.00") + " m²" : MetricImperialUnitConversion(partition.Area, GeometricUnitType.Area, useImperialUnits).ToString("0.00") + " ft²";
                                            break;
                                        case "Rw":
                                        case "R_w":
                                        case "Dw":
                                        case "Dnw":
                                        case "DnTw":
                                        case "Lnw":
                                        case "L_nTw":
                                        case "L_nw":
                                            // Non-facade ratings under DIN and ÖNORM, impact ones
                                            // included, get the plain area label with the same
                                            // value formatting.
                                            if (domainParams[i] == "PartAreaName") value = textProvider.GetText("", "", "ReportingPartAreaName") + ":";
                                            else if (domainParams[i] == "PartAreaValue") value = double.IsNaN(partition.Area) ? "" : !useImperialUnits ? partition.Area.ToString("0.00") + " m²" : MetricImperialUnitConversion(partition.Area, GeometricUnitType.Area, useImperialUnits).ToString("0.00") + " ft²";
                                            break;
                                    }
                                    break;
                                // Outside DIN and ÖNORM, a headline name missing from every case,
                                // such as "LnA", leaves both fields empty, not a space.
                                default:
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        // Outside DIN and ÖNORM, level-difference and impact
                                        // ratings show no area and get a single-space placeholder.
                                        case "Dw":
                                        // Both the name and the value field get the space, because
                                        // the branch does not check domainParams[i].
                                        case "Dnw":
                                        case "DnTw":
                                            value = " ";
                                            break;
                                        case "Lnw":
                                        case "L_nTw":
                                        case "L_nw":
                                            value = " ";
                                            break;
                                        // Facade ratings show the facade area label, as under DIN.
                                        case "Dls2mw":
                                        case "Dtr2mw":
                                        case "Dls2mnw":
                                        case "Dtr2mnw":
                                        case "Dls2mnTw":
                                        case "Dtr2mnTw":
                                        case "R_45w":
                                        case "R_trsw":
                                            if (domainParams[i] == "PartAreaName") value = textProvider.GetText("", "", "ReportingPartAreaNameFacade") + ":";
                                            else if (domainParams[i] == "PartAreaValue") value = double.IsNaN(partition.Area) ? "" : !useImperialUnits ? partition.Area.ToString("0.00") + " m²" : MetricImperialUnitConversion(partition.Area, GeometricUnitType.Area, useImperialUnits).ToString("0.00") + " ft²";
                                            break;
                                        // Only these two airborne names show the plain area label
                                        // outside DIN and ÖNORM.
                                        case "Rw":
                                        case "R_w":
                                            if (domainParams[i] == "PartAreaName") value = textProvider.GetText("", "", "ReportingPartAreaName") + ":";
                                            else if (domainParams[i] == "PartAreaValue") value = double.IsNaN(partition.Area) ? "" : !useImperialUnits ? partition.Area.ToString("0.00") + " m²" : MetricImperialUnitConversion(partition.Area, GeometricUnitType.Area, useImperialUnits).ToString("0.00") + " ft²";
                                            break;
                                    }
                                    break;
                            }
                        }
                        break;
                    // The source-room fields share one branch, while the receiving-room name and
                    // value have separate cases below.
                    case "SourceRoomVolName":
                    case "SourceRoomVolValue":
                        // DIN and ÖNORM always show a source volume, with an airborne-specific
                        // label. Other standards show it only for Dw, Dnw, DnTw, Rw and R_w.
                        switch (standard)
                        {
                            // DIN and ÖNORM are not gated on single values. They report the source
                            // volume even for a project with no ratings.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                // The label differs between airborne and other tests, while the
                                // value formatting is the same in both.
                                if (project.CurrentTestType == Core.Models.PostProcessing.BACalculation.SuppTask.Airborne)
                                {
                                    if (domainParams[i] == "SourceRoomVolName") value = textProvider.GetText("", "", "ReportingSourceRoomVolNameDINAirborne") + ":";
                                    else if (domainParams[i] == "SourceRoomVolValue") value = partition.SourceRoom != null && !double.IsNaN(partition.SourceRoom.Volume) ? (!useImperialUnits ? partition.SourceRoom.Volume.ToString("0.00") + " m³" : MetricImperialUnitConversion(partition.SourceRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString("0.00") + " ft³") : "";
                                }
                                else
                                {
                                    // Example: a source volume of 48.3 prints as "48.30 m³". A
                                    // missing source room or a NaN volume leaves the value empty
                                    // while the label is still set.
                                    if (domainParams[i] == "SourceRoomVolName") value = textProvider.GetText("", "", "ReportingSourceRoomVolNameDIN") + ":";
                                    else if (domainParams[i] == "SourceRoomVolValue") value = partition.SourceRoom != null && !double.IsNaN(partition.SourceRoom.Volume) ? (!useImperialUnits ? partition.SourceRoom.Volume.ToString("0.00") + " m³" : MetricImperialUnitConversion(partition.SourceRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString("0.00") + " ft³") : "";
                                }
                                break;
                            default:
                                // With no single values, the source-volume fields stay empty under
                                // the other standards.
                                if (project.SingleValues.Count >= 1)
                                {
                                    switch (project.SingleValues.First().Key.Name)
                                    {
                                        // These airborne ratings show the plain source-volume
                                        // label and the value, formatted as in the DIN branch.
                                        case "Dw":
                                        case "Dnw":
                                        case "DnTw":
                                        case "Rw":
                                        case "R_w":
                                            if (domainParams[i] == "SourceRoomVolName") value = textProvider.GetText("", "", "ReportingSourceRoomVolName") + ":";
                                            else if (domainParams[i] == "SourceRoomVolValue") value = partition.SourceRoom != null && !double.IsNaN(partition.SourceRoom.Volume) ? (!useImperialUnits ? partition.SourceRoom.Volume.ToString("0.00") + " m³" : MetricImperialUnitConversion(partition.SourceRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString("0.00") + " ft³") : "";
                                            break;
                                        // Impact and facade ratings get a single space in both
                                        // fields, so the template line appears blank.
                                        case "Lnw":
                                        case "L_nTw":
                                        case "L_nw":
                                        case "Dls2mw":
                                        case "Dtr2mw":
                                        case "Dls2mnw":
                                        case "Dtr2mnw":
                                        case "Dls2mnTw":
                                        case "Dtr2mnTw":
                                        case "R_45w":
                                        case "R_trsw":
                                            value = " ";
                                            break;
                                    }
                                }
                                break;
                        }
                        break;
                    // The receiving label is not gated on single values in either branch.
                    case "ReceivingRoomVolName":
                        switch (standard)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                // Under DIN and ÖNORM the receiving-room volume is only reported
                                // for airborne tests. For all others both fields get a single
                                // space.
                                if (project.CurrentTestType == Core.Models.PostProcessing.BACalculation.SuppTask.Airborne)
                                {
                                    value = textProvider.GetText("", "", "ReportingReceivingRoomVolNameDINAirborne") + ":";
                                }
                                else
                                {
                                    value = " ";
                                }
                                break;
                            default:
                                // Every standard other than DIN and ÖNORM always gets the plain
                                // receiving-volume label, whatever the test type.
                                value = textProvider.GetText("", "", "ReportingReceivingRoomVolName") + ":";
                                break;
                        }
                        break;
                    // The value follows the same DIN and ÖNORM airborne rule as the name, so the
                    // pair stays consistent.
                    case "ReceivingRoomVolValue":
                        switch (standard)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.OeNORM:
                                // A non-airborne test under DIN or ÖNORM gets a space here,
                                // matching the space in the name field.
                                if (project.CurrentTestType == Core.Models.PostProcessing.BACalculation.SuppTask.Airborne)
                                {
                                    value = partition.ReceiverRoom != null && !double.IsNaN(partition.ReceiverRoom.Volume) ? (!useImperialUnits ? partition.ReceiverRoom.Volume.ToString("0.00") + " m³" : MetricImperialUnitConversion(partition.ReceiverRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString("0.00") + " ft³") : "";
                                }
                                else
                                {
                                    value = " ";
                                }
                                break;
                            default:
                                // For every other standard the receiving volume is always shown,
                                // and it is empty only when the room is missing or the volume is
                                // NaN.
                                value = partition.ReceiverRoom != null && !double.IsNaN(partition.ReceiverRoom.Volume) ? (!useImperialUnits ? partition.ReceiverRoom.Volume.ToString("0.00") + " m³" : MetricImperialUnitConversion(partition.ReceiverRoom.Volume, GeometricUnitType.Volume, useImperialUnits).ToString("0.00") + " ft³") : "";
                                break;
                        }
                        break;
                    // Example: a headline 52.34 gives "<name> = 52 dB" with f0 and "<name> = 52.3
                    // dB" with f1. With no single values the entry is empty.
                    case "Result":
                        if (project.SingleValues.Count >= 1) value = project.SingleValues.First().Key.LocalName + " = " + project.SingleValues.First().Value.ToString(precisionString) + " dB";
                        break;
                    case "ResultC":
                        if (project.SingleValues.Count >= 1)
                        {
                            // The C value is printed with the default ToString, which uses the
                            // current culture and is not rounded to precisionString.
                            float singleResultC = project.SingleValues.Keys.Any(a => a.Name.EndsWith("C")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("C")).First().Value : float.NaN;
                            // The label is always the headline LocalName plus "C", but the value
                            // comes from the first key ending in C in enumeration order, which can
                            // belong to a different rating.
                            if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("C")))
                            {
                                value = project.SingleValues.First().Key.LocalName + "C = " + singleResultC.ToString() + " dB";
                            }
                            else
                            {
                                // Ci stands in when no C-named value exists, and it is still
                                // labelled with "C".
                                singleResultC = project.SingleValues.Keys.Any(a => a.Name.EndsWith("Ci")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ci")).First().Value : float.NaN;
                                if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("Ci")))
                                {
                                    value = project.SingleValues.First().Key.LocalName + "C = " + singleResultC.ToString() + " dB";
                                }
                                else
                                {
                                    value = " ";
                                }
                            }
                        }
                        break;
                    // Unlike ResultC, there is no Ci fallback here. Without a Ctr-named key the
                    // field is a single space.
                    case "ResultCtr":
                        if (project.SingleValues.Count >= 1)
                        {
                            float singleResultCtr = project.SingleValues.Keys.Any(a => a.Name.EndsWith("Ctr")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ctr")).First().Value : float.NaN;
                            if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("Ctr")))
                            {
                                value = project.SingleValues.First().Key.LocalName + "Ctr = " + singleResultCtr.ToString() + " dB";
                            }
                            else
                            {
                                value = " ";
                            }
                        }
                        break;
                    // T0 is printed with the default ToString and " s". For example, 0.5 gives
                    // "0.5 s" in a culture that uses a decimal point. It is the only field that
                    // reads AppSetup.T0.
                    case "T0":
                        value = project.AppSetup.T0.ToString() + " s";
                        break;
                    // Without a matching key the entry stays string.Empty, not a space.
                    case "SumUnfavDeviations":
                        // This is a Contains match, so the first key whose name includes SumUnfDev
                        // is used.
                        if (!project.SingleValues.Any(a => a.Key.Name.Contains("SumUnfDev"))) break;
                        // The value is rounded with precisionString, unlike the calc fields, which
                        // mostly use the default ToString.
                        value = project.SingleValues.First(a => a.Key.Name.Contains("SumUnfDev")).Value.ToString(precisionString) + " dB";
                        break;
                    // calc1 shows one standard-specific extra value, chosen by a name pattern. A
                    // branch that finds no key prints a single space.
                    case "calc1":
                        switch (standard)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppStd.SS:
                                {
                                    // Only this branch checks for an empty SingleValues and leaves
                                    // the field string.Empty then. The other branches produce a
                                    // space instead.
                                    if (project.SingleValues.Count < 1) break;
                                    // Under EN 20140 the first key ending in "8" is shown.
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("8")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("8")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("8")))
                                        value = project.SingleValues.Keys.First(a => a.Name.EndsWith("8")).Name + " = " + terzValue.ToString(precisionString) + " dB";
                                    else value = " ";
                                    break;
                                }
                            // The value is rounded with precisionString here and in the SS branch.
                            // The remaining branches use the default ToString.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.Sia:
                                {
                                    // The SIA 181 value is the first key containing "-Cv". Its raw
                                    // Name is printed, not LocalName.
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.Contains("-Cv")) ? project.SingleValues.Where(a => a.Key.Name.Contains("-Cv")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.Contains("-Cv")))
                                        value = project.SingleValues.Keys.Where(a => a.Name.Contains("-Cv")).First().Name + " = " + terzValue.ToString(precisionString) + " dB";
                                    else value = " ";
                                    break;
                                }
                            // Any key whose Name contains "route" qualifies, and the raw Name and
                            // the unrounded value are printed.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NF:
                                {
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.Contains("route")) ? project.SingleValues.Where(a => a.Key.Name.Contains("route")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.Contains("route")))
                                        value = project.SingleValues.Keys.Where(a => a.Name.Contains("route")).First().Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // The three patterns are ORed, so the first key in enumeration order
                            // that fits any of them wins.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NBN:
                                {
                                    // Under NBN, names ending in A or AT, or containing A45,
                                    // qualify, and the first match in enumeration order is shown.
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("A") || a.Name.EndsWith("AT") || a.Name.Contains("A45")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("A") || a.Key.Name.EndsWith("AT") || a.Key.Name.Contains("A45")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("A") || a.Name.EndsWith("AT") || a.Name.Contains("A45")))
                                        value = project.SingleValues.Keys.First(a => a.Name.EndsWith("A") || a.Name.EndsWith("AT") || a.Name.Contains("A45")).Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // A key ending in "Atr" ends in 'r', so it is not picked here. calc2
                            // looks for that suffix, which lets the two fields show different
                            // values.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.CTEISO16283:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.SS_ISO:
                                {
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("A")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("A")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("A")))
                                        value = project.SingleValues.Keys.First(a => a.Name.EndsWith("A")).Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // A key named "GA; " does not equal "GA", so the calc2 keys for NEN
                            // are not picked up here.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NEN:
                                {
                                    // Exact name matches are used here, so only keys named Ilu or
                                    // GA qualify.
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.Equals("Ilu") || a.Name.Equals("GA")) ? project.SingleValues.Where(a => a.Key.Name.Equals("Ilu") || a.Key.Name.Equals("GA")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.Equals("Ilu") || a.Name.Equals("GA")))
                                        value = project.SingleValues.Keys.First(a => a.Name.Equals("Ilu") || a.Name.Equals("GA")).Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // Only the exact names DnTAk and GAk2006 qualify, and the LocalName of
                            // the matched key is printed.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.DIN:
                                {
                                    // The DIN and NEN EN ISO branches print LocalName, while the
                                    // other calc branches print the raw Name.
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.Equals("DnTAk") || a.Name.Equals("GAk2006")) ? project.SingleValues.Where(a => a.Key.Name.Equals("DnTAk") || a.Key.Name.Equals("GAk2006")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.Equals("DnTAk") || a.Name.Equals("GAk2006")))
                                        value = project.SingleValues.First(a => a.Key.Name.Equals("DnTAk") || a.Key.Name.Equals("GAk2006")).Key.LocalName + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // Any key ending in "A", or named exactly GAk2006, qualifies. The
                            // first one in enumeration order is printed by its LocalName.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NEN2019:
                                {
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("A") || a.Name.Equals("GAk2006")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("A") || a.Key.Name.Equals("GAk2006")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("A") || a.Name.Equals("GAk2006")))
                                        value = project.SingleValues.First(a => a.Key.Name.EndsWith("A") || a.Key.Name.Equals("GAk2006")).Key.LocalName + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // Standards without an extra calculated value get a single space.
                            default:
                                // Standards with no extra calculated value get a space, so the
                                // template line shows blank.
                                value = " ";
                                break;
                        }
                        break;
                    // calc2 is a second standard-specific extra value. Every standard not listed
                    // below, including DIN and SS, prints a single space.
                    case "calc2":
                        switch (standard)
                        {
                            // NF keys ending in "rose" are printed by their raw Name with the
                            // unrounded value.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NF:
                                {
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("rose")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("rose")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("rose")))
                                        value = project.SingleValues.Keys.Where(a => a.Name.EndsWith("rose")).First().Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // CTE and SS_ISO take the first key ending in "Atr", the counterpart
                            // of calc1's "A" suffix.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.CTEISO16283:
                            case Core.Models.PostProcessing.BACalculation.SuppStd.SS_ISO:
                                {
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("Atr")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Atr")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("Atr")))
                                        value = project.SingleValues.Keys.First(a => a.Name.EndsWith("Atr")).Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // Either match rule qualifies, and the first key in enumeration order
                            // is shown by its raw Name.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NEN:
                                {
                                    // These keys are matched by their exact text, including the
                                    // semicolon and the trailing space in "GA; ".
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("Ilu; k") || a.Name.Equals("GA; ")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("Ilu; k") || a.Key.Name.Equals("GA; ")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("Ilu; k") || a.Name.Equals("GA; ")))
                                        value = project.SingleValues.Keys.First(a => a.Name.EndsWith("Ilu; k") || a.Name.Equals("GA; ")).Name + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            // NEN2019 prints the LocalName of the matched key, as its calc1 branch
                            // does.
                            case Core.Models.PostProcessing.BACalculation.SuppStd.NEN2019:
                                {
                                    // Any key ending in "k" qualifies, and the first in
                                    // enumeration order is shown.
                                    float terzValue = project.SingleValues.Keys.Any(a => a.Name.EndsWith("k")) ? project.SingleValues.Where(a => a.Key.Name.EndsWith("k")).First().Value : float.NaN;
                                    if (project.SingleValues.Keys.Any(a => a.Name.EndsWith("k")))
                                        value = project.SingleValues.Keys.First(a => a.Name.EndsWith("k")).LocalName + " = " + terzValue.ToString() + " dB";
                                    else value = " ";
                                    break;
                                }
                            default:
                                value = " ";
                                break;
                        }
                        break;
                    // The RatingStandard entry is read back from the table. If it is empty, the
                    // formatted text shows an empty argument and nothing throws.
                    case "GraphType":
                        // Both branches currently produce the same text from the RatingStandard
                        // entry.
                        switch (project.CurrentTestType)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Impact:
                                value = string.Format(textProvider.GetText("", "", "ReportingGraphType"), table[GetLocalDomainDataName("RatingStandard")]);
                                break;
                            default:
                                value = string.Format(textProvider.GetText("", "", "ReportingGraphType"), table[GetLocalDomainDataName("RatingStandard")]);
                                break;
                        }
                        break;
                    // The Octave entry supplies the bandwidth wording, so Octave must stay before
                    // SingleValueType. With no single values the field stays empty.
                    case "SingleValueType":
                        if (project.SingleValues.Count >= 1)
                        {
                            // The lab or field wording is chosen by comparing the localized name
                            // of the headline value with the localized Rw, Lnw and Dnew. A
                            // resource that changes one side but not the other moves a lab result
                            // to field.
                            if (project.SingleValues.First().Key.LocalName == textProvider.GetText("", "", "Rw") || project.SingleValues.First().Key.LocalName == textProvider.GetText("", "", "Lnw") || project.SingleValues.First().Key.LocalName == textProvider.GetText("", "", "Dnew"))
                                value = string.Format(textProvider.GetText("", "", "ReportingSingleValueTypeLab"), table[GetLocalDomainDataName("Octave")]);
                            else value = string.Format(textProvider.GetText("", "", "ReportingSingleValueTypeField"), table[GetLocalDomainDataName("Octave")]);
                        }
                        break;
                    // This formats the RatingStandard entry into the rating-standard sentence,
                    // under every standard.
                    case "RatingStandardType":
                        value = string.Format(textProvider.GetText("", "", "ReportingRatingStandardType"), table[GetLocalDomainDataName("RatingStandard")]);
                        break;
                    // This is a fixed localized text with no project input.
                    case "Frequency":
                        value = textProvider.GetText("", "", "ReportingFrequency");
                        break;
                    // The value is built under every standard, not only DIN, using the same 3 or 5
                    // argument as MeasurementType, where only facade tests pass 5.
                    case "DINStandardType":
                        int minus = 3;
                        switch (project.CurrentTestType)
                        {
                            case Core.Models.PostProcessing.BACalculation.SuppTask.Facade:
                                minus = 5;
                                break;
                        }
                        // This is the same 3 or 5 rule as in MeasurementType, applied to
                        // ReportStandard.
                        value = string.Format(textProvider.GetText("", "", "ReportingDINStandardType"), table[GetLocalDomainDataName("ReportStandard")], minus.ToString());
                        break;
                    case "NoiseType":
                        string noiseType = "White";
                        if (noiseType == null || noiseType == "White")
                        {
                            value = textProvider.GetText("", "", "ReportingNoiseTypeWhite");
                        }
                        else
                        {
                            value = textProvider.GetText("", "", "ReportingNoiseTypePink");
                        }
                        break;
                    // The bandwidth test is the same one Octave uses, so the filter text and the
                    // bandwidth text always agree.
                    case "FilterType":
                        if (partition.FrequencyRange.BandwidthDelta == 1)
                        {
                            value = textProvider.GetText("", "", "ReportingFilterOctave");
                        }
                        else
                        {
                            value = textProvider.GetText("", "", "ReportingFilterThirdOctave");
                        }
                        break;
                    // The classification standard follows CurrentTestType. Facade, background and
                    // SPC tests all fall to E1332.
                    case "ASTM Classification name":
                        // The ASTM reference follows the test type, and every type other than
                        // airborne or impact uses E1332.
                        if (project.CurrentTestType == Core.Models.PostProcessing.BACalculation.SuppTask.Airborne)
                            value = string.Format(textProvider.GetText("", "", "ReportingASTMClassificationAfter"), "ASTM E413-22") + ":";
                        else if (project.CurrentTestType == Core.Models.PostProcessing.BACalculation.SuppTask.Impact)
                            value = string.Format(textProvider.GetText("", "", "ReportingASTMClassificationAfter"), "ASTM E989-21") + ":";
                        else value = string.Format(textProvider.GetText("", "", "ReportingASTMClassificationAfter"), "ASTM E1332-22") + ":";
                        break;
                    // Example: a headline 52.6 prints as "<name> 53", even when precisionString is
                    // f1.
                    case "ASTM Classification value":
                        // The ASTM classification is always printed as a whole number, whatever
                        // precisionString is.
                        if (project.SingleValues.Count >= 1) value = project.SingleValues.First().Key.LocalName + " " + project.SingleValues.First().Value.ToString("f0");
                        break;
                    // The label is set unconditionally, while the value below stays empty when no
                    // SumUnfDev key exists.
                    case "ASTM Deficiencies name":
                        value = textProvider.GetText("", "", "ReportingASTMSumOfDeficiencies") + ":";
                        break;
                    // All over an empty SingleValues is true, so a project with no ratings also
                    // leaves this value empty.
                    case "ASTM Deficiencies value":
                        // This is an exact name match, unlike SumUnfavDeviations, which accepts
                        // any key containing SumUnfDev.
                        if (project.SingleValues.All(v => v.Key.Name != "SumUnfDev")) break;
                        value = project.SingleValues.First(v => v.Key.Name == "SumUnfDev").Value.ToString("f0") ?? "";
                        break;
                    // This is a fixed localized text, like Frequency.
                    case "ASTM Frequency":
                        value = textProvider.GetText("", "", "ReportingASTMFrequency");
                        break;
                }
                // The entry is stored under its localized name, which is the key that later
                // parameters use to read earlier ones.
                table.Add(GetLocalDomainDataName(param), value);
            }
            #endregion

            // The table holds one entry per domainParams name, keyed by GetLocalDomainDataName.
            // Lookups have to go through that method, as the reads inside this method do.
            return table;
        }
    }
}
