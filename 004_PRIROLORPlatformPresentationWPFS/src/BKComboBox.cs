/*
 * A combo box that looks up its own theme style and adds dependency properties for an icon, a
 * drop-down toggle, an edit mode, an overwrite text and a validation error header. Two of them
 * drive derived flags: setting Icon updates HasIcon, and setting ValidationErrorHeader updates the
 * internal HasValidationErrorHeader, so templates can trigger on plain booleans. After the
 * template is applied, the control keeps a reference to the template's editable text box, exposed
 * inside the assembly as EditableTextBox.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Automation.Peers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKComboBox : ComboBox
    {
        #region fields, constants, and variables

        /// <summary>
        /// Filled from the template part named PART_EditableTextBox in OnApplyTemplate; it stays
        /// null before a template is applied, or when the part is missing or is not a TextBox.
        /// </summary>
        TextBox editableTextBoxSite;

        /// <summary>
        /// Kept internal; in this class only OnValidationErrorHeaderPropertyChanged writes it, as a
        /// flag that mirrors whether the header text is non-empty.
        /// </summary>
        internal static readonly DependencyProperty HasValidationErrorHeaderProperty
            = DependencyProperty.Register("HasValidationErrorHeader",
                    typeof(bool),
                    typeof(BKComboBox),
                    new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Every change runs OnIconPropertyChanged, which keeps HasIcon in step with whether an
        /// image is set.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon",
                    typeof(ImageSource),
                    typeof(BKComboBox),
                    new PropertyMetadata(null, new PropertyChangedCallback(OnIconPropertyChanged)));

        /// <summary>
        /// Defaults to false, which matches the null default of Icon.
        /// </summary>
        public static readonly DependencyProperty HasIconProperty =
             DependencyProperty.Register("HasIcon",
                     typeof(bool),
                     typeof(BKComboBox),
                     new PropertyMetadata(false));

        public static readonly DependencyProperty ShowDropDownProperty =
            DependencyProperty.Register("ShowDropDown",
                    typeof(bool),
                    typeof(BKComboBox),
                    new PropertyMetadata(true));

        public static readonly DependencyProperty EditModeProperty =
            DependencyProperty.Register("EditMode",
                    typeof(BKComboBoxEditMode),
                    typeof(BKComboBox),
                    new PropertyMetadata(BKComboBoxEditMode.Default));

        /// <summary>
        /// Defaults to an empty string and binds two-way unless a binding says otherwise, so
        /// changes made by the control flow back to the bound source.
        /// </summary>
        public static readonly DependencyProperty OverwriteTextProperty
            = DependencyProperty.Register("OverwriteText",
                    typeof(string),
                    typeof(BKComboBox),
                    new FrameworkPropertyMetadata(
                        "",
                        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Defaults to null; its callback turns null or empty text into HasValidationErrorHeader
        /// false and any other text into true.
        /// </summary>
        public static readonly DependencyProperty ValidationErrorHeaderProperty
            = DependencyProperty.Register("ValidationErrorHeader",
                    typeof(string),
                    typeof(BKComboBox),
                    new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnValidationErrorHeaderPropertyChanged)));
        #endregion

        public BKComboBox()
        {

        }

        /// <summary>
        /// Points the default style key at this type, so the theme style keyed on BKComboBox is
        /// used instead of the plain ComboBox style.
        /// </summary>
        static BKComboBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKComboBox), new FrameworkPropertyMetadata(typeof(BKComboBox)));
        }

        public override void OnApplyTemplate()
        {
            // Lets ComboBox run its own template setup before the part lookup below.
            base.OnApplyTemplate();

            // The as cast leaves the field null instead of throwing when the part is missing or
            // has another type.
            editableTextBoxSite = this.GetTemplateChild("PART_EditableTextBox") as TextBox;
        }

        /// <summary>
        /// The setter lets other code in the assembly replace the cached text box, and the next
        /// OnApplyTemplate overwrites it again.
        /// </summary>
        internal TextBox EditableTextBox
        {
            get { return editableTextBoxSite; }
            set { editableTextBoxSite = value; }
        }

        internal bool HasValidationErrorHeader
        {
            get { return (bool)this.GetValue(HasValidationErrorHeaderProperty); }
            set { this.SetValue(HasValidationErrorHeaderProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Runs on each Icon change: setting an image makes HasIcon true, and clearing it back to
        /// null makes it false. Objects that are not a BKComboBox are skipped.
        /// </summary>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var currentControl = d as BKComboBox;
            if (currentControl != null)
                currentControl.HasIcon = e.NewValue != null;
        }

        public bool HasIcon
        {
            get { return (bool)this.GetValue(HasIconProperty); }
            set { this.SetValue(HasIconProperty, value); }
        }

        public bool ShowDropDown
        {
            get { return (bool)this.GetValue(ShowDropDownProperty); }
            set { this.SetValue(ShowDropDownProperty, value); }
        }

        public BKComboBoxEditMode EditMode
        {
            get { return (BKComboBoxEditMode)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }

        public string OverwriteText
        {
            get { return (string)GetValue(OverwriteTextProperty); }
            set { SetValue(OverwriteTextProperty, value); }
        }

        private static void OnValidationErrorHeaderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var currentControl = d as BKComboBox;
            if (currentControl != null)
            {
                // Example: null or "" gives false, while " " (a single space) is not empty and
                // gives true.
                if (string.IsNullOrEmpty((string)e.NewValue))
                    currentControl.HasValidationErrorHeader = false;
                else
                    currentControl.HasValidationErrorHeader = true;
            }
        }

        public string ValidationErrorHeader
        {
            get { return (string)GetValue(ValidationErrorHeaderProperty); }
            set { SetValue(ValidationErrorHeaderProperty, value); }
        }
    }
}
