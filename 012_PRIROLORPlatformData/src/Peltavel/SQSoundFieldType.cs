/*
 * Sound field choice: None is the zero default, followed by Free and Diffuse.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum SQSoundFieldType
	{
		None,
		Free,
		Diffuse
	}
}
