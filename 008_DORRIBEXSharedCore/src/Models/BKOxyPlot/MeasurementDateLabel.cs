/*
 * A text annotation that can be switched off; while IsVisible is false, rendering is skipped
 * entirely.
 */
using OxyPlot;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class MeasurementDateLabel : CustomTextAnnotation
{
    public bool IsVisible { get; set; } = true;
    
    public override void Render(IRenderContext rc)
    {
        if (!IsVisible)
            return;
        
        base.Render(rc);
    }
}
