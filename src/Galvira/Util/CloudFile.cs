using System;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// A file as the cloud lists it. RevisionID holds the provider's id of the file.
	/// </summary>
	public class CloudFile
	{
		public string FileName { get; set; }
		public int FileSize { get; set; }
		public DateTime Modified { get; set; }
		public string RevisionID { get; set; }
	}
}
