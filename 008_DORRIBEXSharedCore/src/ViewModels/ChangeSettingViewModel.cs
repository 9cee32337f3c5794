/*
 * Screen model for changing one setting: it holds a fixed accent color, the shared multi-WebXi
 * service, a title set by Init, and single or multiple selected indexes that the view reads.
 */
using System.Collections.Generic;
using System.Drawing;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ChangeSettingViewModel : BaseViewModel
    {
        public IMultiWebXiService WebXIService;
        public Color SourceColor { get; }

        public ChangeSettingViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXIService) : base(textProvider)
        {
            SourceColor = BKColors.PrimaryLogoBlue;
            WebXIService = webXIService;
        }

        /// <summary>
        /// Name becomes the localized text that GetText returns for propertyName.
        /// </summary>
        public void Init(string id = "", string propertyName = "")
        {
            Name = GetText(propertyName);
        }

        public bool MultiselectEnabled { get; protected set; }

        private int _selectedIndex;
        /// <summary>
        /// A plain backing field with no change notification, so a view bound to it is not told
        /// about later assignments.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { _selectedIndex = value; }
        }

        public List<int> SelectedIndexes { get; set; }

        /// <summary>
        /// The notification is raised before the base ViewAppeared runs.
        /// </summary>
        public override void ViewAppeared()
        {
            UpdateSelectedIndices();
            base.ViewAppeared();
        }

        private void UpdateSelectedIndices()
        {
            RaisePropertyChanged(nameof(UpdateSelectedIndices));
        }
    }
}
