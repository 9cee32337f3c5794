/*
 * Creates, uploads and cleans instrument log files in a temp directory, and exports transducer
 * calibrations.
 */
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IInstrumentLogService
    {
        string TempDirectory { get; }
        Task<Tuple<string, List<string>>> CreateLogsAsync();
        
        /// <summary>
        /// Takes file paths and a serial number, and answers with a bool and string pair.
        /// </summary>
        Task<Tuple<bool, string>> UploadLogsAsync(System.Collections.Generic.ICollection<string> files, string serialNumber);
        
        Task CleanLogDirectoryAsync();
        
        Task<string> ExportTransducerCalibrationsAsync(string instrumentName);
    }
}
