/*
 * Supplies the per-standard settings for a building-acoustics post-processing step, along with the
 * rounding and level helpers its integer level values pass through. For a chosen standard and
 * task, one method sets the bandwidth, the lowest and highest band indices and their text labels.
 * A second method lists the selectable formulas with a default index, and an overload narrows that
 * list for facades by method and source. A third method takes the object picked from the formula
 * list and uses its enum name to select the single-number rating parameters and three default
 * picks into them. Levels are integers on a scale where Log10 returns 1000·log10 and Math.Pow(10,
 * x/1000) undoes it, so combining them energetically means converting out, summing and converting
 * back.
 */
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        const uint AUTOMIXED = 4;

        /// <summary>
        /// All outputs are ref, so anything a case does not set comes back exactly as passed in. bw
        /// is read as an input for ISO, SS, UNI, NF, NBE and CTE impact, and is overwritten for the
        /// other listed standards. For CNS, an unlisted standard, or CTE with a task other than
        /// airborne, facade or impact, bw and both indices stay untouched, but the labels are still
        /// rebuilt from them.
        /// </summary>
        public static void GetMinimumFrequencyRange(SuppStd standard, SuppTask task, SuppFunc function, ref BandwidthCpb bw, ref short lowerFrequency, ref short higherFrequency, ref string lowerFrequencyStr, ref string higherFrequencyStr)
        {
            switch (standard)
            {
                case SuppStd.ISO:
                case SuppStd.SS:
                    // Octave and third-octave bands are counted on separate index scales, so the
                    // same standard yields 7..11 in octaves or 20..35 in third octaves.
                    lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                    higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 11 : 35);
                    break;
                case SuppStd.DIN:
                case SuppStd.OeNORM:
                case SuppStd.BS:
                case SuppStd.Sia:
                case SuppStd.BREW:
                case SuppStd.ISO16283:
                    // bw is forced to third octaves before the ternaries read it, so for these
                    // standards they always take the third-octave branch and give 20..35, whatever
                    // bw the caller passed.
                    bw = BandwidthCpb.ThirdOctaves;
                    lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                    higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 11 : 35);
                    break;
                case SuppStd.ISO16283LF:
                    //octave band contains one additional third - octave band above and two below the minimum shown above
                    if (function == SuppFunc.T2)
                        bw = BandwidthCpb.Octaves;
                    else
                        bw = BandwidthCpb.ThirdOctaves;
                    // In octaves this is the single band 6, since lower and higher are equal. In
                    // third octaves the range starts lower, at 17, and still ends at 35.
                    lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 6 : 17);
                    higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 6 : 35);
                    break;
                // UNI differs from ISO only at the octave top, 12 instead of 11. Its third-octave
                // range stays 20..35.
                case SuppStd.UNI:
                    lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                    higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 12 : 35);
                    break;
                case SuppStd.NEN:
                case SuppStd.NEN2006:
                    // Both NEN variants force octaves, so the result is always 7..11.
                    bw = BandwidthCpb.Octaves;
                    lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                    higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 11 : 35);
                    break;
                // NF and NBE keep the caller's bw and extend the third-octave top to 37. The
                // octave top is 12.
                case SuppStd.NF:
                case SuppStd.NBE:
                    lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                    higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 12 : 37);
                    break;
                case SuppStd.CTE:
                    // CTE depends on the task. Airborne and facade force third octaves and give
                    // 20..37, while impact keeps the caller's bw and uses the ISO ranges.
                    switch (task)
                    {
                        case SuppTask.Airborne:
                        case SuppTask.Facade:
                            bw = BandwidthCpb.ThirdOctaves;
                            lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                            higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 12 : 37);
                            break;
                        case SuppTask.Impact:
                            lowerFrequency = (short)(bw == BandwidthCpb.Octaves ? 7 : 20);
                            higherFrequency = (short)(bw == BandwidthCpb.Octaves ? 11 : 35);
                            break;
                    }
                    break;
                // ASTM fixes third octaves and assigns plain numbers, not ternaries. Airborne and
                // facade run 21..36, one band higher than impact's 20..35.
                case SuppStd.ASTM:
                    bw = BandwidthCpb.ThirdOctaves;
                    switch (task)
                    {
                        case SuppTask.Airborne:
                        case SuppTask.Facade:
                            lowerFrequency = 21;
                            higherFrequency = 36;
                            break;
                        case SuppTask.Impact:
                            lowerFrequency = 20;
                            higherFrequency = 35;
                            break;
                    }
                    break;
                // CNS changes nothing here, so the caller's indices and bw feed straight into the
                // label step below.
                case SuppStd.CNS:
                    break;
            }

            // The three strings are handed to the converter, which uses them to compose band
            // labels.
            FrequencyIndexConverter converter = new FrequencyIndexConverter(" Hz", " kHz", ".");
            // Only plain NEN skips the labels, so its strings keep whatever the caller passed in.
            // NEN2006 does get labels.
            if (standard != SuppStd.NEN)
            {
                // The first argument is 3 for octaves and 1 for third octaves. Because it reads bw
                // after the switch, the labels follow any bandwidth the switch forced, not the
                // caller's original value.
                lowerFrequencyStr = converter.Get(bw == BandwidthCpb.Octaves ? 3 : 1, (int)lowerFrequency);
                higherFrequencyStr = converter.Get(bw == BandwidthCpb.Octaves ? 3 : 1, (int)higherFrequency);
            }
        }

        /// <summary>
        /// As below, with the facade list narrowed to the formulas of the chosen facade method
        /// (ISO 16283-3): with a loudspeaker the element method gives R'45° and the global method
        /// the D ls,2m levels, with road traffic the element method gives R'tr,s and the global
        /// method the D tr,2m levels. defaultFormular keeps pointing at the same formula when it is
        /// still in the list, else at the first.
        /// </summary>
        public void GetReductionFormulars(SuppStd standard, SuppTask task, OutDoorMethod outDoorMethod, bool trafficMeasured,
            out object[] formulars, out short defaultFormular)
        {
            // The full per-standard list and its default are fetched first. Everything below only
            // filters that result.
            GetReductionFormulars(standard, task, out formulars, out defaultFormular);
            // Airborne and impact lists, and standards that yield no list, are returned
            // unfiltered.
            if (task != SuppTask.Facade || formulars == null)
                return;
            // trafficMeasured picks the traffic or loudspeaker family, and ElementLoudspeaker
            // picks the single element formula. Any other OutDoorMethod value selects the three
            // global level formulas of that family.
            Facade_Formula[] method = trafficMeasured
                ? (outDoorMethod == OutDoorMethod.ElementLoudspeaker
                    ? new[] { Facade_Formula.R_trs }
                    : new[] { Facade_Formula.Dtr2mnT, Facade_Formula.Dtr2mn, Facade_Formula.Dtr2m })
                : (outDoorMethod == OutDoorMethod.ElementLoudspeaker
                    ? new[] { Facade_Formula.R_45 }
                    : new[] { Facade_Formula.Dls2mnT, Facade_Formula.Dls2mn, Facade_Formula.Dls2m });
            // The default entry is captured before the list is replaced. An out-of-range default
            // becomes null and later falls back to index 0.
            object defaultItem = defaultFormular >= 0 && defaultFormular < formulars.Length ? formulars[defaultFormular] : null;
            // The filter keeps the original list order and drops anything that is not a
            // Facade_Formula. For example, the Sia list with traffic and a non-element method
            // narrows to Dtr2mnT, Dtr2mn, Dtr2m.
            object[] narrowed = formulars.Where(f => f is Facade_Formula ff && method.Contains(ff)).ToArray();
            // If no entry matches, the full list and default are kept. This happens with NF
            // (DnT45, DnTtr), ASTM (OITL, OILR) and NEN (Gi), whose facade formulas are in neither
            // family.
            if (narrowed.Length == 0)
                return;
            formulars = narrowed;
            // Boxed enums compare by value, so the old default is found if it survived the filter.
            // In the Sia example, R_45 at index 0 is gone, IndexOf returns -1, and the default
            // becomes 0, which is Dtr2mnT.
            int index = Array.IndexOf(formulars, defaultItem);
            defaultFormular = (short)(index < 0 ? 0 : index);
        }

        /// <summary>
        /// Returns the formulas offered for a standard and task, as boxed enums of the task's
        /// formula type, plus the index of the one to preselect. The default is an index into the
        /// returned list, so it depends on that list's order.
        /// </summary>
        public void GetReductionFormulars(SuppStd standard, SuppTask task, out object[] formulars, out short defaultFormular)
        {
            // These defaults stand whenever no case below matches. Examples are CNS, an unlisted
            // standard, or a task other than airborne, facade or impact, which leave a null list
            // and index 0.
            defaultFormular = 0;
            formulars = null;

            switch (standard)
            {
                case SuppStd.ISO:
                case SuppStd.SS:
                    // The task checks are separate ifs rather than else-ifs. A task equals at most
                    // one of them, so at most one branch runs.
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        // ISO and SS preselect index 3 of the shared airborne list. Other
                        // standards point into the same list at 4 (DIN), 2 (OeNORM, BS, BREW, CTE,
                        // ISO16283, Sia, NBE) or 1 (UNI).
                        defaultFormular = 3;
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = facadeFormularsCommon;
                        defaultFormular = 0;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = impactFormularsCommon;
                        defaultFormular = 0;
                    }
                    break;

                case SuppStd.DIN:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        // DIN differs from ISO only in the airborne default, 4 instead of 3.
                        defaultFormular = 4;
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = facadeFormularsCommon;
                        defaultFormular = 0;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = impactFormularsCommon;
                        defaultFormular = 0;
                    }
                    break;
                case SuppStd.OeNORM:
                case SuppStd.BS:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        defaultFormular = 2;
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = facadeFormularsCommon;
                        defaultFormular = 0;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = impactFormularsCommon;
                        // OeNORM and BS also preselect index 2 in the impact list, where ISO, SS
                        // and DIN keep 0.
                        defaultFormular = 2;
                    }
                    break;
                case SuppStd.UNI:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        defaultFormular = 1;
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = facadeFormularsCommon;
                        defaultFormular = 0;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = impactFormularsCommon;
                        defaultFormular = 1;
                    }
                    break;

                case SuppStd.BREW:
                case SuppStd.CTE:
                case SuppStd.ISO16283:
                case SuppStd.ISO16283LF:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        defaultFormular = 2;
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = facadeFormularsCommon;
                        defaultFormular = 0;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = impactFormularsCommon;
                        defaultFormular = 2;
                    }
                    break;

                case SuppStd.Sia:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        defaultFormular = 2;
                    }
                    if (task == SuppTask.Facade)
                    {
                        // Sia gets its own facade list instead of the shared one. It ends with
                        // D45nT, which only the Sia rating lookup knows. Default 0 here is R_45.
                        formulars = new object[] {
                            Facade_Formula.R_45,
                            Facade_Formula.R_trs,
                            Facade_Formula.Dls2mnT,
                            Facade_Formula.Dls2mn,
                            Facade_Formula.Dls2m,
                            Facade_Formula.Dtr2mnT,
                            Facade_Formula.Dtr2mn,
                            Facade_Formula.Dtr2m,
                            Facade_Formula.D45nT};
                        defaultFormular = 0;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = impactFormularsCommon;
                        defaultFormular = 2;
                    }
                    break;

                case SuppStd.NEN:
                case SuppStd.NEN2006:
                    // NEN and NEN2006 offer a single formula per task, so the default of 0 is the
                    // only choice.
                    if (task == SuppTask.Airborne)
                    {
                        formulars = new object[]  {
                            Airb_Formula.DnT};
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = new object[]  {
                            Facade_Formula.Gi};
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = new object[]  {
                            Impact_Formula.LnT};
                    }
                    break;

                // NF sets no default, so 0 picks DnT, DnT45 or LnT respectively.
                case SuppStd.NF:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = new object[]  {
                            Airb_Formula.DnT,
                            Airb_Formula.D,
                            Airb_Formula.R};
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = new object[]  {
                            Facade_Formula.DnT45,
                            Facade_Formula.DnTtr};
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = new object[]  {
                            Impact_Formula.LnT,
                            Impact_Formula.Ln};
                    }
                    break;
                case SuppStd.ASTM:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = new object[]  {
                            Airb_Formula.NR,
                            Airb_Formula.NNR,
                            Airb_Formula.FTL};
                        // Index 2 preselects FTL. The facade and impact defaults stay 0, which
                        // gives OITL and Ln.
                        defaultFormular = 2;
                    }
                    if (task == SuppTask.Facade)
                    {
                        formulars = new object[]  {
                            Facade_Formula.OITL,
                            Facade_Formula.OILR};
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = new object[]  {
                            Impact_Formula.Ln,
                            Impact_Formula.LnT,
                            Impact_Formula.L};
                    }
                    break;

                case SuppStd.NBE:
                    if (task == SuppTask.Airborne)
                    {
                        formulars = airFormularsCommon;
                        defaultFormular = 2;
                    }
                    if (task == SuppTask.Facade)
                    {
                        // The NBE facade default is not set here and stays 0 from the top of the
                        // method.
                        formulars = facadeFormularsCommon;
                    }
                    if (task == SuppTask.Impact)
                    {
                        formulars = new object[]  {
                            Impact_Formula.L_n,
                            Impact_Formula.Ln,
                            Impact_Formula.L_nT,
                            Impact_Formula.LnT};
                        // Index 3 preselects LnT, the last of the four NBE impact formulas.
                        defaultFormular = 3;
                    }
                    break;

                case SuppStd.CNS:
                    break;
            }
        }

        /// <summary>
        /// formular must be the enum that matches task, as produced by GetReductionFormulars. Its
        /// member name is then matched as a string, so renaming an enum member silently stops its
        /// case from matching and leaves ratingParameters null. defaultRatingParameter holds three
        /// indices into ratingParameters, and every case keeps them in range of its own list.
        /// </summary>
        public void GetReductionRatingParameters(SuppStd standard, SuppTask task, object formular, out object[] ratingParameters, out short[] defaultRatingParameter)
        {
            // For a task other than airborne, facade or impact, value stays empty, no case
            // matches, and the result is null.
            string value = "";
            if (task == SuppTask.Airborne)
                value = ((Airb_Formula)formular).ToString();
            else if (task == SuppTask.Facade)
                value = ((Facade_Formula)formular).ToString();
            else if (task == SuppTask.Impact)
                value = ((Impact_Formula)formular).ToString();

            ratingParameters = null;
            // The default picks are indices 0, 1 and 2. For a three-entry list such as Dls2mn's,
            // these select Dls2mnw, SumUnfDev and Off in order.
            defaultRatingParameter = new short[] { 0, 1, 2 };

            switch (standard)
            {
                #region Common
                case SuppStd.ISO:
                case SuppStd.DIN:
                case SuppStd.OeNORM:
                case SuppStd.BS:
                case SuppStd.UNI:
                case SuppStd.BREW:
                case SuppStd.ISO16283:
                case SuppStd.ISO16283LF:
                    // Names from different enums can be equal, such as "DnT" or "Ln". Since value
                    // comes from the task's own enum, the case reached still belongs to that task.
                    switch (value)
                    {
                        case "R_":
                            ratingParameters = RatingParametersCommonR_;
                            break;
                        case "R":
                            ratingParameters = RatingParametersCommonR;
                            break;
                        case "D":
                            ratingParameters = RatingParametersCommonD;
                            break;
                        case "Dn":
                            ratingParameters = RatingParametersCommonDn;
                            break;
                        case "DnT":
                            ratingParameters = RatingParametersCommonDnT;
                            break;
                        case "R_45":
                            ratingParameters = RatingParametersCommonR_45;
                            break;
                        case "R_trs":
                            ratingParameters = RatingParametersCommonR_trs;
                            break;
                        case "Dls2mnT":
                            ratingParameters = RatingParametersCommonDls2mnT;
                            break;
                        case "Dls2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dls2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2mnT":
                            ratingParameters = RatingParametersCommonDtr2mnT;
                            break;
                        case "Dtr2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "L_n":
                            ratingParameters = RatingParametersCommonL_n;
                            break;
                        case "Ln":
                            ratingParameters = RatingParametersCommonLn;
                            break;
                        case "L_nT":
                            ratingParameters = RatingParametersCommonL_nT;
                            break;
                    }
                    break;
                #endregion
                #region Sia
                // Sia matches the common mapping except for DnT, Dls2mnT and Dtr2mnT, which use
                // Sia-specific lists, and D45nT, which only this standard handles.
                case SuppStd.Sia:
                    switch (value)
                    {
                        case "R_":
                            ratingParameters = RatingParametersCommonR_;
                            break;
                        case "R":
                            ratingParameters = RatingParametersCommonR;
                            break;
                        case "D":
                            ratingParameters = RatingParametersCommonD;
                            break;
                        case "Dn":
                            ratingParameters = RatingParametersCommonDn;
                            break;
                        case "DnT":
                            ratingParameters = RatingParametersDnTsia;
                            break;
                        case "R_45":
                            ratingParameters = RatingParametersCommonR_45;
                            break;
                        case "R_trs":
                            ratingParameters = RatingParametersCommonR_trs;
                            break;
                        case "D45nT":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.D45nTCtrCv, 
                            Facade_SingleVal.SumUnfDev,
                            Facade_SingleVal.Off };
                            break;
                        case "Dls2mnT":
                            ratingParameters = RatingParametersDls2mnTSia;
                            break;
                        case "Dls2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dls2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2mnT":
                            ratingParameters = RatingParametersDtr2mnTSia;
                            break;
                        case "Dtr2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "L_n":
                            ratingParameters = RatingParametersCommonL_n;
                            break;
                        case "Ln":
                            ratingParameters = RatingParametersCommonLn;
                            break;
                        case "L_nT":
                            ratingParameters = RatingParametersCommonL_nT;
                            break;
                    }
                    break;
                #endregion
                #region SS
                // SS replaces the common lists for R_, R, D, DnT, L_n, Ln and L_nT with its own,
                // and reuses the common ones for Dn and the facade formulas.
                case SuppStd.SS:
                    switch (value)
                    {
                        case "R_":
                            ratingParameters = RatingParametersR_ss;
                            break;
                        case "R":
                            ratingParameters = RatingParametersRss;
                            break;
                        case "D":
                            ratingParameters = RatingParametersDss;
                            break;
                        case "Dn":
                            ratingParameters = RatingParametersCommonDn;
                            break;
                        case "DnT":
                            ratingParameters = RatingParametersDnTss;
                            break;
                        case "R_45":
                            ratingParameters = RatingParametersCommonR_45;
                            break;
                        case "R_trs":
                            ratingParameters = RatingParametersCommonR_trs;
                            break;
                        case "Dls2mnT":
                            ratingParameters = RatingParametersCommonDls2mnT;
                            break;
                        case "Dls2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dls2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2mnT":
                            ratingParameters = RatingParametersCommonDtr2mnT;
                            break;
                        case "Dtr2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "L_n":
                            ratingParameters = RatingParametersL_nss;
                            break;
                        case "Ln":
                            ratingParameters = RatingParametersLnss;
                            break;
                        case "L_nT":
                            ratingParameters = RatingParametersL_nTss;
                            break;
                    }
                    break;
                #endregion
                #region NEN
                // Plain NEN maps only the three single formulas from GetReductionFormulars. Any
                // other name leaves the result null.
                case SuppStd.NEN:
                    switch (value)
                    {
                        case "DnT":
                            ratingParameters = new object[] { 
                        Airb_SingleVal.Ilu, 
                        Airb_SingleVal.Iluk, 
                        Airb_SingleVal.Off
                    };
                            break;
                        case "Gi":
                            ratingParameters = new object[] { 
                        Facade_SingleVal.GA, 
                        Facade_SingleVal.GAk, 
                        Facade_SingleVal.Off};
                            break;
                        case "LnT":
                            ratingParameters = new object[] { 
                        Impact_SingleVal.Ico,
                        Impact_SingleVal.Off};
                            // The list has only two entries, so the defaults become {0,1,1} to
                            // keep the third pick in range, and it repeats Off.
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                    }
                    break;
                #endregion
                #region NEN2006
                // NEN2006 uses the same three names as NEN but different rating values.
                case SuppStd.NEN2006:
                    switch (value)
                    {
                        case "DnT":
                            ratingParameters = new object[] { 
                        Airb_SingleVal.DnTA, 
                        Airb_SingleVal.DnTAk, 
                        Airb_SingleVal.Off
                    };
                            break;
                        case "Gi":
                            ratingParameters = new object[] { 
                        Facade_SingleVal.GA2006, 
                        Facade_SingleVal.GAk2006, 
                        Facade_SingleVal.Off};
                            break;
                        case "LnT":
                            ratingParameters = new object[] { 
                        Impact_SingleVal.LnTA,
                        Impact_SingleVal.Off};
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                    }
                    break;
                #endregion
                #region NF
                case SuppStd.NF:
                    switch (value)
                    {
                        case "R":
                            ratingParameters = RatingParametersRnf;
                            break;
                        case "D":
                            ratingParameters = new object[] {
                        Airb_SingleVal.Off
                    };
                            // The list holds only Off, so all three picks must be 0.
                            defaultRatingParameter = new short[] { 0, 0, 0 };
                            break;
                        case "DnT":
                            ratingParameters = RatingParametersDnTnf;
                            break;
                        case "DnT45":
                            ratingParameters = new object[] { 
                        Facade_SingleVal.DnATroute45,
                        Facade_SingleVal.Off};
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                        case "DnTtr":
                            ratingParameters = new object[] { 
                        Facade_SingleVal.DnATroute_f,
                        Facade_SingleVal.Off};
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                        case "LnT":
                            ratingParameters = new object[] { 
                        Impact_SingleVal.LnAT,
                        Impact_SingleVal.Off};
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                        case "Ln":
                            ratingParameters = new object[] { 
                        Impact_SingleVal.LnA,
                        Impact_SingleVal.Off};
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                    }
                    break;
                #endregion
                #region ASTM
                // ASTM names (NR, NNR, FTL, OITL, OILR, L) exist only here. The shared names Ln
                // and LnT map to ASTM-specific ratings.
                case SuppStd.ASTM:
                    switch (value)
                    {
                        case "NR":
                            ratingParameters = new object[] { 
                            Airb_SingleVal.NIC, 
                            Airb_SingleVal.SumUnfDev, 
                            Airb_SingleVal.Off };
                            break;
                        case "NNR":
                            ratingParameters = new object[] { 
                            Airb_SingleVal.NNIC, 
                            Airb_SingleVal.SumUnfDev, 
                            Airb_SingleVal.Off };
                            break;
                        case "FTL":
                            ratingParameters = new object[] { 
                            Airb_SingleVal.FSTC, 
                            Airb_SingleVal.SumUnfDev, 
                            Airb_SingleVal.Off };
                            break;
                        case "OITL":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.OITC, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "OILR":
                            ratingParameters = new object[] {
                        Facade_SingleVal.Off};
                            // OILR offers no rating other than Off, so all picks point at the
                            // single entry.
                            defaultRatingParameter = new short[] { 0, 0, 0 };
                            break;
                        case "Ln":
                            ratingParameters = new object[] { 
                            Impact_SingleVal.IIC, 
                            Impact_SingleVal.SumUnfDev, 
                            Impact_SingleVal.Off };
                            break;
                        case "LnT":
                            ratingParameters = new object[] { 
                            Impact_SingleVal.NISR, 
                            Impact_SingleVal.SumUnfDev, 
                            Impact_SingleVal.Off };
                            break;

                        case "L":
                            ratingParameters = new object[] { 
                            Impact_SingleVal.ISR, 
                            Impact_SingleVal.SumUnfDev, 
                            Impact_SingleVal.Off };
                            break;
                    }
                    break;
                #endregion
                #region NBE
                case SuppStd.NBE:
                    switch (value)
                    {
                        case "R_":
                            ratingParameters = RatingParametersR_nbe;
                            break;
                        case "R":
                            ratingParameters = RatingParametersRnbe;
                            break;
                        case "D":
                            ratingParameters = RatingParametersDnbe;
                            break;
                        case "Dn":
                            ratingParameters = RatingParametersCommonDn;
                            break;
                        case "DnT":
                            ratingParameters = RatingParametersDnTnbe;
                            // Here the first pick is index 1 and the second is index 0, reversing
                            // the usual order of the first two entries.
                            defaultRatingParameter = new short[] { 1, 0, 2 };
                            break;
                        case "R_45":
                            ratingParameters = RatingParametersR_45nbe;
                            break;
                        case "R_trs":
                            ratingParameters = RatingParametersCommonR_trs;
                            break;
                        case "Dls2mnT":
                            ratingParameters = RatingParametersDls2mnTnbe;
                            break;
                        case "Dls2mn":
                            // The list has five entries, and the default {0,1,2} picks Dls2mnw,
                            // Dls2mnwC and Dls2mnwCtr. SumUnfDev and Off are reachable only by
                            // explicit choice.
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mnw, 
                            Facade_SingleVal.Dls2mnwC, 
                            Facade_SingleVal.Dls2mnwCtr, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off};
                            break;
                        case "Dls2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mw, 
                            Facade_SingleVal.Dls2mA, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2mnT":
                            ratingParameters = RatingParametersDtr2mnTnbe;
                            break;
                        case "Dtr2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mnw, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mw, 
                            Facade_SingleVal.Dtr2mA, 
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "L_n":
                            ratingParameters = RatingParametersCommonL_n;
                            break;
                        case "Ln":
                            ratingParameters = RatingParametersLnnbe;
                            break;
                        case "L_nT":
                            ratingParameters = RatingParametersCommonL_nT;
                            break;
                        case "LnT":
                            // NBE is the only standard besides NF that maps an impact LnT to a
                            // two-entry LnAT list, with defaults {0,1,1}.
                            ratingParameters = new object[] { 
                        Impact_SingleVal.LnAT,
                        Impact_SingleVal.Off};
                            defaultRatingParameter = new short[] { 0, 1, 1 };
                            break;
                    }
                    break;
                #endregion
                #region CTE
                // CTE reuses the NBE lists for R_, R and D, and has its own lists for Dn, DnT and
                // the facade formulas.
                case SuppStd.CTE:
                    switch (value)
                    {
                        case "R_":
                            ratingParameters = RatingParametersR_nbe;
                            break;
                        case "R":
                            ratingParameters = RatingParametersRnbe;
                            break;
                        case "D":
                            ratingParameters = RatingParametersDnbe;
                            break;
                        case "Dn":
                            ratingParameters = RatingParametersDncte;
                            break;
                        case "DnT":
                            ratingParameters = RatingParametersDnTcte;
                            break;
                        case "R_45":
                            ratingParameters = RatingParametersR_45cte;
                            break;
                        case "R_trs":
                            ratingParameters = RatingParametersR_trscte;
                            break;
                        case "Dls2mnT":
                            ratingParameters = RatingParametersDls2mnTcte;
                            break;
                        case "Dls2mn":
                            // With nine entries, the default {0,1,2} picks Dls2mnw, D2mnA and
                            // D2mnAtr.
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mnw,
                            Facade_SingleVal.D2mnA,
                            Facade_SingleVal.D2mnAtr,
                            Facade_SingleVal.Dls2mnwC, 
                            Facade_SingleVal.Dls2mnwCtr, 
                            Facade_SingleVal.D2mnAav,
                            Facade_SingleVal.D2mnAef,
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off};
                            break;
                        case "Dls2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dls2mw,
                            Facade_SingleVal.D2mA,
                            Facade_SingleVal.D2mAtr,
                            Facade_SingleVal.D2mAav,
                            Facade_SingleVal.D2mAef,
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2mnT":
                            ratingParameters = RatingParametersDtr2mnTcte;
                            break;
                        case "Dtr2mn":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mnw,
                            Facade_SingleVal.D2mnA,
                            Facade_SingleVal.D2mnAtr,
                            Facade_SingleVal.SumUnfDev,
                            Facade_SingleVal.Off };
                            break;
                        case "Dtr2m":
                            ratingParameters = new object[] { 
                            Facade_SingleVal.Dtr2mw,
                            Facade_SingleVal.D2mA,
                            Facade_SingleVal.D2mAtr,
                            Facade_SingleVal.SumUnfDev, 
                            Facade_SingleVal.Off };
                            break;
                        case "L_n":
                            ratingParameters = RatingParametersCommonL_n;
                            break;
                        case "Ln":
                            ratingParameters = RatingParametersCommonLn;
                            break;
                        case "L_nT":
                            ratingParameters = RatingParametersCommonL_nT;
                            break;
                    }
                    break;
                #endregion

                // CNS leaves ratingParameters null, just as GetReductionFormulars gives it no
                // formulas.
                case SuppStd.CNS:
                    break;
            }
        }

        /// <summary>
        /// Returns true only for the five road-traffic facade formulas. These are the same traffic
        /// members the facade overload selects when trafficMeasured is set, plus NF's DnTtr.
        /// </summary>
        public static bool isTrafficFormula(Facade_Formula formula)
        {
            bool istrafficformula = false;
            switch (formula)
            {
                case Facade_Formula.R_trs:
                case Facade_Formula.Dtr2mnT:
                case Facade_Formula.Dtr2mn:
                case Facade_Formula.Dtr2m:
                case Facade_Formula.DnTtr:
                    istrafficformula = true;
                    break;
            }
            return istrafficformula;
        }

        /// <summary>
        /// The flag is written only for the listed standards. For CNS or any unlisted standard, the
        /// caller's value passes through unchanged, so the caller must initialise it.
        /// </summary>
        public void hasRefCurve(SuppStd standard, ref bool hasRefCurve)
        {
            switch (standard)
            {
                case SuppStd.ISO:
                case SuppStd.SS:
                case SuppStd.DIN:
                case SuppStd.OeNORM:
                case SuppStd.BS:
                case SuppStd.Sia:
                case SuppStd.UNI:
                case SuppStd.NBE:
                    hasRefCurve = true;
                    break;
                // NF and both NEN variants are the only standards here that report no reference
                // curve.
                case SuppStd.NF:
                case SuppStd.NEN:
                case SuppStd.NEN2006:
                    hasRefCurve = false;
                    break;
                case SuppStd.BREW:
                case SuppStd.ASTM:
                case SuppStd.CTE:
                case SuppStd.ISO16283:
                case SuppStd.ISO16283LF:
                    hasRefCurve = true;
                    break;
            }
        }

        /// <summary>
        /// Blends a low-frequency average into each row of LXAverageExact in place, for the first
        /// three columns only. Each column's LXLFValues entries are averaged energetically, then
        /// combined with the existing value at one part to two: L = Log10((10^(LF/1000) +
        /// 2·10^(L/1000)) / 3).
        /// </summary>
        public static void ISO16283LFCalculateCorrections(ref double[][] LXAverageExact, double[][] LXLFValues)
        {
            // Only the first row is checked for null. An empty LXAverageExact or LXLFValues fails
            // on the indexing here or below.
            if (LXAverageExact[0] == null)
                return;

            // The column count comes from the first row, so every row of LXLFValues must be at
            // least that long.
            double[] sumLXLF = new double[LXLFValues[0].Length];
            for (int i = 0; i < LXLFValues.Length; i++)
            {
                for (int j = 0; j < LXLFValues[0].Length; j++)
                {
                    // Each value is turned back into energy before summing. Example: 3000 gives
                    // 10^3.
                    sumLXLF[j] += Math.Pow(10, LXLFValues[i][j] / 1000f);
                }
            }
            for (int i = 0; i < sumLXLF.Length; i++)
            {
                // Dividing by the row count gives the mean energy, and Log10 converts it back to
                // the scale. Two rows of 3000 give a mean of 1000 and a result of 3000.
                sumLXLF[i] = Log10(sumLXLF[i] / LXLFValues.Length);
            }
            for (int i = 0; i < LXAverageExact.Length; i++)
            {
                // Only columns 0..2 are blended, so both LXLFValues and each row of LXAverageExact
                // need at least three columns.
                for (int j = 0; j < 3; j++)
                {
                    // Worked example: an LF value of 5000 (energy 1e5) and an average of 4000
                    // (1e4) give 1e5 + 2e4 = 1.2e5. Dividing by 3 gives 4e4, and Log10 returns
                    // about 4602.06.
                    double LX1 = Math.Pow(10, sumLXLF[j] / 1000f) + 2 * Math.Pow(10, LXAverageExact[i][j] / 1000f);
                    LXAverageExact[i][j] = Log10(LX1 / 3);
                }
            }

        }

        /// <summary>
        /// Returns 1000·log10(num) shifted by 5e-11 away from zero. That value is exactly the
        /// inverse of Math.Pow(10, x/1000) used by the callers. Example: 10 gives 1000.00000000005.
        /// Zero yields negative infinity and a negative input yields NaN, following Math.Log10.
        /// </summary>
        public static double Log10(double num)
        {
            double multp = 100000000000.0;
            num = Math.Log10(num);
            // The offset 5/multp has the same sign as the logarithm, so a result lying exactly on
            // a boundary is pushed slightly away from zero before any later rounding.
            if (num >= 0)
                return (1000 * multp * num + 5) / multp;
            else
                return (1000 * multp * num - 5) / multp;
        }

        /// <summary>
        /// Rounds to a multiple of 100, with exact halves going up. Because integer division
        /// truncates toward zero, 149→100 and 150→200, while -150→-100 and -151→-200.
        /// </summary>
        public static short RoundNearest1dB(short X)
        {
            return (short)(X < 0 ? (100 * ((X - 49) / 100)) : (100 * ((X + 50) / 100)));
        }

        /// <summary>
        /// Rounds to a multiple of 100 with halves to the even hundred. For example, 150→200,
        /// 250→200 and -150→-200, while non-halves round as in RoundNearest1dB.
        /// </summary>
        private static short RoundNEN1dB(short X)
        {
            short x = RoundNearest1dB(X);
            // Only exact halves are adjusted. If the up-rounded result is an odd hundred, stepping
            // down 100 reaches the even one: 250 rounds to 300, and 300%200≠0 gives 200.
            if (Math.Abs(X % 100) == 50 && x % 200 != 0)
            {
                x -= 100;
            }
            return x;
        }

        /// <summary>
        /// Rounds to a multiple of 100, with exact halves going down. For example, 150→100 and
        /// 151→200, while -150→-200 and -149→-100.
        /// </summary>
        private static short RoundNFImpact1dB(short X)
        {
            return (short)(X < 0 ? (100 * ((X - 50) / 100)) : (100 * ((X + 49) / 100)));
        }

        /// <summary>
        /// Rounds to a multiple of 10, with exact halves going up. For example, 15→20 and 14→10,
        /// while -15→-10 and -16→-20.
        /// </summary>
        public static short RoundNearest0_1dB(short X)
        {
            return (short)(X < 0 ? (10 * ((X - 4) / 10)) : (10 * ((X + 5) / 10)));
        }

        /// <summary>
        /// Rounds half away from zero by offsetting 0.5 and letting the cast truncate toward zero.
        /// For example, 1234.5→1235 and -2.5→-3.
        /// </summary>
        public static short RoundTodB100(double X)
        {
            return (short)(X >= 0 ? X + .5 : X - .5);
        }

        /// <summary>
        /// Same rounding as RoundTodB100 but into an int, which has room for results beyond the
        /// short range.
        /// </summary>
        public static int RoundTodB100_int(double X)
        {
            return (int)(X >= 0 ? X + .5 : X - .5);
        }

    }
}
