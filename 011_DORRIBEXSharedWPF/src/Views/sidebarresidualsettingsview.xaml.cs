/*
 * Hosts the residual settings sidebar and forwards its mouse-wheel events to a
 * ResidualSettingsViewModel data context.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for SidebarResidualSettings.xaml
    /// </summary>
    public partial class SidebarResidualSettings : UserControl
    {
        public SidebarResidualSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast throws if the data context is not a ResidualSettingsViewModel, so the view must
        /// be bound before any wheel event arrives.
        /// </summary>
        private void DirMouseWheel(object sender, MouseWheelEventArgs e)
                => ((ResidualSettingsViewModel)DataContext).DirMouseWheel(sender, e);
    }
}
