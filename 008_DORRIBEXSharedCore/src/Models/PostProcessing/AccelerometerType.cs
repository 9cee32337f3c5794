/*
 * Types numbered from Unknown at zero; NoOfAccelerometerTypes is last, so its value of 19 counts
 * every member before it, Unknown included.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public enum AccelerometerType
    {
        Unknown,
        A4397A,
        A4513,
        A4513_001,
        A4513_002,
        A8324,
        A6233C_10,
        A4514,
        A4514_001,
        A4514_002,
        A8341,
        A4533B,
        A4533B001,
        A4533B002,
        A4534B,
        A4534B001,
        A4534B002,
        A8344,
        A8347C_2647D,
        NoOfAccelerometerTypes
    }
}
