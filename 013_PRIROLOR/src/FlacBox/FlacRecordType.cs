/*
 * Names the kinds of record; None is 0, so an unset value reads as None.
 */
namespace FlacBox
{
  public enum FlacRecordType
  {
    None,
    Eof,
    Stream,
    MetadataBlock,
    Frame,
    FrameFooter,
    Subframe,
    Sync,
    Error
  }
}
