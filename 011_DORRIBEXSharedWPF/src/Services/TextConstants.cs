namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// Text provider namespace and type keys of InstrumentLogService's texts. Empty, as every other
    /// GetText("", "", name) call of this library: the key is the bare text name.
    /// </summary>
    public static class ResourceConstants
    {
        public const string Core = "";
        public const string ConstV = "";
    }

    /// <summary>
    /// Text names of the instrument log upload and calibration export.
    /// </summary>
    public static class TranslationConstants
    {
        public const string NoFilesToUpload = nameof(NoFilesToUpload);
        public const string TheFollowingFileIsMissing = nameof(TheFollowingFileIsMissing);
        public const string CouldNotCompressFiles = nameof(CouldNotCompressFiles);
        public const string LogsUploadedSuccessfully = nameof(LogsUploadedSuccessfully);
        public const string LogsUnsyccessfullUpload = nameof(LogsUnsyccessfullUpload);
        public const string CalibrationDataFileName = nameof(CalibrationDataFileName);
        public const string CalibrationExportDateColumn = nameof(CalibrationExportDateColumn);
        public const string CalibrationExportSensitivityColumn = nameof(CalibrationExportSensitivityColumn);
        public const string CalibrationExportTypeColumn = nameof(CalibrationExportTypeColumn);
    }
}
