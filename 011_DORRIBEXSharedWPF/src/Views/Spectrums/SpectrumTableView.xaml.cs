/*
 * Code-behind for a spectrum table whose DataGrid columns are generated automatically. Each bound
 * column is rebound to an indexer path, so its cells read values by key from the row item.
 */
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
    /// Interaction logic for SpectrumTableView.xaml
    /// </summary>
    public partial class SpectrumTableView : UserControl
    {
        public SpectrumTableView()
        {
            InitializeComponent();
        }

        private void DataGrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var dataGridBoundColumn = e.Column as DataGridBoundColumn;
            if (dataGridBoundColumn != null)
            {
                // A property named P gets the path [P], which is an indexer lookup on the row.
                dataGridBoundColumn.Binding = new Binding($"[{e.PropertyName}]");
            }
        }
    }
}
