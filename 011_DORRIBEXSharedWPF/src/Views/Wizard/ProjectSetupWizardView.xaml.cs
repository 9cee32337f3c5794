/*
 * Modal wizard dialog code-behind that binds a supplied ProjectSetupWizardViewModel as data
 * context and gives that view model a reference back to this dialog. It closes the dialog when the
 * view model sets a DialogResult.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Windows;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels.Wizard;

namespace DORRIBEX.Shared.WPF.Views.Wizard
{
    /// <summary>
    /// Interaction logic for ProjectSetupWizardView.xaml
    /// </summary>
    public partial class ProjectSetupWizardView : BKDialog
    {
        private readonly ProjectSetupWizardViewModel _projectSetupWizardViewModel;

        public ProjectSetupWizardView(ProjectSetupWizardViewModel projectSetupWizardViewModel)
        {
            DataContext = _projectSetupWizardViewModel = projectSetupWizardViewModel;
            projectSetupWizardViewModel.MyView = this;
            // A non-null view model DialogResult is copied to the window, which closes a dialog
            // shown with ShowDialog; null leaves it open.
            projectSetupWizardViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ProjectSetupWizardViewModel.DialogResult) && projectSetupWizardViewModel.DialogResult != null) DialogResult = projectSetupWizardViewModel.DialogResult; };
            InitializeComponent();
            Icon = Helpers.ImageHelper.InvertImage(Icon);
        }
    }
}
