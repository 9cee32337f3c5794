using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// TextBlock tailored for use within a BKPropertyGroup
  /// </summary>
  public class BKPropertyTextBlock : BKAutomatableTextBlock
  {
    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyTextBlock"/> class.
    /// </summary>
    public BKPropertyTextBlock() { }

    /// <summary>
    /// Initializes the BKPropertyTextBlock class.
    /// </summary>
    static BKPropertyTextBlock()
    {
      // OverrideMetadata on TextBlock.TextProperty to change the default Wrapping.
      // The Wrapping depends on whether the text content has an explicit line break 
      // since it does not make sense for data to wrap when there's no break.
      TextProperty.OverrideMetadata(typeof(BKPropertyTextBlock),
                                    new FrameworkPropertyMetadata(
                                                            "",
                                                            OnTextPropertyChanged));

      // Registered after the text metadata override; both overrides apply only to this type and
      // leave other text blocks unchanged.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyTextBlock), new FrameworkPropertyMetadata(typeof(BKPropertyTextBlock)));
    }

    #region Private methods

    /// <summary>
    /// Wrapping of TextBlock Text is on if the string content has a manual breakline.
    /// </summary>
    private static void OnTextPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
      // Either cast can yield null, for a foreign sender or a non-string value, and then wrapping
      // is left as it was.
      BKPropertyTextBlock block = dependencyObject as BKPropertyTextBlock;
      string text = e.NewValue as string;

      if (text != null && block != null)
      {
        // Only the platform newline counts, so on Windows a bare line feed without a carriage
        // return still gives no wrapping.
        if (text.Contains(System.Environment.NewLine))
        {
          block.TextWrapping = TextWrapping.Wrap;
        }
        else
        {
          // allow for text collapsing with trailing '(...)'
          block.TextWrapping = TextWrapping.NoWrap;
        }
      }
    }

    #endregion
  }
}
