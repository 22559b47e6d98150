using System;
using System.ComponentModel;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// A cloud storage service that WalletManager syncs the wallets with. Name is the CloudFactory
	/// key of the service. All file operations run asynchronously and end with their event.
	/// </summary>
	public interface ICloudService : IDisposable
	{
		event EventHandler StateChanged;
		event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
		event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;
		event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
		event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

		CloudState State { get; }
		string Name { get; }
		string DisplayName { get; }
		bool SupportsDeleteFile { get; }

		void FindAllFiles();
		void PullFile(string sCloudFileName, string sLocalFilePath);
		void PushFile(string sLocalFilePath, string sCloudFileName, DateTime dtModified);
		void DeleteFile(string sCloudFileName);
		void Cancel();
		void DeleteCredentials();
	}
}
