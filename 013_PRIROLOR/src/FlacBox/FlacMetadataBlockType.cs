/*
 * Numbers the kinds of metadata block; Invalid is set apart at 127.
 */
namespace FlacBox
{
  public enum FlacMetadataBlockType
  {
    Streaminfo = 0,
    Padding = 1,
    Application = 2,
    Seektable = 3,
    VorbisComment = 4,
    Cuesheet = 5,
    Picture = 6,
    Invalid = 127
  }
}
