/*
 * Hosts the tone assessment settings sidebar and hands its mouse-wheel events to a
 * ToneAssessmentSettingsViewModel data context.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for SidebarToneAssessmentSettings.xaml
    /// </summary>
    public partial class SidebarToneAssessmentSettings : UserControl
    {
        public SidebarToneAssessmentSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast throws when the data context is missing or of another type, so binding must
        /// come before scrolling.
        /// </summary>
        private void DirMouseWheel(object sender, MouseWheelEventArgs e)
                => ((ToneAssessmentSettingsViewModel)DataContext).DirMouseWheel(sender, e);
    }
}
