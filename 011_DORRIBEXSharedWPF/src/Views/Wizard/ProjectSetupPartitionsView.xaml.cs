/*
 * Code-behind for a wizard page that only builds its XAML content, setting no data context or
 * handlers.
 */
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views.Wizard
{
    /// <summary>
    /// Interaction logic for ProjectSetupPartitionsView.xaml
    /// </summary>
    public partial class ProjectSetupPartitionsView : UserControl
    {
        public ProjectSetupPartitionsView()
        {
            InitializeComponent();
        }
    }
}
