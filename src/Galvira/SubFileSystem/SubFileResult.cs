namespace Galvira.SubFileSystem
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Result of creating or opening a SubFile. StartActivity.Login reads the values as offsets from
	/// ErrorArgument, so their order is fixed: ErrorArgument, +1, +2, +3 the unsupported keychain,
	/// +4 NoError (= OK).
	/// </summary>
	public enum SubFileResult
	{
		ErrorUnknownProblem,
		Pending,
		ErrorArgument,
		ErrorWrongPassword,
		ErrorFileFormat,
		ErrorUnsupportedKeychain,
		NoError,
		OK = NoError
	}
}
