/*
 * Single callback that marks the end of a page; the flag tells whether it was the last one.
 */
namespace FlacBox
{
  internal interface IPageble
  {
    void EndOfPage(bool last);
  }
}
