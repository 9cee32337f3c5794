/*
 * Dialog for a PartitionViewModel whose DialogResult changes are copied onto the window. It also
 * filters typed text in numeric fields and limits wheel scrolling on a combo box.
 */
using System.Globalization;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class PartitionView : BKDialog
    {
        public PartitionView(ViewModels.PartitionViewModel partitionViewModel)
        {
            DataContext = partitionViewModel;
            InitializeComponent();
            partitionViewModel.MyView = this;
            partitionViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ViewModels.PartitionViewModel.DialogResult) && partitionViewModel.DialogResult != null) DialogResult = partitionViewModel.DialogResult; };

            Icon = Helpers.ImageHelper.InvertImage(Icon);
        }

        private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
        {
            // The pattern is rebuilt from the current culture's separator. With "." it is
            // [^0-9.]+, so "a" is rejected while "5" and "." pass.
            var regex = new Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void RoomsPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            BKComboBox bkComboBox = sender as BKComboBox;
            if (bkComboBox != null)
            {
                // A downward wheel turn with the second-to-last item selected is swallowed. With 5
                // items and index 3 selected, the wheel cannot reach index 4.
                if (e.Delta < 0 && bkComboBox.SelectedIndex == bkComboBox.Items.Count - 2)
                    e.Handled = true;
            }
        }
    }
}
