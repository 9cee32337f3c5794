/*
 * Options panel that creates its own ExternalAudioToolsOptionsViewModel at run time; in the
 * designer it returns first and leaves DataContext unset.
 */
using DORRIBEX.Shared.WPF.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class ExternalAudioToolsOptionsView : UserControl
    {
        public ExternalAudioToolsOptionsView()
        {
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            DataContext = new ExternalAudioToolsOptionsViewModel();
        }
    }
}
