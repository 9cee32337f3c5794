/*
 * None is zero, so a default value means neither Start nor End.
 */
namespace DORRIBEX.Shared.Core.Enums;

public enum BorderProximity
{
    None,
    Start,
    End
}
