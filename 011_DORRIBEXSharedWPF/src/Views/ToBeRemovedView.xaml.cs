/*
 * Code-behind for a BKPanel view that only loads its XAML.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views;

public partial class ToBeRemovedView : BKPanel
{
	public ToBeRemovedView()
	{
		InitializeComponent();
	}
}
