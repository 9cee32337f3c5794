/*
 * Raw is value 0, so a zero-initialized DataFormat means Raw.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum DataFormat
	{
		Raw,
		Mp3,
		Flac
	}
}
