/*
 * BKToggleButton subclass that carries an inheritable EditTrigger and a plain IsGroupToggleButton
 * flag. When EditTrigger is CellFocused, a left press is marked unhandled again after the base
 * handling, so it keeps bubbling to ancestors.
 */
using System.Windows;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTableToggleButton : BKToggleButton
    {
        public static readonly DependencyProperty EditTriggerProperty;
        public static readonly DependencyProperty IsGroupToggleButtonProperty;

        public BKTableToggleButton()
        {
        }

        static BKTableToggleButton()
        {
            // AddOwner shares BKDataGrid's property, and Inherits lets an ancestor's value flow
            // down, with CellFocused used when no ancestor sets one.
            EditTriggerProperty = BKDataGrid.EditTriggerProperty.AddOwner(
                typeof(BKTableToggleButton),
                new FrameworkPropertyMetadata((BKDataGridCellEditTrigger.CellFocused),
                    FrameworkPropertyMetadataOptions.Inherits));

            // Plain flag, default false, with no change callback.
            IsGroupToggleButtonProperty = DependencyProperty.Register("IsGroupToggleButton", typeof(bool), typeof(BKTableToggleButton),
                new PropertyMetadata(false));

            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTableToggleButton),
                new FrameworkPropertyMetadata(typeof(BKTableToggleButton)));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // The base handling can mark the press handled, and resetting it here lets enclosing
            // elements also receive the bubbling MouseLeftButtonDown.
            if (EditTrigger == BKDataGridCellEditTrigger.CellFocused)
                e.Handled = false;
        }

        public BKDataGridCellEditTrigger EditTrigger
        {
            get =>
                (BKDataGridCellEditTrigger) GetValue(EditTriggerProperty);
            set =>
                SetValue(EditTriggerProperty, value);
        }

        public bool IsGroupToggleButton
        {
            get => (bool) GetValue(IsGroupToggleButtonProperty);
            set => SetValue(IsGroupToggleButtonProperty, value);
        }
    }
}
