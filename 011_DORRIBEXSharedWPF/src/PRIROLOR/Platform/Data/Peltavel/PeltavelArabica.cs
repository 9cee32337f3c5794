namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// File name endings of a measurement's logged data in its MeasurementFiles folder
    /// ("name.logging.peltavel", and "name.loggingx1.peltavel" for fast logging), as the
    /// measurement model reads them (logging first, the fast file when there is none).
    /// </summary>
    public static class PeltavelArabica
    {
        public const string DefaultExtension = "logging.peltavel";

        public const string DefaultFastExtension = "loggingx1.peltavel";
    }
}
