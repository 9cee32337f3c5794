/*
 * Keeps a bindable KeyboardFocused flag and the text box's real keyboard focus in step. Focus
 * events write the flag, and the change callback moves focus to match a new value. The callback
 * returns early when focus already matches, which stops the two sides from feeding each other
 * endlessly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views
{
    public class BaseOfficeTextBox : TextBox
    {
        public static readonly DependencyProperty KeyboardFocusedFocusedDependencyProperty;
        static BaseOfficeTextBox()
        {
            // Plain PropertyMetadata is used, so a binding must set Mode=TwoWay for focus changes
            // to reach its source. The default value is false.
            KeyboardFocusedFocusedDependencyProperty = DependencyProperty.Register("KeyboardFocused", typeof(bool), typeof(BaseOfficeTextBox), new PropertyMetadata(KeyboardFocusedChanged));
        }

        // This implements a 'two-way' binding so that the bool property gets updated 
        // when the textbox is focused and vice-versa
        public bool KeyboardFocused
        {
            get => (bool)GetValue(KeyboardFocusedFocusedDependencyProperty);
            set { SetValue(KeyboardFocusedFocusedDependencyProperty, value); }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            KeyboardFocused = true;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            KeyboardFocused = false;
        }

        /// <summary>
        /// Runs only when the value actually changes. Keyboard.ClearFocus removes keyboard focus
        /// from whatever element holds it, not only from this box.
        /// </summary>
        private static void KeyboardFocusedChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs
            dependencyPropertyChangedEventArgs)
        {
            var textBox = (TextBox)dependencyObject;

            var isGettingKeyboardFocus = (bool)dependencyPropertyChangedEventArgs.NewValue;

            if (isGettingKeyboardFocus)
            {
                if (!textBox.IsKeyboardFocused)
                    //Focus will cause a loop since "OnGotKeyboardFocus" is called
                    Keyboard.Focus(textBox);
            }
            else
            {
                // Checks logical focus here but keyboard focus in the true branch, so the two
                // branches test different WPF focus states.
                if (textBox.IsFocused)
                    Keyboard.ClearFocus();
            }
        }
    }
}
