/*
 * Two sources, WebXi and Nas; WebXi is zero and the default.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum ImportSource
	{
		WebXi,
		Nas
	}
}
