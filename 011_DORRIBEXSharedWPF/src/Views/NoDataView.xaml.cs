using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views;
/// <summary>
/// Interaction logic for NoDataView.xaml
/// </summary>
public partial class NoDataView : BKPanel
{
    /// <summary>
    /// Placeholder panel with no logic beyond loading its markup.
    /// </summary>
    public NoDataView()
    {
        InitializeComponent();
    }

}
