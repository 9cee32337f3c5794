/*
 * Code-behind that only loads the XAML-defined single parameters layout.
 */
using System.Windows;
using System.Windows.Controls;


namespace DORRIBEX.Shared.WPF.Views;

public partial class SingleParametersView : UserControl
{
	public SingleParametersView()
	{
		InitializeComponent();
	}
}
