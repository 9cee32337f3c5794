/*
 * A BKDialog whose content and behavior come entirely from its XAML; the code-behind only loads
 * that markup.
 */
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for UpdateDialog.xaml
    /// </summary>
    public partial class UpdateDialog : BKDialog
    {
        public UpdateDialog()
        {
            InitializeComponent();
        }
    }
}
