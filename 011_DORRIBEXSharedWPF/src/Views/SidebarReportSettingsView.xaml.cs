/*
 * Only loads the view's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class SidebarReportSettings
    {
        public SidebarReportSettings()
        {
            InitializeComponent();
        }
    }
}
