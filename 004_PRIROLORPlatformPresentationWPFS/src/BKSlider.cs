/*
 * A Slider that exposes track appearance, thumb type and progress settings as dependency
 * properties for its template, and turns preview mouse presses into two tunnelling routed events,
 * PreviewTrackMouseDown and PreviewTrackMouseUp. On each template application it detaches the old
 * handlers, looks up PART_DecreaseButton and PART_IncreaseButton, and attaches the mouse handlers
 * only when both exist. The addedPreviewEventHandler flag records the attachment, so a later
 * template change removes the handlers before attaching them again. The appearance properties are
 * only stored here; no code in the class reads them.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// 滑块控件
    /// </summary>
    public class BKSlider : Slider
    {
        /// <summary>
        /// Template parts found by the most recent OnApplyTemplate; either is null when the
        /// template lacks it or it is not a RepeatButton.
        /// </summary>
        private RepeatButton part_IncreaseButton;
        private RepeatButton part_DecreaseButton;
        /// <summary>
        /// True while the two preview handlers are attached, so they are removed only after being
        /// added and are never attached twice.
        /// </summary>
        private bool addedPreviewEventHandler;

        /// <summary>
        /// Identifies the <see cref="ShowRange"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRangeProperty = DependencyProperty.Register("ShowRange", typeof(bool), typeof(BKSlider), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the <see cref="TrackSize"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TrackSizeProperty = DependencyProperty.Register("TrackSize", typeof(double), typeof(BKSlider), new PropertyMetadata(5.0));

        /// <summary>
        /// Identifies the <see cref="TrackCornerRadius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TrackCornerRadiusProperty = DependencyProperty.Register("TrackCornerRadius", typeof(CornerRadius), typeof(BKSlider), new PropertyMetadata(new CornerRadius(2)));

        /// <summary>
        /// Identifies the <see cref="TrackBorderBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TrackBorderBrushProperty = DependencyProperty.Register("TrackBorderBrush", typeof(Brush), typeof(BKSlider), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="TrackBackground"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TrackBackgroundProperty = DependencyProperty.Register("TrackBackground", typeof(Brush), typeof(BKSlider), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="TrackBackgroundOverlay"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TrackBackgroundOverlayProperty = DependencyProperty.Register("TrackBackgroundOverlay", typeof(Brush), typeof(BKSlider), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="TrackForeground"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TrackForegroundProperty = DependencyProperty.Register("TrackForeground", typeof(Brush), typeof(BKSlider), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="ThumbType"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ThumbTypeProperty = DependencyProperty.Register("ThumbType", typeof(BKSliderThumbType), typeof(BKSlider), new PropertyMetadata(BKSliderThumbType.Round));

        /// <summary>
        /// Identifies the <see cref="ShowProgress"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowProgressProperty = DependencyProperty.Register("ShowProgress", typeof(bool), typeof(BKSlider), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="Progress"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(BKSlider), new PropertyMetadata(0.0));

        /// <summary>
        /// Identifies the <see cref="PreviewTrackMouseDown"/> routed event.
        /// </summary>
        public static readonly RoutedEvent PreviewTrackMouseDownEvent = EventManager.RegisterRoutedEvent("PreviewTrackMouseDown", RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(BKSlider));

        /// <summary>
        /// Identifies the <see cref="PreviewTrackMouseUp"/> routed event.
        /// </summary>
        public static readonly RoutedEvent PreviewTrackMouseUpEvent = EventManager.RegisterRoutedEvent("PreviewTrackMouseUp", RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(BKSlider));

        /// <summary>
        /// 静态构造
        /// </summary>
        static BKSlider()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSlider), new FrameworkPropertyMetadata(typeof(BKSlider)));
        }

        /// <summary>
        /// 调用时，在派生类中实现，将在应用程序代码或内部进程（如布局过程）调用 OnApplyTemplate。
        /// 实现此方法使你能够在模板生成的基础对象属性发生更改时获得通知。
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Detach using the old part references before they are overwritten, since
            // RemoveEventHandlers acts only when both parts were present.
            this.RemoveEventHandlers();
            // A missing part leaves its field null, which then stops AddEventHandlers from
            // attaching anything for this template.
            this.part_DecreaseButton = this.GetTemplateChild("PART_DecreaseButton") as RepeatButton;
            this.part_IncreaseButton = this.GetTemplateChild("PART_IncreaseButton") as RepeatButton;
            this.AddEventHandlers();
        }

        /// <summary>
        /// 添加事件处理程序
        /// </summary>
        private void AddEventHandlers()
        {
            // Both parts must exist, but the handlers are attached to the slider itself rather
            // than to the buttons, so they fire for a press anywhere inside the slider.
            if (this.part_IncreaseButton != null && this.part_DecreaseButton != null)
            {
                // Passing true makes the handler run even for events already marked handled by
                // elements deeper in the tree.
                this.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(this.Part_RepeatButton_PreviewMouseDown), true);
                this.AddHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(this.Part_RepeatButton_PreviewMouseUp), true);
                this.addedPreviewEventHandler = true;
            }
        }

        /// <summary>
        /// 移除已添加的事件处理程序
        /// </summary>
        private void RemoveEventHandlers()
        {
            // The flag skips removal when nothing was attached, for example after an earlier
            // template that lacked one of the parts.
            if (this.part_IncreaseButton != null && this.part_DecreaseButton != null && this.addedPreviewEventHandler)
            {
                // A new delegate over the same instance method compares equal to the one that was
                // added, so this removes the original registration.
                this.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(this.Part_RepeatButton_PreviewMouseDown));
                this.RemoveHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(this.Part_RepeatButton_PreviewMouseUp));
                this.addedPreviewEventHandler = false;
            }
        }

        /// <summary>
        /// Part_RepeatButton的PreviewMouseDown时间处理
        /// </summary>
        /// <param name="sender">发送事件者</param>
        /// <param name="e">MouseButtonEvent参数</param>
        private void Part_RepeatButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Raised with the slider as source; as a tunnelling event it travels from the root
            // down to this slider, so ancestors see it first. The mouse event itself is left
            // unhandled.
            this.RaiseEvent(new RoutedEventArgs(PreviewTrackMouseDownEvent, this));
        }

        /// <summary>
        /// Part_RepeatButton的PreviewMouseUp时间处理
        /// </summary>
        /// <param name="sender">发送事件者</param>
        /// <param name="e">MouseButtonEvent参数</param>
        private void Part_RepeatButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Fires on any mouse button release inside the slider, matching the down event above.
            this.RaiseEvent(new RoutedEventArgs(PreviewTrackMouseUpEvent, this));
        }

        /// <summary>
        /// 获取或设置最大最小范围
        /// </summary>
        public bool ShowRange
        {
            get
            {
                // Defaults to true; the class does not use the value itself.
                return (bool)GetValue(ShowRangeProperty);
            }

            set
            {
                SetValue(ShowRangeProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置大小
        /// </summary>
        public double TrackSize
        {
            get
            {
                // Defaults to 5 and is not validated, so zero or negative values are stored as
                // given.
                return (double)GetValue(TrackSizeProperty);
            }

            set
            {
                SetValue(TrackSizeProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置四个角的角度
        /// </summary>
        public CornerRadius TrackCornerRadius
        {
            get
            {
                // Defaults to a uniform radius of 2 on all four corners.
                return (CornerRadius)GetValue(TrackCornerRadiusProperty);
            }

            set
            {
                SetValue(TrackCornerRadiusProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置边框颜色
        /// </summary>
        public Brush TrackBorderBrush
        {
            get
            {
                // This brush and the three below default to null, and only the template reads
                // them.
                return (Brush)GetValue(TrackBorderBrushProperty);
            }

            set
            {
                SetValue(TrackBorderBrushProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置背景
        /// </summary>
        public Brush TrackBackground
        {
            get
            {
                return (Brush)GetValue(TrackBackgroundProperty);
            }

            set
            {
                SetValue(TrackBackgroundProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置覆盖
        /// </summary>
        public Brush TrackBackgroundOverlay
        {
            get
            {
                return (Brush)GetValue(TrackBackgroundOverlayProperty);
            }

            set
            {
                SetValue(TrackBackgroundOverlayProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置前景
        /// </summary>
        public Brush TrackForeground
        {
            get
            {
                return (Brush)GetValue(TrackForegroundProperty);
            }

            set
            {
                SetValue(TrackForegroundProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置拇指滑块类型
        /// </summary>
        public BKSliderThumbType ThumbType
        {
            get
            {
                // Defaults to Round.
                return (BKSliderThumbType)GetValue(ThumbTypeProperty);
            }

            set
            {
                SetValue(ThumbTypeProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置进度条
        /// </summary>
        public bool ShowProgress
        {
            get
            {
                // Defaults to false; Progress keeps its value whether this is on or off.
                return (bool)GetValue(ShowProgressProperty);
            }

            set
            {
                SetValue(ShowProgressProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置进度
        /// </summary>
        public double Progress
        {
            get
            {
                // Defaults to 0 and is independent of Value, Minimum and Maximum; nothing clamps
                // it to the slider's range.
                return (double)GetValue(ProgressProperty);
            }

            set
            {
                SetValue(ProgressProperty, value);
            }
        }

        /// <summary>
        /// 定义路由事件
        /// </summary>
        public event RoutedEventHandler PreviewTrackMouseDown
        {
            add
            {
                // These accessors store handlers in the element's routed-event table, so handlers
                // added here, in XAML or through AddHandler are the same registrations.
                this.AddHandler(PreviewTrackMouseDownEvent, value);
            }

            remove
            {
                this.RemoveHandler(PreviewTrackMouseDownEvent, value);
            }
        }

        /// <summary>
        /// 定义路由事件
        /// </summary>
        public event RoutedEventHandler PreviewTrackMouseUp
        {
            add
            {
                this.AddHandler(PreviewTrackMouseUpEvent, value);
            }

            remove
            {
                this.RemoveHandler(PreviewTrackMouseUpEvent, value);
            }
        }
    }
}
