/*
 * Wraps one OxyPlot arrow for wind direction, created with its end point at the data origin, a
 * zero screen direction vector and the y axis keyed "dBAxis".
 */
using OxyPlot;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Models.OxyPlot;

namespace DORRIBEX.Shared.Core.Models
{
    public class WindDirectionAnnotation
    {
        /// <summary>The arrow annotation for wind direction.</summary>
        public ArrowAnnotation ArrowAnnotation { get; }

        public WindDirectionAnnotation()
        {
            ArrowAnnotation = new BKArrowAnnotation()
            {
                EndPoint = new DataPoint(0, 0),
                HeadLength = 4,
                HeadWidth = 2,
                ArrowDirection = new ScreenVector(0, 0),
                YAxisKey = "dBAxis",
            };
        }
    }
}
