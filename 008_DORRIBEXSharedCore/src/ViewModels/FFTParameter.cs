/*
 * Plain row data for the FFT selector lists: the text shown, whether it is the current choice, and
 * whether it is disabled.
 */
namespace DORRIBEX.Shared.Core.ViewModels
{
    public class FFTParameter
    {
        public string Parameter;
        public bool Selected;
        public bool Disabled;
        public FFTParameter(string parameter, bool selected, bool disabled = false)
        {
            Parameter = parameter;
            Selected = selected;
            Disabled = disabled;
        }
    }
}
