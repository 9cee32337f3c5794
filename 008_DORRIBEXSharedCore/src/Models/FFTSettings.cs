/*
 * Fixed bounds for FFT settings: 50 to 12800 lines and 400 to 25600 span.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class FFTSettings
    {

        public const int FFTMinLines = 50;
        public const int FFTMaxLines = 12800;

        public const int FFTMinSpan = 400;
        public const int FFTMaxSpan = 25600;

    }
}
