/*
 * Wizard page code-behind that captures the first ProjectSetupSetupViewModel set as its data
 * context. It then passes the string Tag of any control raising ControlMouseEnter to that view
 * model as a field name. The mouse handler uses the stored view model, so the data context must
 * have arrived first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels.Wizard;

namespace DORRIBEX.Shared.WPF.Views.Wizard
{
    /// <summary>
    /// Interaction logic for ProjectSetupSetupView.xaml
    /// </summary>
    public partial class ProjectSetupSetupView : UserControl
    {
        private ProjectSetupSetupViewModel _viewModel;

        public ProjectSetupSetupView()
        {
            InitializeComponent();
            base.DataContextChanged += ProjectSettingsViewDataContextChanged;
        }

        private void ProjectSettingsViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Data contexts of other types are ignored. Once a matching one arrives, the handler
            // unsubscribes, so later DataContext changes don't replace the stored view model.
            if (!(DataContext is ProjectSetupSetupViewModel))
                return;
            DataContextChanged -= ProjectSettingsViewDataContextChanged;
            _viewModel = (ProjectSetupSetupViewModel)DataContext;
        }

        private void ControlMouseEnter(object sender, MouseEventArgs e)
        {
            // Only controls whose Tag is a string are reported, and that string is the field name.
            if (sender is Control control && control.Tag is string field)
                _viewModel.FieldSelected(field);
        }
    }
}
