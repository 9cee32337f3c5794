using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for CursorTableView.xaml
    /// </summary>
    public partial class CursorTableView : UserControl
    {
        public CursorTableView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forwards wheel events from P1, P2 and P3 to the view model. Any other DataContext type
        /// throws on the cast.
        /// </summary>
        private void DirMouseWheel(object sender, MouseWheelEventArgs e)
                => ((CursorTableViewModel)DataContext).DirMouseWheel(sender, e);

        // Column headers come from the view model (text keys, or blank when it asks for none).
        private void CursorTableGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
                => ((CursorTableViewModel)DataContext).AutoGeneratingColumnCommand.Execute(e);
        
    }
}
