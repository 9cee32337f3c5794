namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Spectrum-based BCK result
    /// </summary>
    public class BckSpectrumResultModel : SpectrumResultModel
    {
        /// <summary>
        /// Backing fields for the printed-page header and the classification, each of which raises
        /// PropertyChanged on every set.
        /// </summary>
        private string _header;
        private string _classification;

        /// <summary>
        /// Text displayed as header of BCK printed page
        /// </summary>
        public string Header
        {
            get => _header;
            set
            {
                // PropertyChanged is raised even when the value has not changed.
                _header = value;
                RaisePropertyChanged(nameof(Header));
            }
        }

        /// <summary>
        /// BCK classification
        /// </summary>
        public string Classification
        {
            get => _classification;
            set
            {
                _classification = value;
                RaisePropertyChanged(nameof(Classification));
            }
        }
    }
}
