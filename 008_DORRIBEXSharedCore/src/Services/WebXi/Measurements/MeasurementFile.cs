/*
 * A file record whose constructor sets raw data to an empty list and name and extension to empty
 * strings, so nothing starts null.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Services.WebXi.Measurements
{
    public class MeasurementFile : FileBase
    {
        public MeasurementFile()
        {
            RawData = new List<byte>();
            this.Name = "";
            this.Extension = "";
        }
    }
}
