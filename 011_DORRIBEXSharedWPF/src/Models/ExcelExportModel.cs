/*
 * Holds the values collected for an export: overview averages per SuppFunc, spectra and single
 * values keyed by ParameterConfiguration, SPC spectrum and value lists, result and reference
 * spectra, and measurement ids. The constructor creates every collection empty, so callers fill
 * the get-only collections in place rather than replace them. Only the project name, partition,
 * the two spectra and MeasurementGuids can be reassigned.
 */
using System.Collections.Generic;

using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.WPF.Models
{
    public class ExcelExportModel
    {
        public string ProjectName { get; set; }
        public Partition Partition { get; set; }
        /// <summary>
        /// The <see cref="OverviewAverageModel"/> based on the <see cref="SuppFunc"/>
        /// </summary>
        public Dictionary<SuppFunc, OverviewAverageModel> Data { get; }
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same ParameterConfiguration may appear
        /// more than once and insertion order is kept.
        /// </summary>
        public List<KeyValuePair<ParameterConfiguration, CPBSpectrum>> Averages { get; }
        public Dictionary<ParameterConfiguration, float> SingleValues { get; }
        public Dictionary<ParameterConfiguration, string> SingleStringValues { get; }
        public Dictionary<ParameterConfiguration, List<CPBSpectrum>> SPCAverages { get; }
        public Dictionary<ParameterConfiguration, List<SPCResultValue>> SPCSingleValues { get; }
        /// <summary>
        /// ResultSpectrum, ReferenceSpectrum and ProjectName are not set by the constructor and
        /// stay null until assigned.
        /// </summary>
        public CPBSpectrum ResultSpectrum { get; set; }
        public CPBSpectrum ReferenceSpectrum { get; set; }
        public List<System.Guid> MeasurementGuids { get; set; }

        public ExcelExportModel(Partition partition)
        {
            Partition = partition;
            Data = new Dictionary<SuppFunc, OverviewAverageModel>();
            Averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>();
            SingleValues = new Dictionary<ParameterConfiguration, float>();
            SingleStringValues = new Dictionary<ParameterConfiguration, string>();
            MeasurementGuids = new List<System.Guid>();
            SPCAverages = new Dictionary<ParameterConfiguration, List<CPBSpectrum>>();
            SPCSingleValues = new Dictionary<ParameterConfiguration, List<SPCResultValue>>();
        }
    }
}
