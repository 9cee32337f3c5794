/*
 * Carries one assistant message: whether to show it, its text, an optional separate pop-up text,
 * two button choices and the measurement assistant type it was used with.
 */
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Models
{
    public class AssistantMessage
    {
        public bool ShouldShowAssist { get; set; }
        public string AssistantText { get; set; }
        /// <summary>
        /// Starts empty, so DORRIBEXPopUpText falls back to AssistantText until a non-blank value
        /// is set; assigning null, empty or whitespace restores that fallback.
        /// </summary>
        private string _dorribexPopUptext = string.Empty;
        public string DORRIBEXPopUpText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_dorribexPopUptext))
                {
                    return AssistantText;
                }
                else
                {
                    return _dorribexPopUptext;
                }
            }
            set { _dorribexPopUptext = value; }
        }
        public SLMButtonTypes ButtonOne { get; set; } = SLMButtonTypes.None;
        public SLMButtonTypes ButtonTwo { get; set; } = SLMButtonTypes.None;

        public MeasurementAssistantTypes UsedMeasurementtype { get; set; }


        public AssistantMessage(bool shouldShow)
        {
            ShouldShowAssist = shouldShow;
        }
    }
}
