namespace PRIROLOR.BuildingAcoustics.WPF.Views;

using System.Windows.Controls;

/// <summary>
/// Interaction logic for PostProcessingSettingsView.xaml
/// </summary>
public partial class PostProcessingSettingsView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; its data context comes from elsewhere.
    /// </summary>
    public PostProcessingSettingsView()
    {
        InitializeComponent();
    }
}
