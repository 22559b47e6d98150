namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// State of a cloud service. WalletManager speaks of loading and saving a file, the drivers of
	/// pulling and pushing it: the two names of one state are one value.
	/// </summary>
	public enum CloudState
	{
		NONE,
		Authorizing,
		Authorized,
		Disposed,
		Connecting,
		FindingFile,
		FindingAllFiles,
		LoadingFile,
		PullingFile = LoadingFile,
		SavingFile,
		PushingFile = SavingFile,
		DeletingFile
	}
}
