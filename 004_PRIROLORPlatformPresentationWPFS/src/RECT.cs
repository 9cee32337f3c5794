namespace PRIROLOR.Platform.Presentation.WPFStyles {
    using System.Runtime.InteropServices;

    /// <summary>
    /// http://msdn.microsoft.com/library/en-us/gdi/rectangl_0tiq.asp
    /// The RECT structure defines the coordinates of the upper-left and lower-right corners of a rectangle.
    /// </summary>
    /// <remarks>
    /// By convention, the right and bottom edges of the rectangle are normally considered exclusive.
    /// In other words, the pixel whose coordinates are ( right, bottom ) lie immediately outside of the rectangle.
    /// For example, when RECT is passed to the FillRect function, the rectangle is filled up to, but not including,
    /// the right column and bottom row of pixels. This structure is identical to the RECTL structure.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "StyleCop.CSharp.NamingRules",
        "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter",
        Justification = "These are calling Windows API names that cannot be changed.")]
    public struct RECT {
        /// <summary>
        /// Field order and width must match the native RECT: four 32-bit ints, 16 bytes in all.
        /// </summary>
        public int left;
        public int top;
        /// <summary>
        /// The width is right minus left, for example 1920 - 0 = 1920 pixels, because right is
        /// exclusive.
        /// </summary>
        public int right;
        public int bottom;
    }
}
