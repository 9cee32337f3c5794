using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for DisplaySettingsView.xaml
    /// </summary>
    public partial class DisplaySettingsView
    {
        public string? TabValue;
        private DisplaySettingsViewModel _viewModel;

        public DisplaySettingsView(DisplaySettingsViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;

            InitializeComponent();

            Icon = ImageHelper.InvertImage(BKIcons.Edit);
            Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// Only a single newly chosen value counts, so clearing or setting the combo box in code
        /// does not update the line style.
        /// </summary>
        private void PART_Text_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_lineStyleGrid.CurrentColumn != null && e.AddedItems.Count == 1)
            {
                // CurrentCell, not the sender's data context, decides which row is updated, so the
                // change applies to the row the grid sees as current.
                if (_lineStyleGrid.CurrentCell.Item is LineStyleSettingItem item)
                    _viewModel.UpdateLineStyle(item);
            }
        }

        /// <summary>
        /// A click on a colour table goes to the view model with the table's tab key (its Tag); a
        /// left click on a colour swatch opens the colour dialog there.
        /// </summary>
        private void ColorGrid_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _viewModel.MouseUpCommand.Execute(new object[] { e, (string)((BKDataGrid)sender).Tag });
        }

        private void PART_Text_SelectionWidthChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_lineStyleGrid.CurrentColumn != null && e.AddedItems.Count == 1)
            {
                if (_lineStyleGrid.CurrentCell.Item is LineStyleSettingItem item)
                    _viewModel.UpdateLineWidth(item);
            }
        }
    }
}
