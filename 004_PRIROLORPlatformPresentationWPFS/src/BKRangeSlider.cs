/*
 * A slider that keeps the selection between SelectionStart and SelectionEnd at least
 * MinimumSelectionRange wide and inside Minimum and Maximum. The static constructor overrides the
 * four inherited range properties with new defaults (0, 100, 25, 50) and change callbacks. Each
 * callback corrects the other values by assigning them, which fires their own callbacks, so one
 * change can cascade through several of them. A cached trackRange, the span from Minimum to
 * Maximum, is refreshed by the bound callbacks and read when the minimum gap grows.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// 范围滑块控件。
    /// </summary>
    public class BKRangeSlider : BKSlider
    {
        /// <summary>
        /// Cached Maximum minus Minimum; the initial 100 matches the overridden defaults, and the
        /// Minimum and Maximum callbacks recompute it.
        /// </summary>
        private double trackRange = 100;
        /// <summary>
        /// Selection width, recomputed after each start or end change; the initial 25 matches the
        /// default selection of 25 to 50.
        /// </summary>
        private double selectionRange = 25;

        /// <summary>
        /// 标识MinimumSelectionRange依赖项属性
        /// </summary>
        public static readonly DependencyProperty MinimumSelectionRangeProperty = DependencyProperty.Register("MinimumSelectionRange", typeof(double), typeof(BKRangeSlider), new PropertyMetadata(0.0,
            new PropertyChangedCallback(OnMinimumSelectionRangePropertyChanged)));

        /// <summary>
        /// 静态构造
        /// </summary>
        static BKRangeSlider()
        {
            MinimumProperty.OverrideMetadata(typeof(BKRangeSlider),
                new FrameworkPropertyMetadata(0.0,
                new PropertyChangedCallback(OnMinimumPropertyChanged)));
            MaximumProperty.OverrideMetadata(typeof(BKRangeSlider),
                new FrameworkPropertyMetadata(100.0,
                new PropertyChangedCallback(OnMaximumPropertyChanged)));
            SelectionStartProperty.OverrideMetadata(typeof(BKRangeSlider),
                new FrameworkPropertyMetadata(25.0,
                new PropertyChangedCallback(OnSelectionStartPropertyChanged)));
            SelectionEndProperty.OverrideMetadata(typeof(BKRangeSlider),
                new FrameworkPropertyMetadata(50.0,
                new PropertyChangedCallback(OnSelectionEndPropertyChanged)));
        }

        /// <summary>
        /// 当在继承类中重写时，在派生类中实现时，获取应用于此优化元素的可视化树中的最终呈现的控件模板。
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Defers entirely to BKSlider, which looks up the repeat buttons and attaches the
            // preview mouse handlers.
            base.OnApplyTemplate();
        }

        /// <summary>
        /// 获取或设置选择的最小范围
        /// </summary>
        public double MinimumSelectionRange
        {
            get
            {
                return (double)GetValue(MinimumSelectionRangeProperty);
            }

            set
            {
                SetValue(MinimumSelectionRangeProperty, value);
            }
        }

        private static void OnMinimumSelectionRangePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Every callback in this class does nothing for objects that are not range sliders.
            BKRangeSlider slider = d as BKRangeSlider;
            if (slider != null)
            {
                // A gap wider than the whole track widens the track: with Minimum 0, Maximum 100
                // and a new gap of 150, Maximum becomes 150 and its own callback refreshes
                // trackRange.
                if ((double)e.NewValue > slider.trackRange)
                    slider.Maximum = slider.Minimum + (double)e.NewValue;

                // Then widen a selection that is too narrow, preferring to move the end: start 25,
                // end 50 and gap 30 give end 55, while start 80, end 90 and gap 30 would pass
                // Maximum 100, so the selection becomes 70 to 100.
                if (slider.SelectionEnd - slider.SelectionStart < (double)e.NewValue)
                {
                    if (slider.SelectionStart + (double)e.NewValue <= slider.Maximum)
                    {
                        slider.SelectionEnd = slider.SelectionStart + (double)e.NewValue;
                    }
                    else
                    {
                        slider.SelectionEnd = slider.Maximum;
                        slider.SelectionStart = slider.Maximum - (double)e.NewValue;
                    }
                }
            }
        }

        private static void OnMinimumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKRangeSlider slider = d as BKRangeSlider;
            if (slider != null)
            {
                // Raising Minimum above Maximum drags Maximum along, and its callback runs before
                // trackRange is read here.
                if ((double)e.NewValue > slider.Maximum)
                {
                    slider.Maximum = (double)e.NewValue;
                }

                slider.trackRange = slider.Maximum - slider.Minimum;
                // Shrink the minimum gap when the track has become narrower than it; for example,
                // Maximum 100 and a new Minimum of 90 cut a gap of 20 down to 10.
                if (slider.Maximum - (double)e.NewValue < slider.MinimumSelectionRange)
                {
                    slider.MinimumSelectionRange = slider.Maximum - (double)e.NewValue;
                }

                // Pull Value and both selection ends up to the new Minimum; moving the start can
                // push the end through its callback. Continuing the example, start 25 becomes 90,
                // the start callback sets the end to 100, and the selection ends as 90 to 100.
                if (slider.Value < (double)e.NewValue)
                    slider.Value = (double)e.NewValue;

                if (slider.SelectionStart < (double)e.NewValue)
                    slider.SelectionStart = (double)e.NewValue;

                if (slider.SelectionEnd < (double)e.NewValue)
                    slider.SelectionEnd = (double)e.NewValue;
            }
        }

        private static void OnMaximumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKRangeSlider slider = d as BKRangeSlider;
            if (slider != null)
            {
                // Lowering Maximum below Minimum drags Minimum down with it before the spans are
                // recomputed.
                if ((double)e.NewValue < slider.Minimum)
                {
                    slider.Minimum = (double)e.NewValue;
                }

                slider.trackRange = slider.Maximum - slider.Minimum;
                // Mirror of the Minimum case: with Minimum 0, a gap of 20 and a new Maximum of 15,
                // the gap drops to 15.
                if ((double)e.NewValue - slider.Minimum < slider.MinimumSelectionRange)
                {
                    slider.MinimumSelectionRange = (double)e.NewValue - slider.Minimum;
                }

                // Clamp Value and both selection ends down to the new Maximum; moving the end can
                // then move the start to keep the gap.
                if (slider.Value > (double)e.NewValue)
                    slider.Value = (double)e.NewValue;

                if (slider.SelectionStart > (double)e.NewValue)
                    slider.SelectionStart = (double)e.NewValue;

                if (slider.SelectionEnd > (double)e.NewValue)
                    slider.SelectionEnd = (double)e.NewValue;
            }
        }

        private static void OnSelectionStartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKRangeSlider slider = d as BKRangeSlider;
            if (slider != null)
            {
                // A start below Minimum is reset to Minimum; that assignment re-enters this
                // callback, which then checks the gap and updates selectionRange.
                if ((double)e.NewValue < slider.Minimum)
                {
                    slider.SelectionStart = slider.Minimum;
                }
                else if ((double)e.NewValue > slider.SelectionEnd - slider.MinimumSelectionRange)
                {
                    // The start is too close to the end: move the end to start plus gap if that
                    // stays below Maximum, otherwise pin the selection to the top. With gap 20,
                    // end 50 and Maximum 100, a start of 40 moves the end to 60, and a start of 90
                    // gives 80 to 100.
                    if ((double)e.NewValue + slider.MinimumSelectionRange < slider.Maximum)
                        slider.SelectionEnd = (double)e.NewValue + slider.MinimumSelectionRange;
                    else
                    {
                        slider.SelectionEnd = slider.Maximum;
                        slider.SelectionStart = slider.Maximum - slider.MinimumSelectionRange;
                    }
                }

                // Runs after any corrective assignments, so it records the width as it stands once
                // they have finished.
                slider.selectionRange = slider.SelectionEnd - slider.SelectionStart;
            }
        }

        private static void OnSelectionEndPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKRangeSlider slider = d as BKRangeSlider;
            if (slider != null)
            {
                // An end above Maximum is reset to Maximum, which re-enters this callback with the
                // clamped value.
                if ((double)e.NewValue > slider.Maximum)
                {
                    slider.SelectionEnd = slider.Maximum;
                }
                else if ((double)e.NewValue < slider.SelectionStart + slider.MinimumSelectionRange)
                {
                    // For example, with a gap of 20, SelectionStart 50 and a new end of 60, the
                    // start moves to 40; if 60 minus 20 is not above Minimum, the selection becomes
                    // Minimum to Minimum plus 20 instead.
                    if ((double)e.NewValue - slider.MinimumSelectionRange > slider.Minimum)
                        slider.SelectionStart = (double)e.NewValue - slider.MinimumSelectionRange;
                    else
                    {
                        slider.SelectionStart = slider.Minimum;
                        slider.SelectionEnd = slider.Minimum + slider.MinimumSelectionRange;
                    }
                }

                slider.selectionRange = slider.SelectionEnd - slider.SelectionStart;
            }
        }
    }
}
