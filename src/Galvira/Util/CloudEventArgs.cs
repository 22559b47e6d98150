using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Result of listing the cloud folder; Files is null when the listing failed.
	/// </summary>
	public class CloudFindAllFilesAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		public CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles, AsyncCompletedEventArgs aInner)
			: base(aInner.Error, aInner.Cancelled, aInner.UserState)
		{
			Files = vFiles;
		}

		public CloudFile[] Files { get; private set; }
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Result of a pull; FileName is the local file the cloud file was pulled to.
	/// </summary>
	public class CloudPullFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		public CloudPullFileAsyncCompletedEventArgs(string sFileName, AsyncCompletedEventArgs aInner)
			: base(aInner.Error, aInner.Cancelled, aInner.UserState)
		{
			FileName = sFileName;
		}

		public string FileName { get; private set; }
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Result of a push; CloudFile is the file as the cloud now holds it, null when the push failed.
	/// </summary>
	public class CloudPushFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		public CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile, AsyncCompletedEventArgs aInner)
			: base(aInner.Error, aInner.Cancelled, aInner.UserState)
		{
			CloudFile = aCloudFile;
		}

		public CloudFile CloudFile { get; private set; }
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Result of deleting a cloud file.
	/// </summary>
	public class CloudDeleteFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		public CloudDeleteFileAsyncCompletedEventArgs(string sFileName, AsyncCompletedEventArgs aInner)
			: base(aInner.Error, aInner.Cancelled, aInner.UserState)
		{
			FileName = sFileName;
		}

		public string FileName { get; private set; }
	}
}
