/*
 * Describes a project for storage: its name, creation date, master serial number, and two maps
 * from string keys to ImportMetadata collections, one for kept and one for discarded measurements.
 * The maps are get-only and start empty, so callers add entries rather than replace them.
 */
using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EnviroNoise.Models
{
    public class ProjectMetadata
    {
        public const string MultiprojectListFileName = "multiprojectList.json";
        public const string MultiprojectFileName = "multiproject.json";
        public string ProjectName { get; set; }

        public Dictionary<string, ICollection<ImportMetadata>> Measurements { get; } =
            new Dictionary<string, ICollection<ImportMetadata>>();

        public Dictionary<string, ICollection<ImportMetadata>> DiscardedMeasurements { get; } =
            new Dictionary<string, ICollection<ImportMetadata>>();

        public DateTime CreationDate { get; set; }
        public string MasterSerialNumber { get; set; }
    }
}
