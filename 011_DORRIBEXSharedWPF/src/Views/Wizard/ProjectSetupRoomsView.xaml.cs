/*
 * Wizard page code-behind that only builds its XAML content, with no handlers or data context set.
 */
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views.Wizard
{
    /// <summary>
    /// Interaction logic for ProjectSetupRoomsView.xaml
    /// </summary>
    public partial class ProjectSetupRoomsView : UserControl
    {
        public ProjectSetupRoomsView()
        {
            InitializeComponent();
        }
    }
}
