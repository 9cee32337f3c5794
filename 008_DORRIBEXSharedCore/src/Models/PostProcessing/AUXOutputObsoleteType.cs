/*
 * Off is zero; these four share their numbers with AUXOutputType's first four.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	public enum AUXOutputObsoleteType
	{
        Off,
        InputAWeighted,
        InputCWeighted,
        InputZWeighted
	}
}
