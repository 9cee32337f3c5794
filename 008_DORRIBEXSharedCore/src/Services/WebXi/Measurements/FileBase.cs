/*
 * Common shape of file records: a name, an extension and the raw bytes held as a list; both shown
 * subclasses initialise all three.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Services.WebXi.Measurements
{
    public class FileBase
    {
        public string Extension { get; set; }

        public string Name { get; set; }

        public List<byte> RawData { get; set; }
    }
}
