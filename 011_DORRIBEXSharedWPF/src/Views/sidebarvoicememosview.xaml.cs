using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for SidebarVoiceMemosView.xaml
    /// </summary>
    public partial class SidebarVoiceMemosView : UserControl
    {
        /// <summary>
        /// Only loads the XAML, with no wiring in code.
        /// </summary>
        public SidebarVoiceMemosView()
        {
            InitializeComponent();
        }
    }
}
