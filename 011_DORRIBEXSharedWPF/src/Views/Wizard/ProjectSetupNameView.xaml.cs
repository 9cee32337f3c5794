/*
 * Code-behind for a wizard user control that, after loading its XAML, only inverts its edit icon
 * image once during construction.
 */
using System.Windows.Controls;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels.Wizard;

namespace DORRIBEX.Shared.WPF.Views.Wizard
{
    /// <summary>
    /// Interaction logic for ProjectSetupNameView.xaml
    /// </summary>
    public partial class ProjectSetupNameView : UserControl
    {
        public ProjectSetupNameView()
        {
            InitializeComponent();
            this.EditIcon.Source = ImageHelper.InvertImage(this.EditIcon.Source);
        }
    }
}
