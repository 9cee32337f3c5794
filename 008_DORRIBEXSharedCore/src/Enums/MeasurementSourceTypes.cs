/*
 * Four source kinds; Disconnected is zero, so default values read Disconnected.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum MeasurementSourceTypes
	{
        Disconnected,
        DORRIBEX,
        Imported,
        AutoImporting
	}
}
