/*
 * PlotModel is a hard cast of sender, so any other sender type throws.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages;

public class OxyPlotMessage(object sender) : MvxMessage(sender)
{
    public BKProfilePlotModel PlotModel { get; } = (BKProfilePlotModel)sender;
}
