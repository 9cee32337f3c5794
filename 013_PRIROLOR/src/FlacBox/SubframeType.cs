/*
 * Subframe kinds numbered 1 to 4; Reserved is 0 and is also the default value.
 */
namespace FlacBox
{
  public enum SubframeType
  {
    Reserved = 0,
    SubframeConstant = 1,
    SubframeVerbatim = 2,
    SubframeFixed = 3,
    SubframeLpc = 4
  }
}
