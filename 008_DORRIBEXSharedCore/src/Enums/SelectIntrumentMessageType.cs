/*
 * Three message kinds; Warning is zero and the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum SelectIntrumentMessageType
    {
        Warning,
        OkCancel,
        SelectConnectionPath,
    }
}
