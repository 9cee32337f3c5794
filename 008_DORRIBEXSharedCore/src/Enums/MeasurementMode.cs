/*
 * Measuring mode; Parallel is zero and the default, Serial is one.
 */
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Enums
{
    public enum MeasurementMode
    {
        Parallel = 0,
        Serial = 1
    }
}
