/*
 * Spectrum plot model for SPC results, tied to one SPCSingleValue. It reports cursor moves and
 * selection to listeners through two events that carry that value.
 */
using System;

using DORRIBEX.Shared.Core.Models.OxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Models
{
    public class SPCBKSpectrumPlotModelOffice : BKSpectrumPlotModelOffice
    {
        public event EventHandler<SPCCursorActionEventArgs> SPCCursorAction;
        public event EventHandler<SelectedSPCViewEventArgs> SelectedSPCViewEvent;

        public SPCSingleValue SPCSingleValue { get; set; }

        public SPCBKSpectrumPlotModelOffice(IPlotService plotService, IProjectService projectService)
            : base(plotService, projectService)
        {
            
        }

        public override void UpdateCursor(int index)
        {
            // Updates are bracketed by BeginUpdates and EndUpdates(true) in try/finally, so the
            // early return for an unchanged index still closes the bracket.
            BeginUpdates();
            try
            {
                // Category is reset to -1 on every call, even when the index is unchanged.
                Category = -1;

                if (SelectedIndex == index)
                    return;

                SelectedIndex = index;

                // Raised only when the index actually changed, with PlotCursorAction set to true.
                SPCCursorAction?.Invoke(this, new SPCCursorActionEventArgs(SPCSingleValue, SelectedIndex, true));
            }
            finally
            {
                EndUpdates(true);
            }
        }

        public override bool Selected
        {
            get => _selected;
            set
            {
                // Assigning the current value does nothing, so cursor visibility, redraw and the
                // event run only on a real change.
                if (value == Selected)
                    return;

                _selected = value;

                SetCursorVisibility(Selected);

                ((BKPlotModel)this).InvalidatePlot(true);

                // Only selecting raises SelectedSPCViewEvent; deselecting just hides the cursor
                // and redraws.
                if (Selected)
                {
                    SelectedSPCViewEvent?.Invoke(this, new SelectedSPCViewEventArgs(SPCSingleValue));
                }
            }
        }
    }

    public class SelectedSPCViewEventArgs : EventArgs
    {
        public SPCSingleValue SingleValue { get; }

        public SelectedSPCViewEventArgs(SPCSingleValue singleValue)
        {
            SingleValue = singleValue;
        }
    }

    public class SPCCursorActionEventArgs: EventArgs
    {
        public SPCSingleValue SingleValue { get; }

        public int Index { get; set; }

        public bool PlotCursorAction { get; set; }

        public SPCCursorActionEventArgs(SPCSingleValue singleValue, int index, bool plotCursorAction)
        {
            SingleValue = singleValue;

            Index = index;

            PlotCursorAction = plotCursorAction;
        }
    }
}
