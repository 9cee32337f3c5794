using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Logic for the FFT view of the sidebar
    /// </summary>
    public partial class SidebarFFTSettingsView : UserControl
    {
        public SidebarFFTSettingsView()
        {
            InitializeComponent();
        }
    }
}
