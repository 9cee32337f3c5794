using PRIROLOR.Platform.Presentation.WPFStyles;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Factory that creates objects required by <see cref="BKPropertyGrid"/>
  /// </summary>
  public class BKPropertyDataFactory
  {
    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyDataFactory"/> class.
    /// </summary>
    public BKPropertyDataFactory()
    {
    }

    /// <summary>
    /// Creates a <see cref="IBKPropertyGroupCollection"/> class.
    /// </summary>
    /// <returns>Returns a <see cref="IBKPropertyGroupCollection"/> class.</returns>
    public static IBKPropertyGroupCollection CreateGroupCollection()
    {
      // The only public way to create the internal collection; callers see it only through the
      // interface.
      return new BKPropertyGroupCollection();
    }
  }

}
