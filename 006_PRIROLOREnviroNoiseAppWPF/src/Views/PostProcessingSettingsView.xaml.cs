/*
 * Hosts the post-processing settings markup; the class only loads its XAML.
 */
using System.Windows.Controls;

namespace PRIROLOR.EnviroNoiseApp.WPF.Views
{
    public partial class PostProcessingSettingsView : UserControl
    {
        public PostProcessingSettingsView()
        {
            InitializeComponent();
        }
    }
}
