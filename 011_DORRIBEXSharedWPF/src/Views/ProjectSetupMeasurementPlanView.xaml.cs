/*
 * Code-behind for a measurement-plan setup control. It keeps the first matching view model set as
 * data context and forwards focus and mouse-enter on tagged controls to its FieldSelected. On
 * loads after the first in dark mode, it passes four icon images through an image helper. It also
 * blocks typed text that isn't digits, or for decimal fields digits and the culture's decimal
 * separator.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for ProjectSetupMeasurementPlanView.xaml
    /// </summary>
    public partial class ProjectSetupMeasurementPlanView : UserControl  
  { 
    private ProjectSetupMeasurementPlanViewModel _viewModel;
    /// <summary>
    /// Starts true, so the first Loaded event in dark mode only clears it; the icon work runs on
    /// every later Loaded.
    /// </summary>
    private bool _skipFirstLoad = true;
    
        public ProjectSetupMeasurementPlanView()
    {
      InitializeComponent();
      DataContextChanged += ViewDataContextChanged;
      Loaded += ProjectSetupMeasurementPlanView_Loaded;
    }

    private void ProjectSetupMeasurementPlanView_Loaded(object sender, RoutedEventArgs e)
    {
      if (!BKApp.IsInDarkMode) return;
      
      //skip first time loading
      if (_skipFirstLoad)
      {
        _skipFirstLoad = false;
        return;
      }
    
      // Each call feeds the icon's current Source back in, so every repeated load applies the
      // helper again to the image it already replaced.
      PART_IconAirborne.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PART_IconAirborne.Source);
      PART_IconAirborne2.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PART_IconAirborne2.Source);
      PART_IconFacade.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PART_IconFacade.Source);
      PART_IconImpact.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PART_IconImpact.Source);
    }
    
    private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = DataContext as ProjectSetupMeasurementPlanViewModel;
      if(viewModel == null) return;
      
      // Unsubscribing here keeps only the first ProjectSetupMeasurementPlanViewModel, and later
      // DataContext changes are ignored.
      DataContextChanged -= ViewDataContextChanged;
      _viewModel = viewModel;
    }
    
    private void ControlGotFocus(object sender, RoutedEventArgs e)
    {
      // The control's string Tag is passed as the field key, and controls without a string Tag are
      // ignored.
      if (sender is Control { Tag: string selection }) _viewModel.FieldSelected(selection);
    }
    
    private void ControlMouseEnter(object sender, MouseEventArgs e)
    {
      if (sender is Control { Tag: string selection }) _viewModel.FieldSelected(selection);
    }
    
    private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
    {
      var regex = new Regex("[^0-9]+");
      // Setting Handled to true cancels the input, so "a" or "-" is rejected while "42" passes.
      e.Handled = regex.IsMatch(e.Text);
    }
    
    private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
    {      
      // The separator comes from the current culture, so "3,5" passes under de-DE but not under
      // en-US.
      var regex = new Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
      e.Handled = regex.IsMatch(e.Text);
    }
  }
}
