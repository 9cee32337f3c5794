using System;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// A Channel is the source of the time history data.
    /// </summary>
    [ComVisible(false)]
    public enum ChannelType
    {
        /// <summary>
        /// Unknown Channel type.
        /// </summary>
        Unknown,

        /// <summary>
        /// An auxilary input channel.
        /// </summary>
        AuxInput,

        /// <summary>
        /// An auxiliary output channel.
        /// </summary>
        AuxOutput,

        /// <summary>
        /// A conventional control input channel.
        /// </summary>
        Input,

        /// <summary>
        /// A conventional control output channel.
        /// </summary>
        Output,

        /// <summary>
        /// A generator channel
        /// </summary>
        Generator,

        /// <summary>
        /// A CIC generator channel
        /// </summary>
        CicGenerator,

        /// <summary>
        /// A channel dedicated as a phase marker
        /// </summary>
        Marker,

        /// <summary>
        /// A CAN bus channel
        /// </summary>
        CanBus,

    }

    /// <summary>
    /// A filter on the DataValidity levels.
    /// </summary>
    [ComVisible(false)]
    [Flags]
    public enum DataValidity
    {
        /// <summary>
        /// Valid data.
        /// </summary>
        Valid = 0x00,

        /// <summary>
        /// Data validity is unknown.
        /// </summary>
        Unknown = 0x01,

        /// <summary>
        /// Data was sampled while the channel was clipped.
        /// </summary>
        Clipped = 0x02,

        /// <summary>
        /// Data was sampled while the channel was settling.
        /// </summary>
        Settling = 0x04,

        /// <summary>
        /// Data is determined to be invalid.
        /// </summary>
        Invalid = 0x08,

        /// <summary>
        /// Channel buffers overran effecting data.
        /// </summary>
        Overrun = 0x10,

        /// <summary>
        /// Sys Clock failed to sync to appended sync pulse.
        /// </summary>
        SyncFailure = 0x20,

        /// <summary>
        /// Data is invalid because the channel is flagged with a CalibrationFault (in binary header)
        /// </summary>
        ChannelCalibrationFailure = 0x40,

        /// <summary>
        /// Used as a mask for all DataValidity Flags.
        /// </summary>
        Any = 0x7F,
    }

    /// <summary> Supported dimensions of measurement</summary>
    [ComVisible(false)]
    public enum DofDirection
    {
        /// <summary>
        /// Marks no direction with -1, outside the Scalar (0) to Last (6) range, so loops or range
        /// checks from Scalar to Last never include it. A default-initialised DofDirection is
        /// therefore Scalar, not None, unlike DofSense, where None is 0. Last shares the value 6
        /// with RZ, so turning 6 back into a name may give either member.
        /// </summary>
        None        = -1,
        /// <summary>
        /// A scalar measurement
        /// </summary>
        Scalar      = 0,

        /// <summary>
        /// Changes in the X direction.
        /// </summary>
        X           = 1,

        /// <summary>
        /// Changes in the Y direction.
        /// </summary>
        Y           = 2,

        /// <summary>
        /// Changes in the Z direction.
        /// </summary>
        Z           = 3,

        /// <summary>
        /// Changes in the RX direction (rotation around the X-axis).
        /// </summary>
        RX          = 4,

        /// <summary>
        /// Changes in the RY direction (rotation around the Y-axis).
        /// </summary>
        RY          = 5,

        /// <summary>
        /// Changes in the RZ direction (rotation around the Z-axis).
        /// </summary>
        RZ          = 6,

        /// <summary>The last supported Dof direction</summary>
        Last        = RZ
    }

    /// <summary>
    /// DOF directionality enumeration.
    /// </summary>
    [ComVisible(false)]
    public enum DofSense
    {
        /// <summary>
        /// Unknown, likely a scalar type measurement.
        /// </summary>
        None        = 0,

        /// <summary>
        /// An increase in the measurement is in the positive direction.
        /// </summary>
        Plus        = 1,

        /// <summary>
        /// An increase in the measurement is in the negative direction.
        /// </summary>
        Minus       = 2,

        /// <summary>The last member of the group</summary>
        Last        = Minus
    };

    /// <summary>
    /// An enum to help locate a uut channel
    /// </summary>
    public enum Direction
    {
        /// <summary>x direction (forward/aft)</summary>
        X,
        /// <summary>y direction (lateral)</summary>
        Y,
        /// <summary>this is the vertical/elevation direction</summary>
        Z,
        /// <summary>rotation in the electric x direction</summary>
        RX,
        /// <summary>rotation in the electric Y direction</summary>
        RY,
        /// <summary>rotation in the electric z direction</summary>
        RZ,
        /// <summary>different degree of freedom</summary>
        Scalar
    }
}
