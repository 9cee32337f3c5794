/*
 * Parsing problem kinds, with None as the zero default, then six others.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ParsingProblem
	{
		None,
		UnknownElement,
		MissingElement,
		ParsingError,
		IllegalValue,
		OnlyOneAllowed,
		Obsolete
	}
}
