/*
 * Shows a dialog for a RoomOptionSelectorViewModel with an inverted window icon, and closes with
 * the model's answer: whenever the model's DialogResult changes to a non-null value, it is copied
 * to the window's DialogResult.
 */
#region

using System.Windows;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

#endregion

namespace DORRIBEX.Shared.WPF.Views;

public partial class RoomOptionSelectorView : BKDialog
{
    public RoomOptionSelectorView(RoomOptionSelectorViewModel roomOptionSelectorViewModel)
    {
        DataContext = roomOptionSelectorViewModel;

        InitializeComponent();

        Icon = ImageHelper.InvertImage(Icon);
        roomOptionSelectorViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(RoomOptionSelectorViewModel.DialogResult) && roomOptionSelectorViewModel.DialogResult != null) DialogResult = roomOptionSelectorViewModel.DialogResult; };
    }
}
