namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        /// <summary>
        /// The speech privacy class results: the source, receiver and background levels (Ls, Lr,
        /// Lb), the level difference LD and the SPC rating itself. Response is the impulse-response
        /// view and None no selection. Result parameters are named by ToString() of these.
        /// </summary>
        public enum SPCSingleValue
        {
            None,
            Ls,
            Lr,
            Lb,
            LD,
            SPC,
            Response
        }
    }
}
