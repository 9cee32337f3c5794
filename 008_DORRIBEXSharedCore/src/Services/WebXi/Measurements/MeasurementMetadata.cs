/*
 * Adds elapsed time, measurement number, file paths and a check flag to import metadata. Setting
 * the time or the number also overwrites inherited display fields.
 */
using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.WebXi.Measurements;

public partial class MeasurementMetadata : ImportMetadata
{
    private TimeSpan _elapsedTime;
    private int _measurementNumber;

    public TimeSpan ElapsedTime
    {
        get => _elapsedTime;
        set
        {
            SetProperty(ref _elapsedTime, value);
            // For example, 90 seconds becomes "00:01:30"; this runs even when SetProperty saw no
            // change.
            AdditionalInformation = value.ToString();
        }
    }

    public virtual int MeasurementNumber
    {
        get => Convert.ToInt32(_measurementNumber);
        set
        {
            SetProperty(ref _measurementNumber, value);
            Name = value.ToString();
        }
    }

    public List<string> FilePaths { get; set; }
    public string TopNodePath { get; set; }

    public bool Checked { get; set; }
}
