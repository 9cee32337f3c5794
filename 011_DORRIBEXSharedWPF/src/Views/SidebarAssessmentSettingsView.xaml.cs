using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Logic for the assessment settings view of the sidebar
    /// </summary>
    public partial class SidebarAssessmentSettingsView : UserControl
    {
        public SidebarAssessmentSettingsView()
        {
            InitializeComponent();
        }
    }
}
