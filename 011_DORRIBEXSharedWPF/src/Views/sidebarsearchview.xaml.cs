/*
 * Hosts the search sidebar and passes its mouse-wheel events on to a SidebarSearchViewModel data
 * context.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for SidebarSearchView.xaml
    /// </summary>
    public partial class SidebarSearchView : UserControl
    {
        public SidebarSearchView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sender and event arguments go through unchanged; a data context of any other type makes
        /// the cast throw.
        /// </summary>
        private void DirMouseWheel(object sender, MouseWheelEventArgs e)
                => ((SidebarSearchViewModel)DataContext).DirMouseWheel(sender, e);
    }
}
