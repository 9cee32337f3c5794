using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarSplitButton

    /// <summary>
    /// A ComboBox styled as a split button: the main part runs Command and then either raises Click
    /// or advances the selection, depending on ButtonMode.
    /// </summary>
    public class BKToolBarSplitButton : ComboBox
    {
        public BKToolBarSplitButton()
        {
            // Registered with handledEventsToo set to true, because the ComboBox and its items
            // mark the mouse-up as handled and a normal handler would never see item clicks.
            this.AddHandler(MouseLeftButtonUpEvent, new RoutedEventHandler(this.OnComboBoxItemClicked), true);
        }


        /// <summary>
        /// Points the default style key at this type so the theme style for the split button is
        /// used instead of the plain ComboBox style.
        /// </summary>
        static BKToolBarSplitButton()
        {
            // This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarSplitButton), new FrameworkPropertyMetadata(typeof(BKToolBarSplitButton)));
 
        }

      
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Look for an ActionButton template part, and if there is one, register for the Click event.
            part_Button = this.GetTemplateChild("PART_Button") as Button;
            // A template without PART_Button is accepted; the main-button behaviour is simply
            // absent then.
            if (part_Button != null)
            {
                // A weak subscription, so the template button does not keep this control alive
                // through its Click event.
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(part_Button, "Click", new EventHandler<RoutedEventArgs>(Part_Button_Click));
            }          
        }


        private Button part_Button; 

        #region Event handling

        private void ActionButtonCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Runs for every left mouse-up inside the control, including clicks on the ComboBox body,
        /// so it first walks up the visual tree to find out what was clicked.
        /// </summary>
        private void OnComboBoxItemClicked(object sender, RoutedEventArgs e)
        {
            DependencyObject container = (DependencyObject)e.OriginalSource;

            // The walk stops at the nearest ComboBoxItem or ComboBox, whichever comes first, or at
            // the root, where it yields null.
            while ((container != null) &&
                    !(container is ComboBoxItem) &&
                    !(container is ComboBox))
            {
                container = VisualTreeHelper.GetParent(container);
            }

            if (container == null || container is ComboBox)
            {
                // There is no container.
                // or the event originated in the area occupied by the ComboBox.
                // Just ignore it.
                // This has to do with the fact that WPF does not have a concept of a "Read-only" ComboBox.
                // However do not break here, as this is an expected scenario.
            }
            else
            {
                // A ComboBoxItem was clicked on.
                // Now, see whether a Command is attached, and if it is,
                // then execute that Command.
                // This is so because the Command property is made available on the ComboBox only...
                DependencyObject item = container;

                if (item != null)
                {
                    // Choosing an item runs the same Command and CommandParameter as the main
                    // button; the chosen item itself is not passed.
                    if (this.Command != null)
                    {
                        // Figure out whether this is a RoutedCommand or a normal ICommand
                        if (this.Command.CanExecute(this.CommandParameter))
                        {
                            this.Command.Execute(this.CommandParameter);
                        }
                        else
                        {
                            // When CanExecute fails, a RoutedUICommand gets a second try routed
                            // through the main window, since routed commands depend on where they
                            // are raised.
                            RoutedUICommand rc = this.Command as RoutedUICommand;
                            // If Application.Current or its MainWindow is null at this point, this
                            // line throws.
                            if (rc != null)
                                if (rc.CanExecute(this.CommandParameter, System.Windows.Application.Current.MainWindow))
                                    rc.Execute(this.CommandParameter, System.Windows.Application.Current.MainWindow);
                        }                                
                    }
                }
            }
        }

        /// <summary>
        /// The Command runs first, whatever the mode, and only after that does the mode decide
        /// between Click and stepping through the items.
        /// </summary>
        private void Part_Button_Click(object sender, RoutedEventArgs e)
        {
            // Execute the command, if specified.
            if (this.Command != null)
            {
                // A RoutedCommand is raised with this control as target, so command bindings on
                // the control and its ancestors can handle it.
                RoutedCommand command = Command as RoutedCommand;

                if (command != null)
                {
                    if (command.CanExecute(this.CommandParameter, this))
                        command.Execute(this.CommandParameter, this);
                }
                else if (Command.CanExecute(CommandParameter))
                    Command.Execute(CommandParameter);
            }

            // We could either be in the 'Action' mode, in which case we would invoke the Click event..            
            if (ButtonMode == BKSplitButtonMode.Action)
            {
                this.RaiseEvent(new RoutedEventArgs(ClickEvent, this));
            }
            // ...Or if we are in the "PopUp" mode the click of the button would signify a request to show the next item in the popup
            //    which would just involve changing the SelectedIndex
            else
            {
                // Steps the selection forward and wraps around. With 3 items the order is 0, 1, 2,
                // 0. When nothing is selected (index -1) the first step selects 0.
                if (this.Items != null && this.Items.Count > 0)
                {
                    if (this.SelectedIndex < (this.Items.Count - (1)))
                        this.SelectedIndex++;
                    else
                        this.SelectedIndex = 0;
                }

            }
        }        
        
        #endregion
        #region Dependency/Routed properties
        public BKSplitButtonMode ButtonMode
        {
            get { return (BKSplitButtonMode)GetValue(ButtonModeProperty); }
            set { SetValue(ButtonModeProperty, value); }
        }

        /// <summary>
        /// The default is Action, so a click raises Click unless the mode is set otherwise.
        /// </summary>
        public static readonly DependencyProperty ButtonModeProperty =
            DependencyProperty.Register("ButtonMode",
                                         typeof(BKSplitButtonMode),
                                         typeof(BKToolBarSplitButton),
                                         new PropertyMetadata(BKSplitButtonMode.Action));

        // And any specific events that we want to expose
        public event RoutedEventHandler Click
        {
            add
            {
                this.AddHandler(ClickEvent, value);
            }
            remove
            {
                this.RemoveHandler(ClickEvent, value);
            }
        }
        

        /// <summary>
        /// Uses the Direct strategy, so only handlers on this control receive Click; it does not
        /// bubble up to parents.
        /// </summary>
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(BKToolBarSplitButton));

        public Brush MouseOverBorderBrush
        {
            get { return (Brush)GetValue(MouseOverBorderBrushProperty); }
            set { SetValue(MouseOverBorderBrushProperty, value); }
        }

        public static readonly DependencyProperty MouseOverBorderBrushProperty =
            DependencyProperty.Register("MouseOverBorderBrush", typeof(Brush), typeof(BKToolBarSplitButton), new PropertyMetadata(null));

        public Brush MouseOverBackground
        {
            get { return (Brush)GetValue(MouseOverBackgroundProperty); }
            set { SetValue(MouseOverBackgroundProperty, value); }
        }

        public static readonly DependencyProperty MouseOverBackgroundProperty =
            DependencyProperty.Register("MouseOverBackground", typeof(Brush), typeof(BKToolBarSplitButton), new PropertyMetadata(null));

        public Brush DropDownButtonToggledBackground
        {
            get { return (Brush)GetValue(DropDownButtonToggledBackgroundProperty); }
            set { SetValue(DropDownButtonToggledBackgroundProperty, value); }
        }

        public static readonly DependencyProperty DropDownButtonToggledBackgroundProperty =
            DependencyProperty.Register("DropDownButtonToggledBackground", typeof(Brush), typeof(BKToolBarSplitButton), new PropertyMetadata(null));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(BKToolBarSplitButton), new PropertyMetadata(null));

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(BKToolBarSplitButton), new PropertyMetadata(null));


        public IInputElement CommandTarget
        {
            get { return (IInputElement)GetValue(CommandTargetProperty); }
            set { SetValue(CommandTargetProperty, value); }
        }

        public static readonly DependencyProperty CommandTargetProperty =
            DependencyProperty.Register("CommandTarget", typeof(IInputElement), typeof(BKToolBarSplitButton), new PropertyMetadata(null));


        /// <summary>
        /// Gets or sets if this toolbar button is inverted
        /// </summary>
        public bool IsInverted
        {
            get { return (bool)GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }

        public static readonly DependencyProperty IsInvertedProperty =
            DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKToolBarSplitButton), new PropertyMetadata(false));

        /// <summary>
        /// The button is shown only when it is both a favourite and visible in context. Changes
        /// made before the control is loaded leave Visibility untouched.
        /// </summary>
        private static void OnIsFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var m = (bool)e.NewValue;
            var target = d as BKToolBarSplitButton;

                if (target != null && target.IsLoaded)
                {
                    target.Visibility = m && target.IsVisibleInContext ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
           
        }

        /// <summary>
        /// Gets or sets if this toolbar button is marked as favorite
        /// </summary>
        public bool IsFavorite
        {
            get { return (bool)GetValue(IsFavoriteProperty); }
            set { SetValue(IsFavoriteProperty, value); }
        }

        /// <summary>
        /// Defaults to true and binds two-way by default, so a bound source gets updated when the
        /// value changes here.
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty =
            DependencyProperty.Register(	"IsFavorite",
											typeof(bool),
											typeof(BKToolBarSplitButton),
											new FrameworkPropertyMetadata(	true,
																			FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
																			new PropertyChangedCallback(OnIsFavoritePropertyChanged)));

        /// <summary>
        /// The mirror of the favourite callback: the combined rule is recomputed whichever of the
        /// two flags changes.
        /// </summary>
        private static void IsVisibleInContextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var m = (bool)e.NewValue;

            var target = d as BKToolBarSplitButton;

            if (target != null && target.IsLoaded)
            {
                    target.Visibility = m && target.IsFavorite ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Gets or sets if this toolbar button is visible within current context
        /// </summary>
        public bool IsVisibleInContext
        {
            get { return (bool)GetValue(IsVisibleInContextProperty); }
            set { SetValue(IsVisibleInContextProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleInContextProperty =
            DependencyProperty.Register("IsVisibleInContext",
											typeof(bool),
											typeof(BKToolBarSplitButton),
											new FrameworkPropertyMetadata(	true,
																			FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
																			new PropertyChangedCallback(IsVisibleInContextPropertyChanged)));

        #endregion

    }
    #endregion
}
