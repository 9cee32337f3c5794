/*
 * Builds element tooltips from attached texts: Header, Description, DisabledReason,
 * ValidationError and ValidationErrorHeader. Each of their change callbacks, and the TargetEnabled
 * callback, reads the other texts through the trimming getters and calls UpdateToolTip.
 * UpdateToolTip creates a fresh ToolTip, assigns it to the element and records it in the Reference
 * attached property. ForceShow and ValidationError open that recorded tooltip, and the Reference
 * callback closes the previously recorded one when it is replaced.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Every member is static, and UpdateToolTip creates plain ToolTip instances rather than
    /// BKToolTip ones.
    /// </summary>
    public class BKToolTip : ToolTip
    {
        #region Dependency Properties

        /// <summary>
        /// Opens or closes the element's recorded tooltip, so it acts only after UpdateToolTip has
        /// stored one. The callback fires only on a change, so setting true again after the tooltip
        /// closed by itself does not reopen it.
        /// </summary>
        internal static readonly DependencyProperty ForceShowProperty = DependencyProperty.RegisterAttached("ForceShow", typeof(bool), typeof(BKToolTip),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnForceShowPropertyChanged));

        public static void SetForceShow(UIElement element, bool value)
        {
            element.SetValue(ForceShowProperty, value);
        }

        public static bool GetForceShow(UIElement element)
        {
            return (bool)element.GetValue(ForceShowProperty);
        }

        private static void OnForceShowPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Despite its name, oldValue holds e.NewValue, which is copied straight to the
            // tooltip's IsOpen.
            bool oldValue = (bool)e.NewValue;
            FrameworkElement sender = d as FrameworkElement;
            ToolTip tip;

            // Skips targets that are not FrameworkElements and elements without a recorded
            // tooltip.
            if (sender is FrameworkElement && (tip = GetReference((UIElement)sender)) != null)
            {
                tip.IsOpen = oldValue;
            }
        }

        // Tool tips are constructed of:
        //	a header (bold)
        //	a short description
        //	optionally a specific reason the key is disabled (when appropriate)
        //	optionally a watermark

        // Using a DependencyProperty as the backing store for Header.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.RegisterAttached("Header", typeof(string), typeof(BKToolTip),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender, OnHeaderPropertyChanged));

        /// <summary>
        /// Trims before storing, so value must not be null; a header of only spaces is stored as
        /// empty.
        /// </summary>
        public static void SetHeader(UIElement element, string value)
        {
            element.SetValue(HeaderProperty, value.Trim());
        }

        /// <summary>
        /// Trims again on read because a value set through SetValue or a binding bypasses
        /// SetHeader; a stored null comes back as null.
        /// </summary>
        public static string GetHeader(UIElement element)
        {
            string headerText = (string)element.GetValue(HeaderProperty);
            return headerText != null ? headerText.Trim() : null;
        }

        /// <summary>
        /// A null header is treated as empty. The other texts are re-read so the rebuilt tooltip
        /// keeps them, and d must be a FrameworkElement because of the direct cast.
        /// </summary>
        private static void OnHeaderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string newValue = "";
            if (e.NewValue != null)
                newValue = e.NewValue.ToString().Trim();

            FrameworkElement sender = (FrameworkElement)d;
            if (sender != null)
            {
                string description = GetDescription(sender);
                string reason = GetDisabledReason(sender);
                string errormsg = GetValidationError(sender);
                string errorheader = GetValidationErrorHeader(sender);
                UpdateToolTip(sender, newValue, description, reason, errormsg, errorheader);
            }
        }

        /// <summary>
        /// Consulted only when the header is empty and a validation error is present; it then
        /// stands in as the tooltip header.
        /// </summary>
        public static readonly DependencyProperty ValidationErrorHeaderProperty = DependencyProperty.RegisterAttached("ValidationErrorHeader", typeof(string), typeof(BKToolTip),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender, OnValidationErrorHeaderPropertyChanged));

        public static void SetValidationErrorHeader(UIElement element, string value)
        {
            element.SetValue(ValidationErrorHeaderProperty, value.Trim());
        }

        public static string GetValidationErrorHeader(UIElement element)
        {
            string headerText = (string)element.GetValue(ValidationErrorHeaderProperty);
            return headerText != null ? headerText.Trim() : null;
        }

        private static void OnValidationErrorHeaderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string newValue = "";
            if (e.NewValue != null)
                newValue = e.NewValue.ToString().Trim();

            FrameworkElement sender = (FrameworkElement)d;
            if (sender != null)
            {
                string header = GetHeader(sender);
                string description = GetDescription(sender);
                string reason = GetDisabledReason(sender);                
                string errormsg = GetValidationError(sender);
                UpdateToolTip(sender, header, description, reason, errormsg, newValue);
            }
        }

        /// <summary>
        /// Plain body text; when it is the only non-empty text, the tooltip shows it as a bare
        /// string.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.RegisterAttached("Description", typeof(string), typeof(BKToolTip),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender, OnDescriptionPropertyChanged));

        public static void SetDescription(UIElement element, string value)
        {
            element.SetValue(DescriptionProperty, value.Trim());
        }

        public static string GetDescription(UIElement element)
        {
            string descriptionText = (string)element.GetValue(DescriptionProperty);
            return descriptionText != null ? descriptionText.Trim() : null;
        }

        /// <summary>
        /// The new description is passed untrimmed, but GetDescription trims, so rebuilds triggered
        /// by other properties use the trimmed form. For example, "  Save  " is shown as set until
        /// the header changes, and after that it is shown as "Save".
        /// </summary>
        private static void OnDescriptionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string newValue = "";
            if (e.NewValue != null)
                newValue = e.NewValue.ToString(); // don't trim

            FrameworkElement sender = (FrameworkElement)d;
            if (sender != null)
            {
                string header = GetHeader(sender);
                string reason = GetDisabledReason(sender);
                string errormsg = GetValidationError(sender);
                string errorheader = GetValidationErrorHeader(sender);
                UpdateToolTip(sender, header, newValue, reason, errormsg, errorheader);
            }
        }
        /// <summary>
        /// Shown only while the element is disabled at rebuild time, because UpdateToolTip drops it
        /// for an enabled element.
        /// </summary>
        public static readonly DependencyProperty DisabledReasonProperty = DependencyProperty.RegisterAttached("DisabledReason", typeof(string), typeof(BKToolTip),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender, OnDisabledReasonPropertyChanged));

        /// <summary>
        /// Unlike SetHeader, stores the value untrimmed and accepts null; trimming happens in
        /// GetDisabledReason.
        /// </summary>
        public static void SetDisabledReason(UIElement element, string value)
        {
            element.SetValue(DisabledReasonProperty, value);
        }

        public static string GetDisabledReason(UIElement element)
        {
            string reasonText = (string)element.GetValue(DisabledReasonProperty);
            return reasonText != null ? reasonText.Trim() : null;
        }

        private static void OnDisabledReasonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string newValue = "";
            if (e.NewValue != null)
                newValue = e.NewValue.ToString();

            FrameworkElement sender = (FrameworkElement)d;
            if (sender != null)
            {
                string header = GetHeader(sender);
                string description = GetDescription(sender);
                string errormsg = GetValidationError(sender);
                string errorheader = GetValidationErrorHeader(sender);
                UpdateToolTip(sender, header, description, newValue, errormsg, errorheader);
            }
        }

        /// <summary>
        /// UpdateToolTip never reads this value. A change only forces a rebuild, which re-checks
        /// element.IsEnabled so that the disabled reason appears or disappears.
        /// </summary>
        public static readonly DependencyProperty TargetEnabledProperty = DependencyProperty.RegisterAttached("TargetEnabled", typeof(bool), typeof(BKToolTip),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, OnTargetEnabledPropertyChanged));

        public static void SetTargetEnabled(UIElement element, bool value)
        {
            element.SetValue(TargetEnabledProperty, value);
        }

        public static bool GetTargetEnabled(UIElement element)
        {
            return (bool)element.GetValue(TargetEnabledProperty);
        }

        private static void OnTargetEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement sender = (FrameworkElement)d;
            if (sender != null)
            {
                string header = GetHeader(sender);
                string description = GetDescription(sender);
                string reason = GetDisabledReason(sender);
                string errormsg = GetValidationError(sender);
                string errorheader = GetValidationErrorHeader(sender);
                UpdateToolTip(sender, header, description, reason, errormsg, errorheader);
            }
        }

        /// <summary>
        /// A non-empty error alone is enough for the rich tooltip, even with no header or reason.
        /// </summary>
        public static readonly DependencyProperty ValidationErrorProperty = DependencyProperty.RegisterAttached("ValidationError", typeof(string), typeof(BKToolTip),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender, OnValidationErrorPropertyChanged));

        public static void SetValidationError(UIElement element, string value)
        {
            element.SetValue(ValidationErrorProperty, value);
        }

        public static string GetValidationError(UIElement element)
        {
            string errorText = (string)element.GetValue(ValidationErrorProperty);
            return errorText != null ? errorText.Trim() : null;
        }

        /// <summary>
        /// After rebuilding, this opens the new tooltip at once when the element has keyboard focus
        /// and the error is non-empty. The untrimmed value is tested, so an error of only spaces
        /// also opens it.
        /// </summary>
        private static void OnValidationErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string newValue = "";
            if (e.NewValue != null)
                newValue = e.NewValue.ToString();

            FrameworkElement sender = (FrameworkElement)d;
            if (sender != null)
            {
                string header = GetHeader(sender);
                string description = GetDescription(sender);
                string reason = GetDisabledReason(sender);
                string errorheader = GetValidationErrorHeader(sender);
                UpdateToolTip(sender, header, description, reason, newValue, errorheader);

                // A non-empty error always makes UpdateToolTip create and record a new tooltip, so
                // this is the one just built.
                ToolTip tip = GetReference(sender);

                // Received focus this way because the input dialogs are shown asynchronously             
                if (tip != null && sender.IsKeyboardFocused && !string.IsNullOrEmpty(newValue))
                {
                    // Open the ToolTip without closing the other parent containers
                    tip.IsOpen = true;
                }
            }
        }
        
        // Using a DependencyProperty as the backing store for ToolTipReference.  This enables animation, styling, binding, etc...
        internal static readonly DependencyProperty ReferenceProperty = DependencyProperty.RegisterAttached("Reference", typeof(ToolTip), typeof(BKToolTip),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnReferencePropertyChanged));

        public static void SetReference(UIElement element, ToolTip value)
        {
            element.SetValue(ReferenceProperty, value);
        }

        /// <summary>
        /// Returns the tooltip last recorded by UpdateToolTip, or null once all texts are empty.
        /// </summary>
        public static ToolTip GetReference(UIElement element)
        {
            return (ToolTip)element.GetValue(ReferenceProperty);
        }

        /// <summary>
        /// Runs on every rebuild, since each rebuild records a new ToolTip. An open previous
        /// tooltip is closed, and the new one takes the element's ToolTipService placement, which
        /// the description-only tooltip gets nowhere else.
        /// </summary>
        private static void OnReferencePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ToolTip oldTip = e.OldValue as ToolTip;

            if (oldTip != null && oldTip.IsOpen)
                oldTip.IsOpen = false;

            ToolTip newTip = e.NewValue as ToolTip;
            UIElement newElement;

            if (newTip != null && (newElement = d as UIElement) != null)
                newTip.Placement = ToolTipService.GetPlacement(newElement);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds the element's tooltip from the five texts. First it changes timings only where
        /// they hold the checked defaults: a show duration of 5000 ms becomes 20000, and an initial
        /// delay equal to the system hover time becomes 600 ms. Other values, such as 3000, are
        /// kept. ShowOnDisabled is forced on so that disabled elements still show a tooltip.
        /// </summary>
        static private void UpdateToolTip(FrameworkElement element, string header, string description, string reason, string errormsg, string errorheader)
        {
            // A null element makes this a no-op, and the timings are left untouched.
            if (element == null)
                return;

            // If it's enabled, then clear the reason
            if (element.IsEnabled)
                reason = null;

            // only modify toolbar show duration if it is the default
            if (ToolTipService.GetShowDuration(element) == 5000)
                ToolTipService.SetShowDuration(element, 20000);

            // only modify toolbar initial show delay if it is the default
            if (ToolTipService.GetInitialShowDelay(element) == SystemParameters.MouseHoverTime.TotalMilliseconds)
                ToolTipService.SetInitialShowDelay(element, 600);

            // Always set ShowOnDisabled - even if the toolbar card is its default
            ToolTipService.SetShowOnDisabled(element, true);

            // Any header, any reason left after the enabled check, or any error gives a rich
            // BKToolTipContent tooltip. Otherwise a non-empty description gives a plain string
            // tooltip, and otherwise both are cleared. For example, an enabled element with only a
            // reason and the description "Saves" falls to the plain branch, because its reason was
            // nulled above.
            if (!(string.IsNullOrEmpty(header) && string.IsNullOrEmpty(reason)) || !string.IsNullOrEmpty(errormsg))
            {

                // if this is an error tooltip without a header, use the error header as the tooltip header so that there is a look and feel consistency
                if (string.IsNullOrEmpty(header) && !string.IsNullOrEmpty(errormsg) && !string.IsNullOrEmpty(errorheader))
                    header = errorheader;

                // Every call creates a new ToolTip rather than updating the old one. The error
                // header is used only as the header substitute, and the description may be empty
                // here.
                ToolTip newToolTip = new ToolTip
                {
                    PlacementTarget = element,
                    Placement = ToolTipService.GetPlacement(element),
                    Content = new BKToolTipContent
                    {
                        Header = header,
                        Content = description,
                        Reason = reason,
                        ValidationError = errormsg,
                    },
                };

                element.ToolTip = newToolTip;
                // Keeps GetReference in step with the element's ToolTip, and the Reference
                // callback closes the replaced tooltip.
                SetReference(element, newToolTip);
            }
            else if (!string.IsNullOrEmpty(description))
            {
                // use normal string as content
                ToolTip newToolTip = new ToolTip
                {
                    Content = description,
                };

                // This tooltip sets no PlacementTarget or Placement; the Reference callback fills
                // in the placement when it is recorded below.
                element.ToolTip = newToolTip;
                SetReference(element, newToolTip);
            }
            else
            {
                // Nothing to show, so the tooltip is removed, and clearing Reference closes the
                // old tooltip if it is open.
                element.ToolTip = null;
                SetReference(element, null);
            }
        }

        #endregion
    }
}
