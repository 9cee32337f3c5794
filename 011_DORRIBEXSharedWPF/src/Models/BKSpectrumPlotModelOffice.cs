using System;
using OxyPlot;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.Models
{
    public class BKSpectrumPlotModelOffice : BKSpectrumPlotModel
    {
        public event EventHandler<OxyMouseDownEventArgs> DBLabelPressed;
        public int FirstBand { get; set; } = -1;

        public int NoOfBands { get; set; } = -1;
        private readonly IProgramSettings _programSettings;

        public BKSpectrumPlotModelOffice(IProgramSettings programSettings)
        {
            DefaultFontSize = 12;
            // Only the left and top margins are fixed; right and bottom keep their current values.
            PlotMargins = new OxyThickness(50, 25, PlotMargins.Right, PlotMargins.Bottom);
            MaxBroadbandPins = 5;

            // All three Y axes forward their label clicks through the one DBLabelPressed event, so
            // subscribers need not know which axis is active.
            DBAxis.DBLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, e);

            VibrationAxis.DBLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, e);

            LogarithmicYAxis.LogLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, e);

            DBAxis.IsZoomEnabled = true;
            VibrationAxis.IsZoomEnabled = true;
            LogarithmicYAxis.IsZoomEnabled = true;

            _programSettings = programSettings;
        }

        protected override void AddLoudnessSerie(bool useEngineeringUnit)
        {
            // Loudness contours are skipped for engineering units and until a band count has been
            // set; NoOfBands starts at -1.
            if (useEngineeringUnit || NoOfBands <= 0)
                return;
            // The band value and contour version must be set on the shared instance before any
            // PhonTodB call below.
            CPBToneDM.Instance().BandValue = (short)FirstBand; // For the loudness calculation
            CPBToneDM.Instance().ToneISO226Version = (CPBToneDM.ToneISO226RefVersion)_programSettings.ToneAssessmentContour;

            // Eleven contours from 100 down to 0 phon in steps of 10; the base series is added
            // after them.
            for (var phon = 100.0; phon >= 0; phon -= 10)
                CreateLoudnessSerie(phon, useEngineeringUnit);
            base.AddLoudnessSerie(useEngineeringUnit);
        }

        private void CreateLoudnessSerie(double phonValue, bool isvibration)
        {
            var serie = new BKLineSeries
            {
                Color = BKColors.BrandGreen.ToOxyColor(),
                XAxisKey = "BandsAxis",
                YAxisKey = isvibration ? VibrationAxis.Key : DBAxis.Key,
                StrokeThickness = PlotArea.Width < 165 ? 0 : 1,
                Tag = $"LoudnessSerie{phonValue}"
            };


            for (int i = 0; i < NoOfBands; i++)
            {
                // Band indices run from 0, relative to FirstBand as set on the shared instance.
                var dBValue = CPBToneDM.Instance().PhonTodB(phonValue, (short)i); //Mapper fra phon til dB
                // Values outside the open range -300 to 300 dB, including NaN, are left out, so a
                // contour can have gaps.
                if (!(dBValue > -300 && dBValue < 300))
                    continue;

                serie.Points.Add(new DataPoint(i, isvibration ? dBValue.ToEngineeringUnit() : dBValue));
            }

            Series.Add(serie);
            // Axes are bound after the series is added to the model.
            serie.SetAxes();
        }
    }
}
