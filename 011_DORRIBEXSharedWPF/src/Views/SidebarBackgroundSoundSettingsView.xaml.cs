/*
 * Code-behind for a sidebar user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Logic for the SidebarBackgroundSoundSettingsView.xaml
    /// </summary>
    public partial class SidebarBackgroundSoundSettingsView : UserControl
    {
        public SidebarBackgroundSoundSettingsView()
        {
            InitializeComponent();
        }
    }
}
