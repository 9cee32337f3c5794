using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Logic for the annotation view of the sidebar
    /// </summary>
    public partial class SidebarAnnotationView : UserControl
    {
        public SidebarAnnotationView()
        {
            InitializeComponent();
        }
    }
}
