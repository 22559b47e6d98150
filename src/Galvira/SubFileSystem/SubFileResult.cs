namespace Galvira.SubFileSystem
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Result of creating or opening a SubFile.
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
