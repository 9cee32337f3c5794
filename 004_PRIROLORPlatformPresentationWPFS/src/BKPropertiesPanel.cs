/*
 * Hosts a property-editing side panel whose template supplies a title, a search box and mode
 * toggles, and whose descendant group expanders can be limited to one open at a time. After the
 * template is applied, Search events reaching the panel are re-raised as a bubbling
 * FilterProperties event, and checking the search toggle moves keyboard focus into the search box.
 * On each load the panel collects its BKPropertyGroupExpander descendants and watches their
 * IsExpanded values. In auto-collapse mode, opening one expander collapses the others. On unload
 * the watches are removed. When the panel's visibility changes or keyboard focus leaves it, the
 * description headline and body bindings are cleared if AutoBindDescription is set, and collapsing
 * the panel ends favorites edit mode.
 */
using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Expander = System.Windows.Controls.Expander;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// A docked side panel for editing a selection of properties.
    /// </summary>
    public class BKPropertiesPanel : BKPanelBase
    {
        #region Private fields

        /// <summary>
        /// Template parts are fetched in OnApplyTemplate with an as-cast, so each one stays null
        /// when the template lacks that part or gives it another type.
        /// </summary>
        private BKAutomatableTextBlock part_Title;

        /// <summary>
        /// Its presence decides whether OnApplyTemplate wires the search and search-toggle
        /// handlers, and it is the focus target when the search toggle is checked.
        /// </summary>
        private BKSearchTextBox       part_SearchBox;

        private ToggleButton          part_ModeToggleButton;

        /// <summary>
        /// Its Checked event is watched through the weak event manager, so this subscription alone
        /// holds no strong reference from the button to the panel.
        /// </summary>
        private ToggleButton          part_SearchToggleButton;

        private ToggleButton          part_FavoritesToggleButton;

        /// <summary>
        /// Group expanders found under the panel at the last load. It is null until the first load
        /// and is kept after unload, when only the IsExpanded watches are removed.
        /// </summary>
        private List<BKPropertyGroupExpander> expanders;

        #endregion

        #region DependencyProperty definitions

        /// <summary>
        /// With the default of true, the description bindings are cleared on every visibility
        /// change and whenever focus leaves the panel.
        /// </summary>
        public static readonly DependencyProperty AutoBindDescriptionProperty     = DependencyProperty.Register("AutoBindDescription", typeof(bool), typeof(BKPropertiesPanel), new PropertyMetadata(true));

        public static readonly DependencyProperty CustomHeaderContentProperty     = DependencyProperty.Register("CustomHeaderContent", typeof(object), typeof(BKPropertiesPanel), new PropertyMetadata(null));

        /// <summary>
        /// After ClearDescriptionBinding removes a binding, the value falls back to this empty
        /// default unless a style supplies one.
        /// </summary>
        public static readonly DependencyProperty DescriptionBodyProperty         = DependencyProperty.Register("DescriptionBody", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty DescriptionHeadlineProperty     = DependencyProperty.Register("DescriptionHeadline", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Binds two-way by default, so a binding written without a Mode also sends height changes
        /// back to its source. The default height is 120.
        /// </summary>
        public static readonly DependencyProperty DescriptionPanelHeightProperty  = DependencyProperty.Register("DescriptionPanelHeight", typeof(double), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(120d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DescriptionTitleProperty        = DependencyProperty.Register("DescriptionTitle", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata("Description"));

        /// <summary>
        /// The default delay is 500 milliseconds: a TimeSpan of 0 days, 0 hours, 0 minutes, 0
        /// seconds and 500 milliseconds.
        /// </summary>
        public static readonly DependencyProperty FilterEventTimeDelayProperty   = DependencyProperty.Register("FilterEventTimeDelay", typeof(Duration), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(new Duration(new TimeSpan(0, 0, 0, 0, 500))));

        public static readonly DependencyProperty FilterModeProperty              = DependencyProperty.Register("FilterMode", typeof(BKTextBoxSearchMode), typeof(BKPropertiesPanel), new PropertyMetadata(BKTextBoxSearchMode.Instant));

        public static readonly DependencyProperty FilterStringProperty            = DependencyProperty.Register("FilterString", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty HasDescriptionPanelProperty     = DependencyProperty.Register("HasDescriptionPanel", typeof(bool), typeof(BKPropertiesPanel), new PropertyMetadata(true));

        public static readonly DependencyProperty HasFavoritesModeProperty        = DependencyProperty.Register("HasFavoritesMode", typeof(bool), typeof(BKPropertiesPanel), new PropertyMetadata(false));

        public static readonly DependencyProperty HasFilterModeProperty           = DependencyProperty.Register("HasFilterMode", typeof(bool), typeof(BKPropertiesPanel), new PropertyMetadata(true));

        public static readonly DependencyProperty HasIconModeProperty             = DependencyProperty.Register("HasIconMode", typeof(bool), typeof(BKPropertiesPanel), new PropertyMetadata(true));

        public static readonly DependencyProperty HorizontalExpandingDirectionProperty = DependencyProperty.Register("HorizontalExpandingDirection", typeof(BKHorizontalExpandingDirection), typeof(BKPropertiesPanel), new PropertyMetadata(BKHorizontalExpandingDirection.Left));

        /// <summary>
        /// Binds two-way by default. Within this class it is read only in OnChildIsExpandedChanged,
        /// so the one-open rule is applied when an expander opens or when the panel loads.
        /// </summary>
        public static readonly DependencyProperty IsInAutoCollapseModeProperty    = DependencyProperty.Register("IsInAutoCollapseMode", typeof(bool), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsInAutoCollapseModeChanged));

        /// <summary>
        /// OnPropertyChanged resets this to false whenever the panel collapses.
        /// </summary>
        public static readonly DependencyProperty IsInFavoritesEditModeProperty    = DependencyProperty.Register("IsInFavoritesEditMode", typeof(bool), typeof(BKPropertiesPanel), new PropertyMetadata(false));

        public static readonly DependencyProperty ToolTipDescriptionFavoritesButtonProperty = DependencyProperty.Register("ToolTipDescriptionFavoritesButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipDisabledReasonFavoritesButtonProperty = DependencyProperty.Register("ToolTipDisabledReasonFavoritesButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipHeaderFavoritesButtonProperty  = DependencyProperty.Register("ToolTipHeaderFavoritesButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipDescriptionIconModeButtonProperty = DependencyProperty.Register("ToolTipDescriptionIconModeButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipDisabledReasonIconModeButtonProperty = DependencyProperty.Register("ToolTipDisabledReasonIconModeButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipHeaderIconModeButtonProperty     = DependencyProperty.Register("ToolTipHeaderIconModeButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipDescriptionSearchButtonProperty   = DependencyProperty.Register("ToolTipDescriptionSearchButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipDisabledReasonSearchButtonProperty = DependencyProperty.Register("ToolTipDisabledReasonSearchButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ToolTipHeaderSearchButtonProperty        = DependencyProperty.Register("ToolTipHeaderSearchButton", typeof(string), typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(""));

        #endregion

        #region Routed Events

        /// <summary>
        /// Bubbling, so any ancestor can handle the filter request. It carries plain
        /// RoutedEventArgs with no search text and is raised only by OnSearch.
        /// </summary>
        public static readonly RoutedEvent FilterPropertiesEvent = EventManager.RegisterRoutedEvent("FilterProperties", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPropertiesPanel));

        #endregion

        #region Constructors

        public BKPropertiesPanel()
            : base()
        {
            // The panel itself is passed as the Expander event source, which the manager's type
            // argument requires it to be. The event is named by string.
            WeakEventManager<Expander, KeyboardFocusChangedEventArgs>.AddHandler(this, "LostKeyboardFocus", BKPropertiesPanel_LostKeyboardFocus);
            // Loaded and Unloaded can each occur several times in a control's life, so expander
            // watches are added and removed per load rather than once here.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Runs for every dependency property change on the panel, so each branch first tests
        /// e.Property. The base call comes last and runs for all properties.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // IsVisible changes in both directions reach here, so the description bindings are
            // dropped both when the panel is hidden and when it is shown again.
            if (e.Property == IsVisibleProperty)
            {
                if (AutoBindDescription)
                    ClearDescriptionBinding();
            }

            // Collapsing the panel leaves favorites edit mode. Expanding it again does not turn
            // the mode back on.
            if (e.Property == IsExpandedProperty)
            {
                if (!IsExpanded)
                    IsInFavoritesEditMode = false;
            }

            base.OnPropertyChanged(e);
        }

        static BKPropertiesPanel()
        {
            // Makes the theme style keyed by this type the default style, in place of the base
            // panel's style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertiesPanel), new FrameworkPropertyMetadata(typeof(BKPropertiesPanel)));
        }

        #endregion

        #region Overrides.

        /// <summary>
        /// This can run again when the template is replaced, and the part fields are then
        /// overwritten with the new template's elements.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            part_Title                = GetTemplateChild("PART_Title") as BKAutomatableTextBlock;
            part_SearchBox            = GetTemplateChild("PART_SearchBox") as BKSearchTextBox;
            part_ModeToggleButton     = GetTemplateChild("PART_ToggleIconMode") as ToggleButton;
            part_SearchToggleButton   = GetTemplateChild("PART_ToggleSearch") as ToggleButton;
            part_FavoritesToggleButton = GetTemplateChild("PART_ToggleFavorites") as ToggleButton;

            // All search wiring is skipped when the template has no search box, so OnSearch is
            // then never connected and FilterProperties is not raised.
            if (part_SearchBox != null)
            {
                // Registered on the panel with handledEventsToo set to true, so a Search event
                // that a descendant has already marked handled still reaches OnSearch.
                AddHandler(BKSearchTextBox.SearchEvent, new RoutedEventHandler(OnSearch), true);
                
                WeakEventManager<ToggleButton, RoutedEventArgs>.AddHandler(part_SearchToggleButton, "Checked", Part_SearchToggleButton_Checked);
            }
            
        }

        #endregion

        #region Private members

        private void BKPropertiesPanel_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // LostKeyboardFocus also arrives when focus moves from one descendant to another. The
            // IsKeyboardFocusWithin check clears the bindings only once focus has left the panel
            // and its contents.
            if (!IsKeyboardFocusWithin && AutoBindDescription)
                ClearDescriptionBinding();
        }

        /// <summary>
        /// Removes the headline and body bindings so they stop tracking their sources.
        /// BindingOperations.ClearBinding acts only when a binding exists, so a value set directly
        /// stays. Callers check AutoBindDescription first.
        /// </summary>
        private void ClearDescriptionBinding()
        {
            BindingOperations.ClearBinding(this, DescriptionBodyProperty);
            BindingOperations.ClearBinding(this, DescriptionHeadlineProperty);
        }       

        private void Part_SearchToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Deferred to Render priority, so the focus call runs after the current Checked
            // handling and any higher-priority dispatcher work. Keyboard.Focus has no effect on an
            // element that is not yet visible.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(part_SearchBox);
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Turns every Search event reaching the panel into a new FilterProperties event.
        /// RaiseEvent sets the panel as its source, and the original Search event is not marked
        /// handled, so it keeps routing.
        /// </summary>
        protected void OnSearch(object sender, RoutedEventArgs e)
        {
            var newEventArgs = new RoutedEventArgs(BKPropertiesPanel.FilterPropertiesEvent);

            this.RaiseEvent(newEventArgs);
        }

        #endregion

        #region Public properties

        /// <summary>
        /// If true, the <see cref="DescriptionHeadline"/> and <see cref="DescriptionBody"/> are bound to the property description of the currently focused property.
        /// </summary>
        public bool AutoBindDescription
        {
            get => (bool)GetValue(AutoBindDescriptionProperty);

            set => SetValue(AutoBindDescriptionProperty, value);
        }

        public object CustomHeaderContent
        {
            get => GetValue(CustomHeaderContentProperty);

            set => SetValue(CustomHeaderContentProperty, value);
        }

        /// <summary>
        /// Gets or sets the description body of this panel.
        /// </summary>
        public string DescriptionBody
        {
            get => (string)GetValue(DescriptionBodyProperty);

            // Setting a value replaces any binding on the property, and ClearDescriptionBinding
            // will not remove a value set this way.
            set => SetValue(DescriptionBodyProperty, value);
        }

        /// <summary>
        /// Gets or sets the description headline of this panel.
        /// </summary>
        public string DescriptionHeadline
        {
            get => (string)GetValue(DescriptionHeadlineProperty);

            set => SetValue(DescriptionHeadlineProperty, value);
        }

        /// <summary>
        /// Gets or sets the height of the description panel.
        /// </summary>
        public double DescriptionPanelHeight
        {
            get => (double)GetValue(DescriptionPanelHeightProperty);

            set => SetValue(DescriptionPanelHeightProperty, value);
        }

        /// <summary>
        /// Gets or sets the description title of this panel.
        /// </summary>
        public string DescriptionTitle
        {
            get => (string)GetValue(DescriptionTitleProperty);

            set => SetValue(DescriptionTitleProperty, value);
        }

        public Duration FilterEventTimeDelay
        {
            get => (Duration)GetValue(FilterEventTimeDelayProperty);

            set => SetValue(FilterEventTimeDelayProperty, value);
        }

        public BKTextBoxSearchMode FilterMode
        {
            get => (BKTextBoxSearchMode)GetValue(FilterModeProperty);

            set => SetValue(FilterModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the filter string.
        /// </summary>
        public string FilterString
        {
            get => (string)GetValue(FilterStringProperty);

            set => SetValue(FilterStringProperty, value);
        }

        /// <summary>
        /// If true, the description panel is visible. Otherwise the description panel is collapsed.
        /// </summary>
        public bool HasDescriptionPanel
        {
            get => (bool)GetValue(HasDescriptionPanelProperty);

            set => SetValue(HasDescriptionPanelProperty, value);
        }

        /// <summary>
        /// If true, properties can have a favorites mode.
        /// </summary>
        public bool HasFavoritesMode
        {
            get => (bool)GetValue(HasFavoritesModeProperty);

            set => SetValue(HasFavoritesModeProperty, value);
        }

        /// <summary>
        /// Gets or sets whether this panel has filter capabilities or not.
        /// </summary>
        public bool HasFilterMode
        {
            get => (bool)GetValue(HasFilterModeProperty);

            set => SetValue(HasFilterModeProperty, value);
        }

        /// <summary>
        /// Gets or sets wether this panel can has icon mode or not.
        /// </summary>
        public bool HasIconMode
        {
            get => (bool)GetValue(HasIconModeProperty);

            set => SetValue(HasIconModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the direction in which this property editor will expand.
        /// </summary>
        public BKHorizontalExpandingDirection HorizontalExpandingDirection
        {
            get => (BKHorizontalExpandingDirection)GetValue(HorizontalExpandingDirectionProperty);

            set => SetValue(HorizontalExpandingDirectionProperty, value);
        }

        private static void OnIsInAutoCollapseModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {

        }

        /// <summary>
        /// If true, this panel is automatically collapsed down to one panel (the currently expanded one).
        /// </summary>
        public bool IsInAutoCollapseMode
        {
            get => (bool)GetValue(IsInAutoCollapseModeProperty);
            set => SetValue(IsInAutoCollapseModeProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the editor is in edit mode or not. In a edit mode, controls are interactable, otherwise not.
        /// </summary>
        public bool IsInFavoritesEditMode
        {
            get => (bool)GetValue(IsInFavoritesEditModeProperty);

            set => SetValue(IsInFavoritesEditModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the tooltip description text of this panel's favorites mode.
        /// </summary>
        public string ToolTipDescriptionFavoritesButton
        {
            get => (string)GetValue(ToolTipDescriptionFavoritesButtonProperty);

            set => SetValue(ToolTipDescriptionFavoritesButtonProperty, value);
        }
        
        /// <summary>
        /// Gets or sets the disabled reason tooltip text of the panel's favorites mode. This will be shown if the favorites button is disabled.
        /// </summary>
        public string ToolTipDisabledReasonFavoritesButton
        {
            get => (string)GetValue(ToolTipDisabledReasonFavoritesButtonProperty);

            set => SetValue(ToolTipDisabledReasonFavoritesButtonProperty, value);
        }

        /// <summary>
        /// Gets or sets the tooltip header text for this panel's favorites mode.
        /// </summary>
        public string ToolTipHeaderFavoritesButton
        {
            get => (string)GetValue(ToolTipHeaderFavoritesButtonProperty);

            set => SetValue(ToolTipHeaderFavoritesButtonProperty, value);
        }
      
        /// <summary>
        /// Gets or sets the tooltip description of the panel's icon mode.
        /// </summary>
        public string ToolTipDescriptionIconModeButton
        {
            get => (string)GetValue(ToolTipDescriptionIconModeButtonProperty);

            set => SetValue(ToolTipDescriptionIconModeButtonProperty, value);
        }
        
        /// <summary>
        /// Gets or sets the disabled reason tooltip text of the panel's icon mode. This will be shown if the icon mode button is disabled.
        /// </summary>
        public string ToolTipDisabledReasonIconModeButton
        {
            get => (string)GetValue(ToolTipDisabledReasonIconModeButtonProperty);

            set => SetValue(ToolTipDisabledReasonIconModeButtonProperty, value);
        }

        /// <summary>
        /// Gets or sets the tooltip header text of the panel's icon mode.
        /// </summary>
        public string ToolTipHeaderIconModeButton
        {
            get => (string)GetValue(ToolTipHeaderIconModeButtonProperty);

            set => SetValue(ToolTipHeaderIconModeButtonProperty, value);
        }   
        
        /// <summary>
        /// Gets or sets the tooltip description of the search button.
        /// </summary>
        public string ToolTipDescriptionSearchButton
        {
            get => (string)GetValue(ToolTipDescriptionSearchButtonProperty);

            set => SetValue(ToolTipDescriptionSearchButtonProperty, value);
        }
        
        /// <summary>
        /// Gets or sets the disabled reason tooltip text of the search button. This will be shown if the search button is disabled.
        /// </summary>
        public string ToolTipDisabledReasonSearchButton
        {
            get => (string)GetValue(ToolTipDisabledReasonSearchButtonProperty);

            set => SetValue(ToolTipDisabledReasonSearchButtonProperty, value);
        }      
        
        /// <summary>
        /// Gets or sets the tooltip header text of the search button.
        /// </summary>
        public string ToolTipHeaderSearchButton
        {
            get => (string)GetValue(ToolTipHeaderSearchButtonProperty);

            set => SetValue(ToolTipHeaderSearchButtonProperty, value);
        }

        #endregion


        #region AutoCollapseMode

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                DetachExpanders();
                // FindChildren comes from the Utilities namespace. The list is a snapshot, so
                // expanders added after load are not watched until the next load.
                expanders = this.FindChildren<BKPropertyGroupExpander>().ToList();

                // The descriptor AddValueChanged subscriptions are strong references from the
                // property descriptor. They are removed again on Unloaded and before each new
                // set is added here.
                var dependencyDescriptor = DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty, typeof(BKPropertyGroupExpander));

                foreach (var expander in expanders)
                    dependencyDescriptor.AddValueChanged(expander, OnChildIsExpandedChanged);

                // Keeps the first expander that is already open, otherwise opens the first one.
                // With A closed and B and C open, B is picked; with all closed, A is opened. With
                // no expanders the result is null.
                var getExpandedExpander = expanders.FirstOrDefault(p => p.IsExpanded) ?? expanders.FirstOrDefault();
                if (getExpandedExpander != null)
                    getExpandedExpander.IsExpanded = true;

                // Called directly because setting IsExpanded to the value it already has raises no
                // change notification. In the A, B, C case, B was already open, so only this call
                // collapses C when auto-collapse mode is on.
                OnChildIsExpandedChanged(getExpandedExpander, EventArgs.Empty);
            }
            catch(Exception ex)
            {
                // A failure is only written to trace output by its message and then swallowed. The
                // panel keeps whatever watches were added before the failure.
                Trace.WriteLine(ex.Message);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The expanders list is kept, so the next Loaded still finds it and detaches it before
            // rebuilding.
            DetachExpanders();
        }

        private void DetachExpanders()
        {
            // The list is null only before the first load, when no watches exist.
            if (expanders == null)
                return;

            // RemoveValueChanged finds the subscription only through the same property, the same
            // owner type and the same handler used in OnLoaded.
            var dependencyDescriptor = DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty, typeof(BKPropertyGroupExpander));

            foreach (var expander in expanders)
                dependencyDescriptor.RemoveValueChanged(expander, OnChildIsExpandedChanged);
        }

        /// <summary>
        /// Re-entrancy guard. It is true while OnChildIsExpandedChanged collapses the other
        /// expanders, because each of those collapses raises the handler again through its watch.
        /// </summary>
        private bool isRunningExpanded = false;

        /// <summary>
        /// When an expander becomes expanded, every other listed expander is collapsed. An expander
        /// closing changes nothing, so all expanders can end up closed.
        /// </summary>
        private void OnChildIsExpandedChanged(object sender, EventArgs args)
        {
            // Returns at once outside auto-collapse mode, before the first load, or during its own
            // collapse loop.
            if (!IsInAutoCollapseMode || expanders == null || isRunningExpanded)
                return;

            // The sender is the expander whose IsExpanded changed. A null sender, which OnLoaded
            // passes when there are no expanders, ends here.
            var expander = sender as BKPropertyGroupExpander;
            if (expander == null)
                return;

            var isExpanded = expander.IsExpanded;

            if (isExpanded)
            {
                isRunningExpanded = true;
                // Null entries are skipped and the sender is excluded by reference. Opening B
                // among A, B and C closes A and C, and their two nested notifications return at
                // the guard.
                foreach (var other in expanders.Where(e => e != null && e != expander))
                {
                    other.IsExpanded = false;
                }
                isRunningExpanded = false;
            }
        }

        #endregion
    }
}
