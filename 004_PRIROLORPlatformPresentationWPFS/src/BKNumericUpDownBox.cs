/*
 * Slider-based numeric box that edits whole numbers through a templated text box and two repeat
 * buttons, found by name in OnApplyTemplate and wired with weak event handlers. Typed characters
 * are filtered to digits, plus a minus at the start when Minimum is negative. Arrow keys, the
 * mouse wheel and the buttons step Value from the text currently shown. Text reaches the bound
 * source only when the UpdateSourceOnKey key is released or focus leaves: it is then parsed,
 * clamped to Minimum..Maximum and pushed, or reverted from the source if it isn't a number.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Media;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKNumericUpDownBox : Slider
    {
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register("MaxLength", typeof(int), typeof(BKNumericUpDownBox), new PropertyMetadata(0));
        /// <summary>
        /// Key whose release commits the typed text; defaults to Return.
        /// </summary>
        public static readonly DependencyProperty UpdateSourceOnKeyProperty = DependencyProperty.RegisterAttached("UpdateSourceOnKey", typeof(Key), typeof(BKNumericUpDownBox), new FrameworkPropertyMetadata(Key.Return));

        #region Field methods
        /// <summary>
        /// Template parts; they stay null until OnApplyTemplate has run.
        /// </summary>
        private TextBox part_TextBox;
        private RepeatButton part_Down;
        private RepeatButton part_Up;
        #endregion
        #region Constructors
        static BKNumericUpDownBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKNumericUpDownBox), new FrameworkPropertyMetadata(typeof(BKNumericUpDownBox)));
        }
        #endregion Constructors

        #region Private methods
        private void PlayBeep()
        {
            // System sounds exist only on Windows, so elsewhere the beep is silently skipped.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                System.Media.SystemSounds.Beep.Play();
        }

        private void Part_UpDownButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs in the preview phase, before the button acts on the press, so uncommitted text
            // becomes Value first. A lone "-" or empty text counts as 0, and text that won't parse
            // leaves Value as it was.
            if (part_TextBox.Text == "-" || part_TextBox.Text == "")
                this.Value = 0;
            else if (long.TryParse(part_TextBox.Text, out long typedValue))
                this.Value = typedValue;
        }

        private void Part_TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Delta / 120 is integer division, so only whole wheel notches count: Delta 240 with
            // SmallChange 1 gives +2, while Delta 60 gives 0 and leaves the value unchanged.
            long incrementalValue = Convert.ToInt64(this.SmallChange * (e.Delta / 120));
            long newValue;
            if (part_TextBox.Text == "-" || part_TextBox.Text == "")
                newValue = incrementalValue;
            else if (long.TryParse(part_TextBox.Text, out long typedValue))
                newValue = typedValue + incrementalValue;
            else
                return;
            // Clamps explicitly; for example, text "99" plus 2 with Maximum 100 sets Value to 100.
            if (newValue > this.Maximum)
                this.Value = this.Maximum;
            else if (newValue < this.Minimum)
                this.Value = this.Minimum;
            else
                this.Value = newValue;
        }

        private void Part_TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            long currentValue = 0;
            // Steps from the text on screen rather than from Value, so a typed but uncommitted
            // number is the base; unparsable text ignores the arrow key.
            if (part_TextBox.Text == "-" || part_TextBox.Text == "")
                currentValue = 0;
            else if (!long.TryParse(part_TextBox.Text, out currentValue))
                return;
            long smallChangeValue = Convert.ToInt64(this.SmallChange);
            if (e.Key == Key.Up)
            {
                // The guard compares Value, not the typed number, and Slider coerces the sum into
                // Minimum..Maximum, so Up at text "99" with Maximum 100 and SmallChange 5 ends at
                // 100.
                if (this.Value < this.Maximum)
                    this.Value = currentValue + smallChangeValue;
            }
            else if (e.Key == Key.Down)
            {
                if (this.Value > this.Minimum)
                    this.Value = currentValue - smallChangeValue;
            }
        }

        private void Part_TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex validationRegEx;
            // A minus is accepted only with the caret at the start and a negative Minimum; typing
            // "-" after "5" is rejected.
            if (part_TextBox != null && part_TextBox.SelectionStart == 0 && this.Minimum < 0)
                validationRegEx = new Regex("^[0-9-]+$");
            else
                validationRegEx = new Regex("^[0-9]+$");
            if (!validationRegEx.IsMatch(e.Text))
            {
                // The finally marks every rejected input handled, even on the early return, so it
                // never reaches the text box.
                try
                {
                    // Enter arrives as "\r"; when Return is the commit key it is dropped without a
                    // beep and the KeyUp handler commits the value.
                    if (UpdateSourceOnKey == Key.Return && e.Text == "\r")
                        return;
                    PlayBeep();
                }
                finally
                {
                    e.Handled = true;
                }
            }
        }

        private void AutoValidateAndAcceptValue()
        {
            try
            {
                // With no binding on Text there is no source to update, so nothing is validated or
                // committed.
                var binding = part_TextBox?.GetBindingExpression(TextBox.TextProperty);
                if (binding == null)
                    return;
                long longValue;
                // Example with Maximum 100: "250" becomes "100", beeps and is pushed to the
                // source, while "abc" or "-" is replaced by the source's value with a beep.
                if (long.TryParse(part_TextBox.Text, out longValue))
                {
                    if (longValue > this.Maximum)
                    {
                        longValue = Convert.ToInt64(this.Maximum);
                        PlayBeep();
                    }
                    else if (longValue < this.Minimum)
                    {
                        longValue = Convert.ToInt64(this.Minimum);
                        PlayBeep();
                    }
                    // Writing the normalized text back first makes UpdateSource push the clamped
                    // number, not the original input.
                    part_TextBox.Text = longValue.ToString();
                    binding.UpdateSource();
                }
                else
                {
                    binding.UpdateTarget();
                    PlayBeep();
                }
                // Selecting all lets the next keystroke replace the committed number.
                part_TextBox.SelectAll();
            }
            catch (Exception ex)
            {
                // Stops in debug builds, then rethrows so callers still see the failure.
                Debug.Fail(ex.Message);
                throw;
            }
        }

        private void Part_TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Compared on key release, after PreviewTextInput has already swallowed the Enter
            // character.
            if (e.Key == UpdateSourceOnKey)
                AutoValidateAndAcceptValue();
        }
        #endregion Private methods

        #region Protected methods
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // Commits or reverts when focus leaves, the same as the commit key.
            AutoValidateAndAcceptValue();
        }
        #endregion Protected methods

        #region Public methods

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Missing parts come back null through the as casts.
            part_TextBox = GetTemplateChild("PART_TextBox") as TextBox;
            part_Down = GetTemplateChild("PART_ButtonDown") as RepeatButton;
            part_Up = GetTemplateChild("PART_ButtonUp") as RepeatButton;
            // Weak subscriptions let the parts be collected when the template is replaced without
            // this control keeping them alive.
            WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_TextBox, "KeyUp", Part_TextBox_KeyUp);
            WeakEventManager<TextBox, TextCompositionEventArgs>.AddHandler(part_TextBox, "PreviewTextInput", Part_TextBox_PreviewTextInput);
            WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_TextBox, "PreviewKeyDown", Part_TextBox_PreviewKeyDown);
            WeakEventManager<TextBox, MouseWheelEventArgs>.AddHandler(part_TextBox, "MouseWheel", Part_TextBox_MouseWheel);
            WeakEventManager<RepeatButton, MouseButtonEventArgs>.AddHandler(part_Down, "PreviewMouseLeftButtonDown", Part_UpDownButton_PreviewMouseLeftButtonDown);
            WeakEventManager<RepeatButton, MouseButtonEventArgs>.AddHandler(part_Up, "PreviewMouseLeftButtonDown", Part_UpDownButton_PreviewMouseLeftButtonDown);
        }

        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }

        public Key UpdateSourceOnKey
        {
            get { return (Key)GetValue(UpdateSourceOnKeyProperty); }
            set { SetValue(UpdateSourceOnKeyProperty, value); }
        }
        #endregion Public methods
    }
}
