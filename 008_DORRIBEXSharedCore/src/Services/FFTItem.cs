/*
 * Bundles the inputs for one FFT run: audio files, measurement id, start time, sample count and an
 * optional marker. Given a marker, the constructor stores an adjusted copy. The copy is labelled
 * with the instrument serial number, taken from the argument or else from the marker's
 * measurement.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Services;

public class FFTItem
{

    public IList<FFTAudioFile> AudioFiles { get; private set; }
    public Guid MeasGuid { get; private set; }
    public DateTime StartTime { get; set; }
    public int NoSamples { get; private set; }
    public bool IsSingle { get; set; }

    public FFTItem()
    {
        AudioFiles = new List<FFTAudioFile>();
        MeasGuid = Guid.Empty;
        StartTime = DateTime.MinValue;
        NoSamples = 0;
        Marker = null;
        IsSingle = false;
    }

    public FFTItem(IList<FFTAudioFile> audioFiles, Guid measGuid, DateTime startTime, int noSamples, Marker? marker, string? serialNumber = null)
    {
        AudioFiles = audioFiles;
        MeasGuid = measGuid;
        StartTime = startTime;
        NoSamples = noSamples;

        if (marker != null)
        {
            var meas = MarkerCalculation.GetMeasurement(marker);
            // The later steps change only this copy, not the marker passed in.
            var tempMarker = new Marker
            {
                Name = marker.Name,
                MarkerType = marker.MarkerType,
                StartDateTimeOffset = marker.StartDateTimeOffset,
                StartDateTimeOffsetHighRes = marker.StartDateTimeOffsetHighRes,
                EndDateTimeOffset = marker.EndDateTimeOffset,
                EndDateTimeOffsetHighRes = marker.EndDateTimeOffsetHighRes,
                ElapsedTime = marker.ElapsedTime,
                MarkerBrush = marker.MarkerBrush,
                Instrument = serialNumber ?? meas?.SerialNumber
            };
            // Snapping to measurement points happens before the whole-second rounding below.
            if (meas?.Project != null && meas.Project.ShowFastData) PELTAVELStorageService.AdjustMarkerToMeasurementPoints(meas, tempMarker, false, true);
            if (meas != null && meas.IsSingle)
            {
                // Drops the millisecond part of both ends, e.g. 10:00:05.750 becomes 10:00:05.
                tempMarker.StartDateTimeOffset -= TimeSpan.FromMilliseconds(tempMarker.StartDateTimeOffset.Millisecond);
                tempMarker.EndDateTimeOffset -= TimeSpan.FromMilliseconds(tempMarker.EndDateTimeOffset.Millisecond);
                // A span under one second is widened by a second. It goes forward when that stays
                // strictly before the measurement end, else backward, e.g. 05 to 05 becomes 05 to
                // 06.
                if (tempMarker.EndDateTimeOffset - tempMarker.StartDateTimeOffset < TimeSpan.FromSeconds(1))
                {
                    if (tempMarker.EndDateTimeOffset + TimeSpan.FromSeconds(1) < meas.EndDateTimeOffset)
                        tempMarker.EndDateTimeOffset += TimeSpan.FromSeconds(1);
                    else
                        tempMarker.StartDateTimeOffset -= TimeSpan.FromSeconds(1);
                }
                tempMarker.ElapsedTime = tempMarker.EndDateTimeOffset - tempMarker.StartDateTimeOffset;
                // Replaces the noSamples argument with one sample per whole second, e.g. 10:00:05
                // to 10:00:17 gives 12.
                NoSamples = (int)tempMarker.ElapsedTime.TotalSeconds;
            }
            Marker = tempMarker;
        }
    }

    /// <summary>
    /// Stays null when no marker is passed.
    /// </summary>
    public Marker? Marker { get; private set; } = null;
}
