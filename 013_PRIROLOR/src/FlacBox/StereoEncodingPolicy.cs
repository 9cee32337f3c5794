/*
 * Three stereo encoding choices numbered 0 to 2, with AsIs as the default 0.
 */
namespace FlacBox
{
  public enum StereoEncodingPolicy
  {
    AsIs = 0,
    TrySides = 1,
    TrySidesAndAverage = 2
  }
}
