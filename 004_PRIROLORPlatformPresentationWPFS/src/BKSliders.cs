namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Names of the template parts of the slider-based controls.
    /// </summary>
    public static class BKSliders
    {
        public const string PART_THUMB = "PART_Thumb";
        public const string PART_SPINPLUS = "PART_SpinPlus";
        public const string PART_SPINMINUS = "PART_SpinMinus";
    }
}
