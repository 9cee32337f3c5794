/*
 * Pairs a project file name with the BkApplication value it is associated with; both are set in
 * the constructor and can be changed later.
 */
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectItem
    {
        public string Filename
        {
            get;
            set;
        }

        public BkApplication Application
        {
            get;
            set;
        }


        public ProjectItem(string filename, BkApplication application)
        {
            this.Filename = filename;
            this.Application = application;
        }
    }
}
