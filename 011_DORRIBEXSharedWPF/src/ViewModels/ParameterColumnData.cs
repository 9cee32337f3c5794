namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Describes one parameter column: its localized and internal names, its column index, and
    /// which kind of data it holds.
    /// </summary>
    public class ParameterColumnData
    {
        public string LocalName;

        public string Name;

        public int Index;

        // Booleans defining whether parameter is setup or metadata or spectrum
        public bool IsSetup;
        public bool IsMetadata;
        public bool IsSpectrum;

    }
}
