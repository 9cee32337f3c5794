/*
 * Event data pairing a project with the kind of change made to it; both properties can still be
 * set after construction.
 */
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.SharedEventArgs
{
    public class ProjectUploadEventArgs
    {
        public IProject Project { get; set; }
        public ProjectChange ProjectChange { get; set; }

        public ProjectUploadEventArgs(IProject project, ProjectChange projectChange)
        {
            Project = project;
            ProjectChange = projectChange;
        }
    }
}
