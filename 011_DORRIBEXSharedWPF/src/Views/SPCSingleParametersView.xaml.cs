/*
 * Code-behind that only loads the XAML-defined parameters layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views;

public partial class SPCSingleParametersView : UserControl
{
	public SPCSingleParametersView()
	{
		InitializeComponent();
	}
}
