namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// Dorribex is zero, so the instrument password is the default kind.
	/// </summary>
	public enum PasswordType
	{
		Dorribex,
        Network,
        ShareDocument
	}
}
