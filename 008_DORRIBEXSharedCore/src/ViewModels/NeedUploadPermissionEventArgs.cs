/*
 * Event data naming a path, a serial number and the files involved, all set once in the
 * constructor and read-only afterwards.
 */
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class NeedUploadPermissionEventArgs : EventArgs
    {
        public string Path { get; }

        public string SerialNumber { get; }

        public ICollection<string> Files { get; }

        public NeedUploadPermissionEventArgs(string path, string serialNumber, ICollection<string> files)
        {
            Path = path;
            SerialNumber = serialNumber;
            Files = files;
        }
    }
}
