using System.Collections;
using System.Windows.Data;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// A class that enables binding to a filtered set of BKPropertyGrid data.
  /// </summary>
  public class BKPropertyGridCollectionView : ListCollectionView
  {
    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyGridCollectionView"/> class.
    /// </summary>
    /// <param name="list">List of data used to create the BKPropertyGridCollectionView.</param>
    public BKPropertyGridCollectionView(IList list)
        : base(list)
    {
    }
  }
}
