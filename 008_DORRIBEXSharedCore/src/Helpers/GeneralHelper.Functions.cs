using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using MvvmCross;
using MvvmCross.Localization;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static partial class GeneralHelper
    {
        /// <summary>
        /// The name a function's room average is stored under: reverberation time is averaged as
        /// "T20" or "T30" (the evaluation range the setup calculates with), low-frequency
        /// reverberation time as "LF_t20" or "LF_t30", levels under the function's own name
        /// ("L1", "L2", "B2"...).
        /// </summary>
        public static string GetFunctionName(this SuppFunc function, CalculateUsing calculateUsing) =>
            function == SuppFunc.T2 ? calculateUsing.ToString() :
            function == SuppFunc.LF_t2 ? "LF_t" + calculateUsing.ToString().Substring(1) : function.ToString();

        /// <summary>
        /// The localised name of a function (text key = the function's name). The resources hold
        /// one name per function, so callers asking for the name as listed (listed = true) get the
        /// same text.
        /// </summary>
        public static string GetLocalFunctionName(this SuppFunc function, bool listed = false) =>
            Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", function.ToString());
    }
}
