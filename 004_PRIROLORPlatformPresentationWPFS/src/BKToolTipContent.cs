/*
 * A group box that turns two text properties into two status flags. IndicateProblem is true when
 * Reason or ValidationError is non-empty, and IndicateError is true only when ValidationError is
 * non-empty. Each text property's change callback recomputes both flags from its new value and the
 * current value of the other property, so the flags agree whichever property is set first. The
 * flags have internal setters, so outside this assembly they can only be read or bound to.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System.Windows;
  using System.Windows.Controls;

  public class BKToolTipContent : GroupBox {
    public static readonly DependencyProperty ReasonProperty =
      DependencyProperty.Register("Reason", typeof(string), typeof(BKToolTipContent),
                                  new PropertyMetadata(null, new PropertyChangedCallback(OnReasonPropertyChanged)));

    /// <summary>
    /// Runs on every Reason change. For example, Reason set to null while ValidationError holds
    /// "Bad value" still leaves IndicateProblem true, because the other text is non-empty.
    /// </summary>
    private static void OnReasonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      if (d is BKToolTipContent theToolTipContent) {
        string theNewReason = e.NewValue as string;
        if (string.IsNullOrEmpty(theNewReason) && string.IsNullOrEmpty(theToolTipContent.ValidationError))
          theToolTipContent.IndicateProblem = false;
        else
          theToolTipContent.IndicateProblem = true;

        // IndicateError is reread from ValidationError rather than left alone, so it is refreshed
        // here too even though only Reason changed.
        theToolTipContent.IndicateError = !string.IsNullOrEmpty(theToolTipContent.ValidationError);
      }
    }

    public string Reason {
      get { return (string)GetValue(ReasonProperty); }
      set { SetValue(ReasonProperty, value); }
    }

    public static readonly DependencyProperty ValidationErrorProperty =
      DependencyProperty.Register("ValidationError", typeof(string), typeof(BKToolTipContent),
                                  new PropertyMetadata(null, new PropertyChangedCallback(OnValidationErrorPropertyChanged)));

    private static void OnValidationErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      if (d is BKToolTipContent theToolTipContent) {
        string theNewValidationError = e.NewValue as string;
        if (string.IsNullOrEmpty(theNewValidationError) && string.IsNullOrEmpty(theToolTipContent.Reason))
          theToolTipContent.IndicateProblem = false;
        else
          theToolTipContent.IndicateProblem = true;

        // Here the new value alone decides IndicateError; Reason never affects it.
        theToolTipContent.IndicateError = !string.IsNullOrEmpty(theNewValidationError);
      }
    }

    public string ValidationError {
      get { return (string)GetValue(ValidationErrorProperty); }
      set { SetValue(ValidationErrorProperty, value); }
    }

    #region IndicateProblem dependency

    public static readonly DependencyProperty IndicateProblemProperty =
      DependencyProperty.Register("IndicateProblem", typeof(bool), typeof(BKToolTipContent),
                                  new PropertyMetadata(false));

    public bool IndicateProblem {
      get { return (bool)GetValue(IndicateProblemProperty); }
      internal set { SetValue(IndicateProblemProperty, value); }
    }

    #endregion

    #region IndicateError dependency

    public static readonly DependencyProperty IndicateErrorProperty =
      DependencyProperty.Register("IndicateError", typeof(bool), typeof(BKToolTipContent),
                                  new PropertyMetadata(false));

    public bool IndicateError {
      get { return (bool)GetValue(IndicateErrorProperty); }
      internal set { SetValue(IndicateErrorProperty, value); }
    }

    #endregion

    /// <summary>
    /// Points the default style key at this type, so the theme style keyed by BKToolTipContent
    /// applies instead of the GroupBox one.
    /// </summary>
    static BKToolTipContent() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolTipContent),
        new FrameworkPropertyMetadata(typeof(BKToolTipContent)));
    }
  }
}
