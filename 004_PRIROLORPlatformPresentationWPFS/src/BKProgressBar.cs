/*
 * Extends ProgressBar with a text, a display mode and an optional smooth transition of Value. In
 * Jump mode, the default, Value is left alone. In Smooth mode, a change of SmoothValue animates
 * Value from the old to the new SmoothValue over 250 ms with a cubic ease in and out. This happens
 * only when both ends lie within Minimum to Maximum and differ. Switching ValueChangeMode runs a
 * similar check from the current Value to SmoothValue. Whenever a check fails, the animation on
 * Value is removed, so Value shows its base value again.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKProgressBar : ProgressBar
    {
        #region Dependency Properties

        public static readonly DependencyProperty ProgressTextProperty;
        public static readonly DependencyProperty ModeProperty;
        public static readonly DependencyProperty ValueChangeModeProperty;
        public static readonly DependencyProperty SmoothValueProperty;

        #endregion

        #region Ctor

        public BKProgressBar()
        {
        }

        static BKProgressBar()
        {
            ProgressTextProperty = DependencyProperty.Register("ProgressText", typeof(string), typeof(BKProgressBar), new PropertyMetadata(null));
            ModeProperty = DependencyProperty.Register("Mode", typeof(BKProgressBarMode), typeof(BKProgressBar), new PropertyMetadata(BKProgressBarMode.Normal));
            ValueChangeModeProperty = DependencyProperty.Register("ValueChangeMode", typeof(BKProgressBarValueChangeMode), typeof(BKProgressBar), new PropertyMetadata(BKProgressBarValueChangeMode.Jump, new PropertyChangedCallback(OnValueChangeModePropertyChanged)));
            // SmoothValue is registered with RegisterAttached and defaults to 0.0. It can
            // therefore be set on any DependencyObject, but its callback acts only when the target
            // is a BKProgressBar.
            SmoothValueProperty = DependencyProperty.RegisterAttached("SmoothValue", typeof(double), typeof(BKProgressBar), new PropertyMetadata(0.0, new PropertyChangedCallback(OnSmoothValuePropertyChanged)));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKProgressBar), new FrameworkPropertyMetadata(typeof(BKProgressBar)));
        }

        #endregion

        #region Properties

        public string ProgressText
        {
            get { return (string)this.GetValue(ProgressTextProperty); }
            set { this.SetValue(ProgressTextProperty, value); }
        }

        public BKProgressBarMode Mode
        {
            get { return (BKProgressBarMode)this.GetValue(ModeProperty); }
            set { this.SetValue(ModeProperty, value); }
        }

        private static void OnValueChangeModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKProgressBar pro = d as BKProgressBar;

            if (pro != null)
            {
                // This animates only in Smooth mode and only when the current Value and
                // SmoothValue both lie in range and differ. For example, with Minimum 0, Maximum
                // 100, Value 20 and SmoothValue 60, it starts a 20 to 60 animation. With
                // SmoothValue 150 it takes the else branch instead.
                if (pro.ValueChangeMode == BKProgressBarValueChangeMode.Smooth &&
                    pro.Value >= pro.Minimum && pro.Value <= pro.Maximum &&
                    pro.SmoothValue >= pro.Minimum && pro.SmoothValue <= pro.Maximum &&
                    pro.Value != pro.SmoothValue)
                {
                    DoubleAnimation da = new DoubleAnimation(pro.Value, pro.SmoothValue, new Duration(TimeSpan.FromMilliseconds(250)));
                    da.EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut };
                    // HandoffBehavior.Compose adds this animation to any clocks already running on
                    // Value instead of replacing them.
                    pro.BeginAnimation(ProgressBar.ValueProperty, da, HandoffBehavior.Compose);
                }
                else
                {
                    // Clear animation.
                    pro.ApplyAnimationClock(ProgressBar.ValueProperty, null);
                    // After both calls, no animation remains on Value, so Value again shows its
                    // base value, which need not equal SmoothValue.
                    pro.BeginAnimation(ProgressBar.ValueProperty, null, HandoffBehavior.Compose);
                }
            }
        }

        public BKProgressBarValueChangeMode ValueChangeMode
        {
            get { return (BKProgressBarValueChangeMode)this.GetValue(ValueChangeModeProperty); }
            set { this.SetValue(ValueChangeModeProperty, value); }
        }

        private static void OnSmoothValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKProgressBar pro = d as BKProgressBar;
            double oldValue = (double)e.OldValue;
            double newValue = (double)e.NewValue;

            if (pro != null)
            {
                // Here the animation ends come from the event's old and new SmoothValue, not from
                // the current Value. With range 0 to 100, going from 30 to 80 animates Value from
                // 30 to 80. Going from 30 to -5, or any change in Jump mode, removes the animation
                // instead.
                if (pro.ValueChangeMode == BKProgressBarValueChangeMode.Smooth &&
                    oldValue >= pro.Minimum && oldValue <= pro.Maximum &&
                    newValue >= pro.Minimum && newValue <= pro.Maximum &&
                    oldValue != newValue)
                {
                    DoubleAnimation da = new DoubleAnimation(oldValue, newValue, new Duration(TimeSpan.FromMilliseconds(250)));
                    da.EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut };
                    pro.BeginAnimation(ProgressBar.ValueProperty, da, HandoffBehavior.Compose);
                }
                else
                {
                    // Clear animation.
                    pro.ApplyAnimationClock(ProgressBar.ValueProperty, null);
                    pro.BeginAnimation(ProgressBar.ValueProperty, null, HandoffBehavior.Compose);
                }
            }
        }

        public double SmoothValue
        {
            get { return (double)this.GetValue(SmoothValueProperty); }
            set { this.SetValue(SmoothValueProperty, value); }
        }

        #endregion
    }

}
