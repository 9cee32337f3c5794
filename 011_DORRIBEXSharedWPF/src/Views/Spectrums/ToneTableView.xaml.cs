using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.WPF.Views.Spectrums;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for ToneTableView.xaml
    /// </summary>
    public partial class ToneTableView : UserControl
    {
        public ToneTableView()
        {
            InitializeComponent();
            DataContextChanged += ToneTableView_DataContextChanged;
        }

        private void ToneTableView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The type check skips any other DataContext, including null.
            if (DataContext is ToneTableViewModel)
                (DataContext as ToneTableViewModel).ToneDataGrid = ToneDataGrid;
        }

        private void DataGrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var dataGridBoundColumn = e.Column as DataGridBoundColumn;
            if (dataGridBoundColumn != null)
            {
                dataGridBoundColumn.Binding = new Binding($"[{e.PropertyName}]");
                // A column with no header passes null to OldWidth.
                var oldWidth = (DataContext as ToneTableViewModel).OldWidth(dataGridBoundColumn.Header?.ToString());
                if (!double.IsNaN(oldWidth))
                    dataGridBoundColumn.Width = oldWidth;
            }
        }
            
    }
}
