/*
 * View mode kinds; NormalView is zero, the default value.
 */
namespace DORRIBEX.Shared.Core.ViewModels
{
    public enum ViewModeType
    {
        NormalView,
        ResultView,
        RoomBckView,
        RoomSPCView,
        RoomSPCResultView
    }
}
