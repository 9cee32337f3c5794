/*
 * Receives a frame's start and end, each with a stream position and a sample number.
 */
namespace FlacBox
{
  internal interface IFrameSink
  {
    void StartFrame(long streamPosition, long startSample);

    void EndFrame(long streamPosition, long endSample);
  }
}
