using System.Collections.Generic;
using DORRIBEX.Shared.Core.Comparers;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Orders instrument sequences by the shared spectrum sorting rules (the order they are
    /// requested from the stream and shown). Neither x nor y may be null.
    /// </summary>
    public class WebXiSequenceSorter : IComparer<WebXiSequence>
    {
        private readonly SpectrumSortingComparer _comparer = new();

        public int Compare(WebXiSequence x, WebXiSequence y)
        {
            return _comparer.Compare(Key(x), Key(y));
        }

        private static (PRIROLOR.Platform.Data.Peltavel.FunctionType, PRIROLOR.Platform.Data.Peltavel.AcousticalWeightingType, string, string) Key(WebXiSequence s)
            => (s.FunctionType, s.AcousticalWeighting?.AcousticalWeighting ?? default, s.Name, s.General?.Description ?? s.Name);
    }
}
