/*
 * Groups a list of ImportMetadata under a group name, and raises MvvmCross property-change
 * notifications when either property is assigned.
 */
using System.Collections.Generic;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Models
{
    public class GroupImportMetaData : MvxNotifyPropertyChanged
    {
        private string _group;
        private List<ImportMetadata> _importMetaDatas;

        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        /// <value>The group.</value>
        public string Group
        {
            get { return _group; }
            set { SetProperty(ref _group, value); }
        }

        /// <summary>
        /// Notification fires only when the list reference is replaced. Adding to or removing from
        /// the current list raises nothing here.
        /// </summary>
        public List<ImportMetadata> ImportMetaDatas
        {
            get { return _importMetaDatas; }
            set { SetProperty(ref _importMetaDatas, value); }
        }
    }
}
