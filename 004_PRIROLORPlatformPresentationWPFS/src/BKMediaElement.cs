/*
 * A templated media player control that wraps a MediaElement, BKSlider parts, text parts and
 * buttons found in its template, and exposes playback state as dependency properties. Setting
 * IsPlaying calls the private Play or Pause, which start or stop a System.Timers.Timer; each tick
 * is marshalled to the UI thread, copies the media position into PositionInSeconds and detects the
 * end of the clip. PositionInSeconds moves the media only while the shared paused flag is set, so
 * code that repositions during playback clears IsPlaying first. Part handlers are attached and
 * detached in paired calls, guarded by flags, on template application, reload and source changes.
 * Volume and IsMuted are reduced to a coarse VolumeRange level.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMediaElement : Control
    {
        /// <summary>
        /// Template parts resolved in OnApplyTemplate; each stays null when the template has no
        /// element with that name and type.
        /// </summary>
        private MediaElement part_MediaElement;
        private BKSlider part_Slider;
        private BKSlider part_VolumeSlider;
        private BKToolBarTextBlock part_NaturalDurationText;
        private BKToolBarTextBlock part_PositionText;
        private Button part_CloseButton;
        private Button part_Overlay;
        private Button part_RewindButton;

        /// <summary>
        /// Records which part handlers are attached, so RemoveEventHandlers detaches only what
        /// AddEventHandlers attached.
        /// </summary>
        bool addedMediaOpened = false;
        bool addedMediaLoaded = false;
        bool addedSliderMouseDown = false;
        bool addedVolumeSliderValueChanged = false;
        bool addedCloseButtonClick;
        bool addedOverlayButtonClick;
        bool addedRewindButtonClick;

        /// <summary>
        /// True while the media is not advancing. The PositionInSeconds callback seeks the media
        /// only when this flag is set, so the timer's writes during playback never trigger a seek.
        /// </summary>
        bool paused = true;
        /// <summary>
        /// Set by the first Loaded event; only later Loaded events, which follow an Unloaded,
        /// rebuild the wiring that OnUnloaded removed.
        /// </summary>
        bool pastInitialLoad = false;
        /// <summary>
        /// Remembers that a press on the slider paused playback, so the matching mouse-up resumes
        /// it.
        /// </summary>
        bool continueOnSliderMouseUp = false;
        /// <summary>
        /// When true, queued timer ticks skip the progress update.
        /// </summary>
        bool jumpOverTimeTickOnce = false;

        /// <summary>
        /// Not started until Play runs; the 1000 ms interval holds until MediaOpened picks one from
        /// the clip length.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(1000.0);

        /// <summary>
        /// Registered with handledEventsToo set, so these run even when an inner element has marked
        /// the event handled. The inner MediaElement's MediaEnded bubbles up to here.
        /// </summary>
        public BKMediaElement()
        {
            AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnUnloaded), true);
            AddHandler(MediaElement.MediaEndedEvent, new RoutedEventHandler(OnMediaEnded), true);
            AddHandler(MouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), true);
        }


        /// <summary>
        /// Handlers are detached from the previous template's parts before the fields are
        /// overwritten, because the old references are lost afterwards. The new parts are then
        /// wired and given the current Source.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            RemoveEventHandlers();
            // The as casts yield null for a part that is missing or has a different type.
            part_MediaElement = GetTemplateChild("PART_MediaElement") as MediaElement;
            part_Slider = GetTemplateChild("PART_Slider") as BKSlider;
            part_VolumeSlider = GetTemplateChild("PART_VolumeSlider") as BKSlider;
            part_NaturalDurationText = GetTemplateChild("PART_NaturalDurationText") as BKToolBarTextBlock;
            part_PositionText = GetTemplateChild("PART_PositionText") as BKToolBarTextBlock;
            part_CloseButton = GetTemplateChild("PART_CloseButton") as Button;
            part_Overlay = GetTemplateChild("PART_Overlay") as Button;
            part_RewindButton = GetTemplateChild("PART_RewindButton") as Button;
            AddEventHandlers();
            AssignSourceToMediaElement();
        }

        /// <summary>
        /// Subscribes to each part that exists and sets its flag. Calling this twice in a row would
        /// subscribe twice, so each caller runs RemoveEventHandlers first.
        /// </summary>
        private void AddEventHandlers()
        {
            if (part_MediaElement != null)
            {
                part_MediaElement.MediaOpened += Part_MediaElement_MediaOpened;
                part_MediaElement.Loaded += Part_MediaElement_Loaded;
                addedMediaOpened = true;
                addedMediaLoaded = true;
            }
            if (part_Slider != null)
            {
                part_Slider.PreviewMouseDown += Part_Slider_PreviewMouseDown;
                part_Slider.PreviewMouseUp += Part_Slider_PreviewMouseUp;
                part_Slider.PreviewTrackMouseDown += Part_Slider_PreviewTrackMouseDown;
                part_Slider.PreviewTrackMouseUp += Part_Slider_PreviewTrackMouseUp;
                addedSliderMouseDown = true;
            }
            if (part_VolumeSlider != null)
            {
                part_VolumeSlider.ValueChanged += Part_VolumeSlider_ValueChanged;
                addedVolumeSliderValueChanged = true;
            }
            if( part_CloseButton != null)
            {
                part_CloseButton.Click += Part_CloseButton_Click;
                addedCloseButtonClick = true;
            }
            if(part_Overlay != null)
            {
                part_Overlay.Click += Part_Overlay_Click;
                addedOverlayButtonClick = true;
            }
            if(part_RewindButton != null)
            {
                part_RewindButton.Click += Part_RewindButton_Click;
                addedRewindButtonClick = true;
            }
        }

        /// <summary>
        /// Detaches only the handlers whose flag is set, then clears that flag. Repeated calls are
        /// therefore no-ops, and the next AddEventHandlers starts from an empty state.
        /// </summary>
        private void RemoveEventHandlers()
        {
            if (part_MediaElement != null && addedMediaOpened)
            {
                part_MediaElement.MediaOpened -= Part_MediaElement_MediaOpened;
                addedMediaOpened = false;
            }
            if (part_MediaElement != null && addedMediaLoaded)
            {
                part_MediaElement.Loaded -= Part_MediaElement_Loaded;
                addedMediaLoaded = false;
            }
            if (part_Slider != null && addedSliderMouseDown)
            {
                part_Slider.PreviewMouseDown -= Part_Slider_PreviewMouseDown;
                part_Slider.PreviewMouseUp -= Part_Slider_PreviewMouseUp;
                part_Slider.PreviewTrackMouseDown -= Part_Slider_PreviewTrackMouseDown;
                part_Slider.PreviewTrackMouseUp -= Part_Slider_PreviewTrackMouseUp;
                addedSliderMouseDown = false;
            }
            if (part_VolumeSlider != null && addedVolumeSliderValueChanged)
            {
                part_VolumeSlider.ValueChanged -= Part_VolumeSlider_ValueChanged;
                addedVolumeSliderValueChanged = false;
            }
            if (part_CloseButton != null && addedCloseButtonClick)
            {
                part_CloseButton.Click -= Part_CloseButton_Click;
                addedCloseButtonClick = false;
            }
            if( part_Overlay != null && addedOverlayButtonClick)
            {
                part_Overlay.Click -= Part_Overlay_Click;
                addedOverlayButtonClick = false;
            }

            if( part_RewindButton != null && addedRewindButtonClick)
            {
                part_RewindButton.Click -= Part_RewindButton_Click;
                addedRewindButtonClick = false;
            }
        }

        #region DependencyProperty Balance
        /// <summary>
        /// Stored only; nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty BalanceProperty =
            DependencyProperty.Register("Balance", typeof(double), typeof(BKMediaElement), new PropertyMetadata(default(double)));

        public double Balance
        {
            get { return (double)GetValue(BalanceProperty); }
            set { SetValue(BalanceProperty, value); }
        }
        #endregion

        #region DependencyProperty CanPause
        /// <summary>
        /// Defaults to true; this class never reads it.
        /// </summary>
        public static readonly DependencyProperty CanPauseProperty = DependencyProperty.Register("CanPause", typeof(bool),
            typeof(BKMediaElement), new PropertyMetadata(true));

        public bool CanPause
        {
            get { return (bool)GetValue(CanPauseProperty); }
            set { SetValue(CanPauseProperty, value); }
        }
        #endregion

        #region DependencyProperty IsMuted
        /// <summary>
        /// A change recomputes VolumeRange, which drops to 0 while muted and returns to the level
        /// for the current Volume on unmute; Volume itself is not touched.
        /// </summary>
        public static readonly DependencyProperty IsMutedProperty =
            DependencyProperty.Register("IsMuted", typeof(bool), typeof(BKMediaElement), new PropertyMetadata(false, OnIsMutedPropertyChanged));

        private static void OnIsMutedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement part_BKMediaPlayer = d as BKMediaElement;
            if (part_BKMediaPlayer != null)
            {
                part_BKMediaPlayer.UpdateVolumeRange();
            }
        }

        public bool IsMuted
        {
            get { return (bool)GetValue(IsMutedProperty); }
            set { SetValue(IsMutedProperty, value); }
        }
        #endregion

        #region DependencyProperty LoadedBehavior
        /// <summary>
        /// Defaults to Manual. Part_MediaElement_Loaded sets the inner MediaElement to Manual
        /// whatever this holds.
        /// </summary>
        public static readonly DependencyProperty LoadedBehaviorProperty = DependencyProperty.Register("LoadedBehavior",
            typeof(MediaState),
            typeof(BKMediaElement), new PropertyMetadata(MediaState.Manual));

        public MediaState LoadedBehavior
        {
            get { return (MediaState)GetValue(LoadedBehaviorProperty); }
            set { SetValue(LoadedBehaviorProperty, value); }
        }
        #endregion

        #region DependencyProperty PositionInSeconds

        /// <summary>
        /// Playback position in seconds. The timer writes it during playback, and a write while
        /// paused moves the media.
        /// </summary>
        public static readonly DependencyProperty PositionInSecondsProperty =
            DependencyProperty.Register("PositionInSeconds", typeof(double), typeof(BKMediaElement),
                 new PropertyMetadata(default(double), OnPositionInSecondsPropertyChanged));

        /// <summary>
        /// The direct cast relies on the callback being registered only on this type.
        /// </summary>
        private static void OnPositionInSecondsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement part_BKMediaPlayer = (BKMediaElement)d;
            double value = (double)e.NewValue;
            if (part_BKMediaPlayer != null && part_BKMediaPlayer.part_PositionText != null && part_BKMediaPlayer.part_MediaElement != null)
            {
                // During playback the value is the media's own position, copied in by the timer,
                // so no seek is made. Callers that want to move the position while playing set
                // IsPlaying false first.
                if (part_BKMediaPlayer.paused)
                {
                    // Comparing first avoids a seek when the media is already at the requested
                    // second.
                    if (part_BKMediaPlayer.part_MediaElement.Position.TotalSeconds != value)
                        part_BKMediaPlayer.part_MediaElement.Position = TimeSpan.FromSeconds(value);
                }
                // The text updates only once the duration is known, and uses hh:mm:ss when the
                // duration's hours component is non-zero. For example, 75 s shows as 00:01:15 in a
                // 2-hour clip and as 01:15 in a 10-minute one.
                if (part_BKMediaPlayer.part_MediaElement.NaturalDuration.HasTimeSpan)
                {
                    if (part_BKMediaPlayer.part_MediaElement.NaturalDuration.TimeSpan.Hours > 0)
                        part_BKMediaPlayer.part_PositionText.Text = TimeSpan.FromSeconds(value).ToString("hh\\:mm\\:ss");
                    else
                        part_BKMediaPlayer.part_PositionText.Text = TimeSpan.FromSeconds(value).ToString("mm\\:ss");
                }
            }

        }

        public double PositionInSeconds
        {
            get { return (double)GetValue(PositionInSecondsProperty); }
            set { SetValue(PositionInSecondsProperty, value); }
        }
        #endregion

        #region DependencyProperty ScrubbingEnabled
        public static readonly DependencyProperty ScrubbingEnabledProperty = DependencyProperty.Register("ScrubbingEnabled",
            typeof(bool),
            typeof(BKMediaElement), new PropertyMetadata(true));

        public bool ScrubbingEnabled
        {
            get { return (bool)GetValue(ScrubbingEnabledProperty); }
            set { SetValue(ScrubbingEnabledProperty, value); }
        }
        #endregion

        #region DependencyProperty Source
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source",
            typeof(Uri),
            typeof(BKMediaElement), 
            new FrameworkPropertyMetadata(default(Uri), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSourcePropertyChanged));

        private static void OnSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement part_BKMediaPlayer = d as BKMediaElement;
            if (part_BKMediaPlayer != null)
            {
                // reset all playback attributes to default
                part_BKMediaPlayer.IsPlaying = false;
                // Clearing IsPlaying just before this ran Pause, which set paused, so this write
                // seeks the old media to its start when the parts exist.
                part_BKMediaPlayer.PositionInSeconds = 0;

                Uri value = (Uri)e.NewValue;
                if (value != default(Uri))
                {
                    part_BKMediaPlayer.AssignSourceToMediaElement();
                    // Setting a null Source had removed the handlers, so a change from null to a
                    // URI attaches them again.
                    if(e.OldValue == null)
                    {
                        part_BKMediaPlayer.RemoveEventHandlers();
                        part_BKMediaPlayer.AddEventHandlers();
                    }
                }
                else
                {
                    // A null Source stops and empties the inner MediaElement and detaches every
                    // part handler. They return when a non-null Source follows, on template
                    // application, or on a later Loaded.
                    part_BKMediaPlayer.ReleaseSourceFromMediaElement();
                    part_BKMediaPlayer.RemoveEventHandlers();
                }
            }
        }

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        #endregion

        #region DependencyProperty Volume
        /// <summary>
        /// Defaults to 0.5. The mouse wheel keeps it between 0 and 1 in steps of 0.05; other
        /// writers are not limited here.
        /// </summary>
        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(double), typeof(BKMediaElement), 
                new PropertyMetadata(default(double)+0.5, OnVolumePropertyChanged));

        private static void OnVolumePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement part_BKMediaPlayer = d as BKMediaElement;
            if (part_BKMediaPlayer != null)
            {
                double value = (double)e.NewValue;
                // if we change the volume, we unmute the volume
                if(value > 0 && part_BKMediaPlayer.IsMuted)
                {
                    // Unmuting runs OnIsMutedPropertyChanged, which recomputes VolumeRange, so
                    // both branches end with a current level. For example, muted at 0.2 and raised
                    // to 0.25 gives IsMuted false and VolumeRange 1.
                    part_BKMediaPlayer.IsMuted = false;
                }
                else
                {
                    // A zero volume while muted leaves the control muted, with VolumeRange 0.
                    part_BKMediaPlayer.UpdateVolumeRange();
                }
            } 
        }

        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }
        #endregion

        #region DependencyProperty VolumeRange (internal)
        /// <summary>
        /// A level from 0 to 3 set by UpdateVolumeRange. The default of 2 matches the default
        /// volume of 0.5.
        /// </summary>
        internal static readonly DependencyProperty VolumeRangeProperty = DependencyProperty.Register("VolumeRange",
            typeof(int), 
            typeof(BKMediaElement), new PropertyMetadata(2));

        internal int VolumeRange
        {
            get { return (int)GetValue(VolumeRangeProperty); }
            set { SetValue(VolumeRangeProperty, value); }
        }
        #endregion

        #region DependencyProperty Loop
        /// <summary>
        /// Read by UpdateMediaProgress when the position reaches the end: true restarts from 0,
        /// false stops.
        /// </summary>
        public static readonly DependencyProperty LoopProperty = DependencyProperty.Register("Loop", typeof(bool),
            typeof(BKMediaElement), new PropertyMetadata(false));

        public bool Loop
        {
            get { return (bool)GetValue(LoopProperty); }
            set { SetValue(LoopProperty, value); }
        }
        #endregion

        #region DependencyProperty IsPlaying

        /// <summary>
        /// Setting this starts or stops playback: the callback calls Play or Pause, and those
        /// methods write IsPlaying themselves. A write that leaves the value unchanged raises no
        /// callback.
        /// </summary>
        public static readonly DependencyProperty IsPlayingProperty =
            DependencyProperty.Register("IsPlaying", typeof(bool), typeof(BKMediaElement), new PropertyMetadata(false, OnIsPlayingPropertyChanged));

        private static void OnIsPlayingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement part_BKMediaPlayer = (BKMediaElement)d;
            bool value = (bool)e.NewValue;
            if (part_BKMediaPlayer != null)
            {
                if (value)
                {
                    part_BKMediaPlayer.Play();
                }
                else
                {
                    part_BKMediaPlayer.Pause();
                }
            }  
        }

        public bool IsPlaying
        {
            get { return (bool)GetValue(IsPlayingProperty); }
            set { SetValue(IsPlayingProperty, value); }  
        }

        #endregion

        #region DependencyProperty Mode

        /// <summary>
        /// Defaults to Audio. The overlay button switches it to Video and the close button to
        /// VideoThumbnail, and Part_MediaElement_Loaded reads it to decide whether to start
        /// playing.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register("Mode", typeof(BKMediaElementMode), typeof(BKMediaElement), new PropertyMetadata(BKMediaElementMode.Audio, OnModePropertyChanged));

        private static void OnModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement part_MediaElement = d as BKMediaElement;

            if (part_MediaElement != null)
            {
                // Stopping comes first so that paused is set and the zero position actually seeks.
                // A mode change while stopped leaves the position as it is.
                if (part_MediaElement.IsPlaying)
                {
                    part_MediaElement.IsPlaying = false;
                    part_MediaElement.PositionInSeconds = 0;
                }
            }
        }

        public BKMediaElementMode Mode
        {
            get { return (BKMediaElementMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }
        #endregion

        #region DependencyProperty Rotate
        /// <summary>
        /// Set by the RotationAngle callback.
        /// </summary>
        public static readonly DependencyProperty RotateProperty = DependencyProperty.Register("Rotate", typeof(bool),
            typeof(BKMediaElement), new PropertyMetadata(false));

        public bool Rotate
        {
            get { return (bool)GetValue(RotateProperty); }
            set { SetValue(RotateProperty, value); }
        }
        #endregion

        #region DependencyProperty RotationAngle
        public static readonly DependencyProperty RotationAngleProperty = DependencyProperty.Register("RotationAngle",
            typeof(double),
            typeof(BKMediaElement),
            new PropertyMetadata(default(double), OnRotationAngleChanged));

        private static void OnRotationAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMediaElement mediaElement = d as BKMediaElement;
            if (mediaElement != null)
            {
                double rotationAngle = (double)e.NewValue;

                // For example, 90 gives true and 0 gives false. A direct write to Rotate lasts
                // only until the angle changes again.
                mediaElement.Rotate = (rotationAngle == 0) ? false : true;
            } 
        }

        public double RotationAngle
        {
            get { return (double)GetValue(RotationAngleProperty); }
            set { SetValue(RotationAngleProperty, value); }
        }
        #endregion

        #region DependencyProperty ShowTransportControlsOnVideo
        /// <summary>
        /// Defaults to false; this class never reads it.
        /// </summary>
        public static readonly DependencyProperty ShowTransportControlsOnVideoProperty =
            DependencyProperty.Register("ShowTransportControlsOnVideo", 
            typeof(bool), 
            typeof(BKMediaElement), new PropertyMetadata(false));

        public bool ShowTransportControlsOnVideo
        {
            get { return (bool)GetValue(ShowTransportControlsOnVideoProperty); }
            set { SetValue(ShowTransportControlsOnVideoProperty, value); }
        }

        #endregion



        /// <summary>
        /// The first Loaded only sets the flag and leaves wiring to OnApplyTemplate. Each later
        /// Loaded follows an Unloaded that released the source and removed the handlers, so it
        /// restores both and restarts the timer if IsPlaying is still true. The media itself stays
        /// paused by AssignSourceToMediaElement.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (pastInitialLoad)
            {
                RemoveEventHandlers();
                AddEventHandlers();
                AssignSourceToMediaElement();
                if (IsPlaying)
                {
                    // Removing before adding keeps a single Timer_Tick subscription even if one is
                    // still attached.
                    timer.Elapsed -= Timer_Tick;
                    timer.Elapsed += Timer_Tick;
                    timer.Start();
                }
            }
            else
            {
                pastInitialLoad = true;
            }
        }

        /// <summary>
        /// Stops the timer and releases the media but leaves IsPlaying unchanged; OnLoaded checks
        /// it to restart the timer.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            timer.Elapsed -= Timer_Tick;
            ReleaseSourceFromMediaElement();
            RemoveEventHandlers();
        }

        /// <summary>
        /// Turns the inner MediaElement's MediaEnded into this control's own bubbling MediaEnded.
        /// These are separate routed events, so raising this one does not re-enter the handler.
        /// </summary>
        private void OnMediaEnded(object sender, RoutedEventArgs e)
        {
            this.RaiseEvent(new RoutedEventArgs(MediaEndedEvent, this));
        }

        /// <summary>
        /// Acts only while the volume slider is visible. Any positive delta is one step up and
        /// anything else one step down, limited to [0, 1]: 0.97 up gives 1, 0.03 down gives 0, and
        /// 0.5 up gives 0.55.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (part_VolumeSlider != null && part_VolumeSlider.IsVisible)
            {
                if (e.Delta > 0)
                {
                    if (Volume <= 0.95)
                        Volume += 0.05;
                    else
                        Volume = 1;
                }
                else
                {
                    if (Volume >= 0.05)
                        Volume -= 0.05;
                    else
                        Volume = 0;
                }
            }
        }

        /// <summary>
        /// While playing, the media is stopped, rewound and restarted, because a position write
        /// seeks only while paused. When already stopped, the write alone seeks to 0.
        /// </summary>
        private void Part_RewindButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsLoaded && part_MediaElement != null && Source != default)
            {
                if (IsPlaying)
                {
                    IsPlaying = false;
                    PositionInSeconds = 0;
                    IsPlaying = true;
                }
                else
                {
                    PositionInSeconds = 0;
                }
            }
        }

        /// <summary>
        /// Switches to full video; OnModePropertyChanged stops and rewinds if something was
        /// playing.
        /// </summary>
        private void Part_Overlay_Click(object sender, RoutedEventArgs e)
        {
            Mode = BKMediaElementMode.Video;
        }

        /// <summary>
        /// Switches back to thumbnail mode, with the same stop and rewind when playing.
        /// </summary>
        private void Part_CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Mode = BKMediaElementMode.VideoThumbnail;
        }

        /// <summary>
        /// Pausing stops the timer, so PositionInSeconds is no longer copied from the media while
        /// the button is down. The flag records whether release should resume playback.
        /// </summary>
        private void Part_Slider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsLoaded && part_MediaElement != null && Source != default)
            {
                if (IsPlaying)
                {
                    continueOnSliderMouseUp = true;
                    Pause();
                }
                else
                {
                    continueOnSliderMouseUp = false;
                }
            }
        }

        /// <summary>
        /// Play sets IsPlaying back to true and restarts the timer.
        /// </summary>
        private void Part_Slider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (IsLoaded && part_MediaElement != null && Source != default)
            {
                if (continueOnSliderMouseUp)
                {
                    continueOnSliderMouseUp = false;
                    Play();
                }
            }
        }

        /// <summary>
        /// While playing, paused is false, so writing PositionInSeconds alone would not seek. The
        /// media position is therefore set directly from the slider value, and the property then
        /// follows it.
        /// </summary>
        private void Part_Slider_PreviewTrackMouseDown(object sender, RoutedEventArgs e)
        {
            if (IsLoaded && part_MediaElement != null && Source != default)
            {
                if (IsPlaying)
                {
                    part_MediaElement.Position = TimeSpan.FromSeconds(part_Slider.Value);
                    PositionInSeconds = part_Slider.Value;
                }
                else
                {

                }
            }
        }

        private void Part_Slider_PreviewTrackMouseUp(object sender, RoutedEventArgs e)
        {
            if (IsLoaded && part_MediaElement != null && Source != default)
            {

            }
        }

        /// <summary>
        /// A positive volume slider value clears IsMuted; a zero value, or a state that is not
        /// muted, changes nothing.
        /// </summary>
        private void Part_VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (part_VolumeSlider != null && part_VolumeSlider.Value > 0)
                if (IsMuted)
                    IsMuted = false;
                else
                    return;
            else
                return;
        }


        /// <summary>
        /// Does nothing until the media reports a duration. It picks the timer interval from the
        /// duration's minutes component (over 5 gives 1000 ms, over 1 gives 250 ms, otherwise 100
        /// ms), sets the slider range and fills both time labels. For example, 3 min 20 s gives 250
        /// ms, slider Maximum 200 and duration text 03:20.
        /// </summary>
        private void Part_MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (IsLoaded && part_MediaElement != null && part_MediaElement.NaturalDuration.HasTimeSpan)
            {
                if (part_MediaElement.NaturalDuration.TimeSpan.Minutes > 5)
                    timer.Interval = 1000.0;  
                else if (part_MediaElement.NaturalDuration.TimeSpan.Minutes > 1)
                    timer.Interval = 250.0; 
                else
                    timer.Interval = 100.0;

                if (part_Slider != null) part_Slider.Maximum = part_MediaElement.NaturalDuration.TimeSpan.TotalSeconds;

                // Uses the same hours rule as the PositionInSeconds callback, so both labels share
                // one format.
                if (part_PositionText != null && part_MediaElement != null)
                {
                    if (part_MediaElement.NaturalDuration.TimeSpan.Hours > 0)
                        part_PositionText.Text = TimeSpan.FromSeconds(PositionInSeconds).ToString("hh\\:mm\\:ss");
                    else
                        part_PositionText.Text = TimeSpan.FromSeconds(PositionInSeconds).ToString("mm\\:ss");
                }
                    
                if(part_NaturalDurationText != null)
                    if (part_MediaElement.NaturalDuration.TimeSpan.Hours > 0)
                        part_NaturalDurationText.Text = part_MediaElement.NaturalDuration.TimeSpan.ToString("hh\\:mm\\:ss");
                    else
                        part_NaturalDurationText.Text = part_MediaElement.NaturalDuration.TimeSpan.ToString("mm\\:ss");
            }
        }

        /// <summary>
        /// Manual lets this code drive the inner element through Play, Pause and Stop.
        /// </summary>
        private void Part_MediaElement_Loaded(object sender, RoutedEventArgs e)
        {
            part_MediaElement.LoadedBehavior = MediaState.Manual;
            // Video mode starts through IsPlaying so that the timer runs too.
            if (Mode == BKMediaElementMode.Video)
            {
                IsPlaying = true;
            }
            // Thumbnail and audio modes call Play and then Pause at once, which opens the media
            // without leaving it running.
            if (Mode == BKMediaElementMode.VideoThumbnail)
            {
                part_MediaElement.Play();
                part_MediaElement.Pause();
            }
            if (Mode == BKMediaElementMode.Audio)
            {
                part_MediaElement.Play();
                part_MediaElement.Pause();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, and dependency properties
        /// may be touched only on the UI thread, so the update is queued to the dispatcher.
        /// </summary>
        private void Timer_Tick(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!jumpOverTimeTickOnce)
                    UpdateMediaProgress();
            }));
        }

        /// <summary>
        /// A tick queued before Pause stopped the timer can still run afterwards, which is why
        /// IsPlaying is checked first.
        /// </summary>
        private void UpdateMediaProgress()
        {
            // Note 0: timer will stop on Pause().
            if (!IsPlaying)
                return;

            if (part_Slider != null)
            {
                // Paused is false during playback, so this write only refreshes the position text
                // and does not seek.
                PositionInSeconds = part_MediaElement.Position.TotalSeconds;
            }

            // Reaching or passing the known duration ends the clip, which then either restarts or
            // stops.
            if (part_MediaElement != null && part_MediaElement.NaturalDuration.HasTimeSpan && part_MediaElement.Position.TotalSeconds >= part_MediaElement.NaturalDuration.TimeSpan.TotalSeconds)
            {
                if (Loop)
                {
                    // IsPlaying goes false first so that paused is set and the zero write seeks to
                    // the start. Setting it true then calls Play, which restarts the timer.
                    IsPlaying = false;
                    PositionInSeconds = 0;
                    IsPlaying = true;
                }
                else
                {
                    // The position stays at the end; a later Play rewinds to 0 because it checks
                    // for this case.
                    IsPlaying = false;
                }
            }

            
        }



        /// <summary>
        /// Bubbling event raised by OnMediaEnded when the inner media finishes.
        /// </summary>
        public static readonly RoutedEvent MediaEndedEvent = EventManager.RegisterRoutedEvent("MediaEnded", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(BKMediaElement));

        public event RoutedEventHandler MediaEnded
        {
            add { this.AddHandler(MediaEndedEvent, value); }
            remove { this.RemoveHandler(MediaEndedEvent, value); }
        }


        static BKMediaElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMediaElement), new FrameworkPropertyMetadata(typeof(BKMediaElement)));
        }

        /// <summary>
        /// Whatever the inner element holds is released before the new Source is assigned. Play
        /// followed by Pause then opens the new media without leaving it running. A null Source
        /// leaves the inner element empty.
        /// </summary>
        private void AssignSourceToMediaElement()
        {
            if(part_MediaElement != null)
            {
                if(part_MediaElement.Source != null)
                {
                    ReleaseSourceFromMediaElement();
                }
                if (Source != default)
                {
                    part_MediaElement.Source = Source;
                    part_MediaElement.Play();
                    part_MediaElement.Pause();
                }
            }
        }

        /// <summary>
        /// Stop comes before clearing Source so the inner element is halted before it drops the
        /// media.
        /// </summary>
        private void ReleaseSourceFromMediaElement()
        {
            if(part_MediaElement != null)
            {
                part_MediaElement.Stop();
                part_MediaElement.Source = null;
            }
        }

        /// <summary>
        /// Does nothing unless the control is loaded, the media part exists and Source is set.
        /// </summary>
        private void Play()
        {
            double bufferedPosition = 0;
            if (IsLoaded && part_MediaElement != null && Source != default)
            {
                // At or past the end, the position is reset while paused is still true, so the
                // write seeks to 0. For example, a 200 s clip sitting at 200 s starts again from
                // 0.
                if (part_MediaElement.NaturalDuration.HasTimeSpan
                    && part_MediaElement.Position.TotalSeconds >= part_MediaElement.NaturalDuration.TimeSpan.TotalSeconds)
                    PositionInSeconds = 0;

                 bufferedPosition = PositionInSeconds;

                part_MediaElement.Play();

                // Writes back the position captured before starting once the dispatcher runs it.
                // Paused is false by then, so any callback this causes only refreshes the text.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    PositionInSeconds = bufferedPosition;
                }));

                // Reached from the IsPlaying callback, this write changes nothing. Reached from
                // the slider mouse-up, it flips IsPlaying, and that callback runs Play once more
                // before this call finishes.
                IsPlaying = true;
                paused = false;
                

                timer.AutoReset = true;
                timer.Enabled = true;
                // Removing before adding keeps exactly one Timer_Tick subscription across such
                // re-entrant calls.
                timer.Elapsed -= Timer_Tick;
                timer.Elapsed += Timer_Tick;
                timer.Start();
            }
        }

        /// <summary>
        /// The timer stops and paused is set even without media, but IsPlaying is cleared only when
        /// the media part and Source exist.
        /// </summary>
        private void Pause()
        {
            timer.Stop();
            timer.Elapsed -= Timer_Tick;
            paused = true;
            if (IsLoaded && part_MediaElement != null && Source != default)
            {
                part_MediaElement.Pause();
                // Reached from the slider press, this flips IsPlaying, and that callback runs
                // Pause a second time, repeating the same steps.
                IsPlaying = false;
            }
        }


        /// <summary>
        /// Maps mute and volume to levels: muted or 0 gives 0, below 0.33 gives 1, below 0.66 gives
        /// 2, and anything else gives 3. For example, 0.1 gives 1, 0.5 gives 2 and 0.7 gives 3.
        /// </summary>
        private void UpdateVolumeRange()
        {
            if (IsMuted)
                VolumeRange = 0;
            else if (Volume == 0)
                VolumeRange = 0;
            else if (Volume < 0.33)
                VolumeRange = 1;
            else if (Volume < 0.66)
                VolumeRange = 2;
            else
                VolumeRange = 3;
        }
    }
}
