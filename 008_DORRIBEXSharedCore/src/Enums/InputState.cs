/*
 * Five input states numbered from zero; Normal is the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum InputState
    {
        Normal,
        Underrange,
        Overload,
        LatchedOverload,
        Terminated
    }
}
