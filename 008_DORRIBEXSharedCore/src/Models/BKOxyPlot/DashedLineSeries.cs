/*
 * Line series that draws dashed lines unless LineStyle is changed afterward.
 */
using OxyPlot;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
	public class DashedLineSeries : LineSeries
	{
		public DashedLineSeries()
		{
			LineStyle = LineStyle.Dash;
		}
	}
}
