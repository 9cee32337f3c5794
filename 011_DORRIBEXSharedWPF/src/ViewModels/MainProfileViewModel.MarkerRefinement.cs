/*
 * Refines a list of marker selections one at a time through the marker calculation and reports
 * progress as it goes. When a refinement ends before its selection's end, that end time becomes
 * the start of the next selection.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        /* MARKER */
        #region // Markers

        public void RefineSelections(Marker marker, List<(DateTime, DateTime, string, Measurement)> selections, bool profileSearchBased = true)
        {
            var progressService = Mvx.IoCProvider.Resolve<IProgressService>();

            // Passing false for profileSearchBased skips this check, so refinement runs even
            // without a search type.
            if (PlotService.ProfileSearchType == SearchTypes.None && profileSearchBased) return;

            if (selections != null)
            {
                progressService.Report(0, ProgressDialogType.MarkerRefinement);

                int counter = 0;
                DateTime newStart = DateTime.MinValue;

                foreach (var (start, end, name, meas) in selections)
                {
                    // The first selection uses its own start, and so does any selection whose
                    // predecessor reached its end.
                    var refinedMarker = MarkerCalculation.AddMarker(marker, new List<(DateTime, DateTime, string)>
                    {
                        (newStart == DateTime.MinValue ? start : newStart, end, name)
                    }, meas, false);

                    //set new start after partial search
                    if (refinedMarker != null && refinedMarker.EndTime != end)
                        newStart = refinedMarker.EndTime;
                    else
                        newStart = DateTime.MinValue;

                    counter++;
                    // Cancellation is checked after each refinement, so the current selection is
                    // kept and the rest are skipped.
                    if (progressService.IsCancelling) return;
                    // Integer percentage: 2 of 3 selections gives 66.
                    _ = Task.Run(() => { progressService.Report(100 * counter / selections.Count, ProgressDialogType.MarkerRefinement); });
                }
            }
        }

        #endregion
    }
}
