/*
 * Code-behind for an expander whose two toggle buttons work as an exclusive pair: checking either
 * one unchecks the other. Checking the table toggle also reports its state to analytics. Checking
 * the tone-table toggle copies its state into the Tones flag of the SpectrumGroupViewModel in
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for SpectrumGroupExpander.xaml
    /// </summary>
    public partial class SpectrumGroupExpander : BKPropertyGroupExpander
    {
        #region Constructors

        public SpectrumGroupExpander()
        {
            InitializeComponent();
        }

        #endregion
        #region Handling Views

        #region Events

        private void TableToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // The null-conditional call skips tracking when no analytics service is set.
            if (sender is BKToggleButton toggleButton)
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Event, "SpectrumToggleButton", new {button = toggleButton.IsChecked}));
            if (TableToggleButton.IsChecked.Value)
                ToneTableToggleButton.IsChecked = false;
        }

        private void ToneTableToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is read with .Value, so it must not be null here.
            if (ToneTableToggleButton.IsChecked.Value)
                TableToggleButton.IsChecked = false;
            (DataContext as SpectrumGroupViewModel).Tones = ToneTableToggleButton.IsChecked.Value;
        }

        #endregion
        #endregion
    }
}
