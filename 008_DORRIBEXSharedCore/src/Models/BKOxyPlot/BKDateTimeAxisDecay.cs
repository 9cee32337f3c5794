/*
 * Date-time axis that keeps the base ticks for wide ranges. Once the visible range is at most
 * three _tickSecondSize units, it replaces them with fifteen ticks spaced half a unit apart,
 * anchored on the first label. Minor ticks are dropped in both cases.
 */
using OxyPlot;
using System.Collections;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BkDateTimeAxisDecay : BkDateTimeAxis
{
    private double _tickSecondSize = 1.157407e-05;
    /// <summary>
    /// Anchor of the fine tick grid, refreshed from the first major label whenever labels exist.
    /// </summary>
    private double _lastVisibleTick = double.MinValue;

    #region Constructors

    public BkDateTimeAxisDecay() : base()
    {

    }

    #endregion Constructors

    #region Methods

    private double _buffer = 0.00000001;
    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
        var plotIntervalWidth = CalculateActualInterval(PlotModel.PlotArea.Width, IntervalLength, ActualMaximum - ActualMinimum);

        minorTickValues = new List<double>();

        if (ActualMaximum - ActualMinimum > _tickSecondSize * 3) //Normal update based on BaseClass Decay
        {
            _lastVisibleTick = majorLabelValues[0];
            return;
        }

        List<double> newMajorTickValues = [];
        if (majorTickValues.Count >= 1) _lastVisibleTick = majorLabelValues[0];

        // One tick half a unit before the anchor, then fourteen from the anchor onward. _buffer
        // nudges each value slightly right.
        newMajorTickValues.Add(_lastVisibleTick - (_tickSecondSize / 2)+ _buffer);

        for (int i = 0; i < 14; i++)
        {
            newMajorTickValues.Add(_lastVisibleTick + ((_tickSecondSize / 2) * i) + _buffer);
        }

        majorTickValues = newMajorTickValues;
        majorLabelValues = newMajorTickValues;        
    }

    #endregion Methods
}
