/*
 * Opens a room dialog over a RoomViewModel, giving the model a reference back to this window and
 * copying each non-null DialogResult it reports onto the window. Text typed into numeric fields is
 * filtered before it reaches them.
 */
#region

using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

#endregion

namespace DORRIBEX.Shared.WPF.Views;

public partial class RoomView : BKDialog
{
    public RoomView(RoomViewModel roomViewModel)
    {
        DataContext = roomViewModel;
        InitializeComponent();

        Icon = ImageHelper.InvertImage(Icon);
        roomViewModel.MyView = this;
        roomViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(RoomViewModel.DialogResult) && roomViewModel.DialogResult != null) DialogResult = roomViewModel.DialogResult; };
    }

    // Only for design mode
    public RoomView()
    {
        InitializeComponent();
    }

    private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
    {
        // Input containing any non-digit is marked handled and dropped; "7" passes, while "7a" or
        // "-" does not.
        var regex = new Regex(@"[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
    {
        // This also lets through the current culture's decimal separator, so with "," as the
        // separator, "3,5" is accepted.
        var regex = new Regex(@"[^0-9" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
        e.Handled = regex.IsMatch(e.Text);
    }
}
