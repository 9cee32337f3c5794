/*
 * Takes one int per call and returns either an int or a long result.
 */
namespace FlacBox
{
  internal interface IPredictor
  {
    int Next(int x);

    long NextLong(int x);
  }
}
