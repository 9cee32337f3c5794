/*
 * Another BKDialog with no logic in code beyond loading its XAML through InitializeComponent.
 */
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for UpdateSuccessfulView.xaml
    /// </summary>
    public partial class UpdateSuccessfulView : BKDialog
    {
        public UpdateSuccessfulView()
        {
            InitializeComponent();
        }
    }
}
