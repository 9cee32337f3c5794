/*
 * Code-behind for a settings view that filters keystrokes in numeric text boxes, tells the view
 * model which field the user is on, and swaps icon images in dark mode. The view model is captured
 * from DataContext once. Focus and mouse-enter both pass the control's Tag string to
 * FieldSelected. While dark mode is on, the first Loaded event only clears a flag, and every later
 * one passes the six icon sources through ImageHelper.InvertImage.
 */
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views;

/// <summary>
/// Interaction logic for ProjectSetupCalculationsView.xaml
/// </summary>
public partial class ProjectSetupCalculationsView : System.Windows.Controls.UserControl
{
  private ProjectSetupCalculationsViewModel _viewModel;
  /// <summary>
  /// Cleared by the first Loaded event seen in dark mode, so only later loads change the icons.
  /// </summary>
  private bool _skipFirstLoad = true;

  public ProjectSetupCalculationsView()
  {
    InitializeComponent();
    base.DataContextChanged += ViewDataContextChanged;
    this.Loaded += ProjectSetupCalculationsView_Loaded;
  }

  private void ProjectSetupCalculationsView_Loaded(object sender, RoutedEventArgs e)
  {
    if (PRIROLOR.Platform.Presentation.WPFStyles.BKApp.IsInDarkMode)
    {
      if (this._skipFirstLoad)
      {
        this._skipFirstLoad = false;
      }
      else
      {
        PART_IconAirborne.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(this.PART_IconAirborne.Source);
        PART_IconAirborne2.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(this.PART_IconAirborne2.Source);
        PART_IconFacade.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(this.PART_IconFacade.Source);
        PART_IconFacade2.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(this.PART_IconFacade2.Source);
        PART_IconFacade3.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(this.PART_IconFacade3.Source);
        PART_IconImpact.Source = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(this.PART_IconImpact.Source);
      }

    }
  }

  private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
  {
    if ((base.DataContext as ProjectSetupCalculationsViewModel) is ProjectSetupCalculationsViewModel viewModel)
    {
      // Unsubscribing after the first matching view model means later DataContext changes leave
      // _viewModel as it is.
      base.DataContextChanged -= ViewDataContextChanged;
      _viewModel = viewModel;
    }
  }

  private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
  {
    // The pattern matches any run of characters other than digits and the current culture's
    // decimal separator, and setting Handled blocks the input. With "," as separator, "5" and ","
    // pass and "a" is blocked.
    var regex = new Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
    e.Handled = regex.IsMatch(e.Text);
  }

  private void PreviewTextInputDoubleNeg(object sender, TextCompositionEventArgs e)
  {
    // Also allows '-', so "-3" passes.
    var regex = new Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "-]+");
    e.Handled = regex.IsMatch(e.Text);
  }

  private void ControlGotFocus(object sender, RoutedEventArgs e)
  {
    // Tag carries the field name; controls without a string Tag are ignored.
    if ((sender as System.Windows.Controls.Control) is System.Windows.Controls.Control control && control.Tag as string is string variableName)
      _viewModel.FieldSelected(variableName);
  }

  private void ControlMouseEnter(object sender, MouseEventArgs e)
  {
    if ((sender as System.Windows.Controls.Control) is System.Windows.Controls.Control control && control.Tag as string is string variableName)
      _viewModel.FieldSelected(variableName);
  }

  private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
  {
    // Digits only, so "-" and decimal separators are blocked.
    var regex = new Regex("[^0-9]+");
    e.Handled = regex.IsMatch(e.Text);
  }
}
