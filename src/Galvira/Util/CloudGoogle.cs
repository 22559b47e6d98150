using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.ComponentModel;
using Quatetec.Helper;
using System.Globalization;

namespace Galvira.Util
{
    /// <summary>
    /// Cloud service provider
    /// </summary>
    public class CloudGoogle : OAuth2CloudService

    {
        #region Constants
        /// <summary>
        /// The name of this cloud service
        /// </summary>
        public const string SERVICENAME = "Google";
		/// <summary>
		/// SERVICENAME doubles as the manifest key suffix, so changing it changes which
		/// "WalletManager_" entry holds the credentials.
		/// </summary>
		public const string SERVICEDISPLAYNAME = "Google Drive";
		#endregion

		#region Private variables
		/// <summary>
		/// The base url to the Google REST API
		/// </summary>
		private string m_sRootUrl = "https://www.googleapis.com/drive/v2";

		/// <summary>
		/// Used as the parent ID in uploads, so new files land in the app's private folder that the
		/// drive.appfolder scope grants.
		/// </summary>
		protected string m_sAppFolderName = "appfolder";

		/// <summary>
		/// The API key used to access the Google Drive REST API
		/// </summary>
		protected string m_sApiKey = "YOUR_GOOGLE_API_KEY";
		/// <summary>
		/// Seperator info for the multi-part file upload.
		/// </summary>
		private string _boundary = DateTime.Now.Ticks.ToString("x");
		
		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sClientId">Client Id asigned by the cloud service</param>
		/// <param name="sClientSecret">Client Secret asigned by the cloud service</param>
		public CloudGoogle(string sClientId, string sClientSecret)
			: base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, true) {
			// This scope only grants access to the app's private folder, so file listings contain
			// only files this app created.
			m_sRequestedScope = "https://www.googleapis.com/auth/drive.appfolder";
			m_sDiscoveryUrl = ""; // Google does not have such url
			// SetUrls must run before the base class builds any request URL from m_aUrls.
			SetUrls();
			m_bUseCodeVerifier = false;
			m_bUseWebView = false;

			SetRedirectUrl("quatetec.mobileprivacy:/CloudActivity", "", "");

		}
		#endregion

		#region ICloudService and OAuth2CloudService implementation

		/// <summary>
		/// Describes the urls for application authentication and authorization and for Resources.
		/// </summary>
		protected override void SetUrls()
		{	
			m_aUrls["authnz.oauth2.authorize"] = "https://accounts.google.com/o/oauth2/auth";

			m_aUrls["authnz.oauth2.tokens"] = "https://accounts.google.com/o/oauth2/token";

			m_aUrls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";
			m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
			m_aUrls["res.upload"] = "https://www.googleapis.com/upload/drive/v2";
		}

		/// <summary>
		/// offline access asks Google for a refresh token, and forcing the prompt makes Google
		/// return one again on every sign-in, not only the first.
		/// </summary>
		public override string BuildAuthorizationUrl() {
			string sUrl = base.BuildAuthorizationUrl();
			sUrl += "&access_type=offline";
			sUrl += "&approval_prompt=force";
			return sUrl;
		}


		protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
		{
			// The token refresh request is form-encoded, so the content type is set on the shared
			// web client before it is sent.
			postParameters["redirect_uri"] = m_sRedirectUrl;
			postParameters["client_secret"] = m_sClientSecret;
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
		}

		protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
		{
			postParameters["client_secret"] = m_sClientSecret;
		}
		public override void Dispose()
		{
			base.Dispose();
		}

		/// <summary>
		/// Set query parameters
		/// </summary>
		protected override void SetupWebClientAuthHeaders()
		{
			// Called before every request because the access token can change after a refresh.
			m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
			m_aWebClient.Headers[HttpRequestHeader.Referer] = "http://www.quatetec.com/smp-clientrequest";
		}
        #endregion

        // 1. REFRESH
        /// <summary>
        /// Asynchronously find all existing file inside the directory managed by the cloud provider.
        /// </summary>
        public override void FindAllFiles() {
			// Make request a little later, after preparation has been done
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
		}

		/// <summary>
		/// The user has successfully authenticated, this finalizes the find-all-files call
		/// </summary>
		protected override void _FindAllFiles_AfterPrepare()
		{
			_FindAllFiles_FindAllFiles();
		}

		private void _FindAllFiles_FindAllFiles()
		{
			SetupWebClientAuthHeaders();

			// Listing all files also returns files outside the app folder if the scope allows
			// more, which _GetFileInfo partly filters.
			string sUrl = m_sRootUrl + "/files?key=" + m_sApiKey;
			_DownloadString(new Uri(sUrl), "FIND_ALL_FILES");  // REFRESH
															   // The result will be a file list in JSON format
		}

		// 2. PUSH
		protected override void _PushFile_AfterPrepare()
		{
			// Check if the file already exists, if so, we need to get the ID for an update
			_PushFile_FindFile();
		}

		/// <summary>
		/// Checks if the file already exists, this will give an ID for an update.
		/// </summary>
		private void _PushFile_FindFile()
		{
			// Finds the file to update, if any
			_FindFileByName(m_sFileNameToPush);
		}
		/// <summary>
		/// Send the file to Google
		/// </summary>
		/// <param name="sId">Google Drive ID if the file was an update. Use "" for a new file</param>
		private void _PushFile_PushFile(string sId = "")
		{
			// Build the entire body manually as the Google DRIVE api requires an unusual multi-part content type.
			string sFilenameEscaped = WebHelper.JsonEscapeString(m_sFileNameToPush); // JSON conform escape
			// An empty ID means a new file: POST to the collection; a non-empty ID means an
			// update: PUT to that file.
			string sUpdateOrNewUrl = (sId != "") ? ("/" + sId) : ""; // ID or no ID, if we don't have an ID we are uploading a new file.
			string sUrl = m_aUrls["res.upload"] + "/files" + sUpdateOrNewUrl + "?uploadType=multipart&key=" + m_sApiKey;
			// The whole wallet is read into memory; a missing file throws here before any request
			// is made.
			byte[] contents = System.IO.File.ReadAllBytes(m_sFileToPush); // read wallet from fille system
			const string NewLine = "\r\n";

			StringBuilder builder = new System.Text.StringBuilder();

			// Multipart/related body: first a JSON metadata part, then the raw file bytes, closed
			// by the boundary followed by "--".
			builder.Append("--" + _boundary + NewLine);
			builder.Append("Content-Type: application/json; charset=UTF-8" + NewLine);
			builder.Append(NewLine);
			builder.Append("{" + NewLine);
			builder.Append("\"parents\" : [ { \"id\" : \"" + m_sAppFolderName + "\" } ]," + NewLine);
			builder.Append("\"title\" : \"" + sFilenameEscaped + "\"," + NewLine);
			// Sending the local modification time keeps the cloud modifiedDate comparable with the
			// local file when deciding sync direction.
			string sMtime = JsonParser.DateTimeToString(m_tFileToPushModified, true); // We store the time of modification of our local wallet file in m_tFileToPushModified.
			builder.Append("\"modifiedDate\" : \"" + sMtime + "\"" + NewLine);
			builder.Append("}" + NewLine);
			builder.Append(NewLine);
			builder.Append("--" + _boundary + NewLine);
			builder.AppendFormat("Content-Type: application/octet-stream" + NewLine);
			builder.Append(NewLine);

			MemoryStream requestStream = new MemoryStream();
			BinaryWriter requestStreamWriter = new BinaryWriter(requestStream);
			// Text parts are written as UTF-8 bytes and the file bytes raw, so binary content is
			// not altered by string encoding.
			requestStreamWriter.Write(Encoding.UTF8.GetBytes(builder.ToString()));
			requestStreamWriter.Write(contents);
			requestStreamWriter.Write(Encoding.UTF8.GetBytes(NewLine + "--" + _boundary + "--" + NewLine));

			SetupWebClientAuthHeaders();
			// The boundary in this header must equal _boundary used in the body, which holds
			// because it is fixed per instance.
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=\"" + _boundary + "\"";
			try
			{
				// Only exceptions thrown while starting the upload land in the catch; the
				// asynchronous result arrives in OnUploadDataCompleted.
				_UploadData(new Uri(sUrl), (sId != "") ? "PUT" : "POST", requestStream.ToArray(), "UPLOAD_FILE");
			}
			catch (Exception e)
			{
				WebException webException = e as WebException;
				if (webException != null && webException.Response != null)
				{
					string errorBody;

					Stream tmp = webException.Response.GetResponseStream();
					if (tmp != null)
					{
						using (var reader = new StreamReader(tmp))
						{
							errorBody = reader.ReadToEnd();
						}
					}
				}
				// The push ends with the error, as a failed upload does.
				OnCancelledComplete(new AsyncCompletedEventArgs(e, false, "UPLOAD_FILE"));
			}
		}
		/// <summary>
		/// Formats the DateTime according to the specific services
		/// </summary>
		/// <param name="date">A date in local time</param>
		/// <returns>Formatted date string in UTC</returns>
		protected override string FormatDateTime(DateTime date)
		{
			// The "Z" suffix is valid only because the date is converted to UTC first, e.g. 14:30
			// local at UTC+2 becomes "12:30:00.000Z".
			return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z";
		}


		// 3. PULL
		protected override void _PullFile_AfterPrepare()
		{
			_FindFileByName(m_sFileNameToPull);
		}

		public void _PullFile_PullFile(string sId)
		{
            // An empty ID comes from _FindFileByName_Finish when no listed file matched the name.
            if (sId == "") // No file found
            {
				Exception exception = new Exception("File not found");
				State = CloudState.Authorized;
				OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, new AsyncCompletedEventArgs(exception, false, "FILE_NOT_FOUND")));
				return;
			}
			
			SetupWebClientAuthHeaders();
			
			// Downloading to a temp file keeps the local wallet untouched if the transfer fails;
			// OnDownloadFileCompleted moves it into place on success.
			string sDestinationFile = Path.GetTempFileName();
			m_sCurrentAction = "DOWNLOAD_FILE";
			
			string sUrl = m_sRootUrl + "/files/" + sId + "?alt=media";
			
			// The user state carries temp path first and target path second, the order
			// OnDownloadFileCompleted reads them in.
			_DownloadFile(new Uri(sUrl), sDestinationFile, new string[] { sDestinationFile, m_sFileToPull });
		}

		/// <summary>
		/// Asynchronously looks up a file by name, the result is handled in OnDownloadStringCompleted
		/// </summary>
		private void _FindFileByName(string sFilename)
		{
			SetupWebClientAuthHeaders();
			m_sFilenameToFind = sFilename;
			string sUrl = m_sRootUrl + "/files?key=" + m_sApiKey;
			m_sCurrentAction = "FIND_FILE";
			_DownloadString(new Uri(sUrl), "FIND_FILE");
		}

		/// <summary>
		/// Continues the current operation with the Google Drive ID of the found file, "" if not found
		/// </summary>
		private void _FindFileByName_Finish(string sId, string sDownloadUri)
		{
			// The pending operation is known only from State, so State must be set before the file
			// lookup starts.
			switch (State)
			{
				case CloudState.PullingFile:
					_PullFile_PullFile(sId);
					break;
				case CloudState.PushingFile:
					_PushFile_PushFile(sId);
					break;
				case CloudState.DeletingFile:
					_DeleteFile_DeleteFile(sId);
					break;
			}
		}

		// 4. Delete
		protected override void _DeleteFile_AfterPrepare()
		{
			_FindFileByName(m_sFileNameToDelete);
		}
		private void _DeleteFile_DeleteFile(string sId)
		{
			// The lookup passes "" when the file is missing; a delete with it would target the
			// files collection itself.
			if (sId == "")
			{
				State = CloudState.Authorized;
				OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, new AsyncCompletedEventArgs(new Exception("File not found"), false, "FILE_NOT_FOUND")));
				return;
			}
			SetupWebClientAuthHeaders();
			
			string sUrl = "https://www.googleapis.com/drive/v2/files/" + sId;
			_UploadString(new Uri(sUrl), "DELETE", "", "DELETE_FILE");
		}

		#region Overrides for events from WebClient

		/// <summary>
		/// Catches upload events from WebClient
		/// </summary>
		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			AsyncCompletedEventArgs completedArgs = null;
			string sCurrentAction = e.UserState.ToString();
			try
			{
				if (sCurrentAction == "CREATE_APP_FOLDER")
				{
					throw new Exception("User State " + sCurrentAction + " not supported for Google");
				}
				if (sCurrentAction == "DELETE_FILE")
				{
					CloudDeleteFileAsyncCompletedEventArgs deleteFileCompletedArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
					State = CloudState.Authorized;
					OnDeleteFileCompleted(deleteFileCompletedArgs);
					return;
				}
			}
			catch (Exception exception) {
				Console.WriteLine(exception.Message);
				completedArgs = new AsyncCompletedEventArgs(exception, false, e.UserState);
			}
			if(completedArgs!=null)
				OnCancelledComplete(completedArgs);

		}

		protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{

			AsyncCompletedEventArgs completedArgs = null;
			string sCurrentAction = e.UserState.ToString();
			try {
				if (sCurrentAction == "FIND_ALL_FILES") {
					List<CloudFile> cloudFiles = new List<CloudFile>(); 
					CloudFindAllFilesAsyncCompletedEventArgs findAllFilesCompletedArgs = null;

					// Parse the result in e.Result, we are expecting a JSON response from Google
					JsonParser jsonParser = new JsonParser(e.Result);
					JsonValue jsonObject = jsonParser.Parse();
					Dictionary<string, JsonValue> myDict = jsonObject.Value as Dictionary<string, JsonValue>;
					JsonValue jsonListFolder = myDict["items"];
					JsonValue[] ArrayOfFoundFiles = jsonListFolder.ValueAsArray;
 
					foreach (JsonValue gCloudFile in ArrayOfFoundFiles)
                    {
						CloudFile cloudFile = _GetFileInfo(gCloudFile);
						if (cloudFile != null)
							cloudFiles.Add(cloudFile);

					}
					// Finalize
					findAllFilesCompletedArgs = new CloudFindAllFilesAsyncCompletedEventArgs(cloudFiles.ToArray(), e);
					State = CloudState.Authorized;
					OnFindAllFilesCompleted(findAllFilesCompletedArgs);
					return;
				}
				if (sCurrentAction == "FIND_FILE") {
					// Parse the result in e.Result, we are expecting a JSON response from Google
					JsonParser jsonParser = new JsonParser(e.Result);
					JsonValue jsonObject = jsonParser.Parse();
					Dictionary<string, JsonValue> myDict = jsonObject.Value as Dictionary<string, JsonValue>;
					JsonValue jsonListFolder = myDict["items"];
					JsonValue[] ArrayOfFoundFiles = jsonListFolder.ValueAsArray;
					foreach (JsonValue gCloudFile in ArrayOfFoundFiles) {
						CloudFile cloudFile = _GetFileInfo(gCloudFile);
						if (cloudFile != null && cloudFile.FileName == m_sFilenameToFind) {
							// The Drive file ID is kept in RevisionID; that ID is what the pull,
							// push and delete URLs need.
							_FindFileByName_Finish(cloudFile.RevisionID, gCloudFile["webContentLink"].ValueAsString);
							return;
						}
					}
					// Not found: an empty ID marks a missing file
					_FindFileByName_Finish("", "");
					return;
				}
			}
			catch (Exception exception) {
				Console.WriteLine(exception.Message);
				completedArgs = new AsyncCompletedEventArgs(exception, false, e.UserState);
			}
			if(completedArgs!=null)
				OnCancelledComplete(completedArgs);
		}
		protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
		{
			var lastState = State;
			// State is captured before resetting it so the matching completion event can still be
			// chosen.
			State = GetAuthState();
			EventArgs args = null;
			// If we have a more specific args type, we'll raise that, not the general AsyncCompletedEventArgs
			switch (lastState)
			{
				case CloudState.FindingAllFiles:
					args = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
					break;

				case CloudState.PullingFile:
					args = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
					break;
				case CloudState.PushingFile:
					args = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
			}

			// Raise event appropriately
			if (args != null)
			{
				switch (lastState) {
					case CloudState.FindingAllFiles:
						OnFindAllFilesCompleted(args as CloudFindAllFilesAsyncCompletedEventArgs);
						break;
					case CloudState.PullingFile:
						OnPullFileCompleted(args as CloudPullFileAsyncCompletedEventArgs);
						break;
					case CloudState.PushingFile:
						OnPushFileCompleted(args as CloudPushFileAsyncCompletedEventArgs);
						break;
				}
			}
			else
			{
				// Generic...so we cannot raise a more specific event
				base.OnCancelledComplete(aAsyncArgs);
			}
		}

		protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{
			CloudPushFileAsyncCompletedEventArgs completedArgs = null;
			// A failed or cancelled upload still raises the push event, with a null file.
			if (e.Cancelled || e.Error != null || e.Result == null)
			{
				completedArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
			}
			else
			{
				string sAction = e.UserState.ToString();
				if (sAction == "UPLOAD_FILE")
				{
					CloudFile cloudFile = null;
					try
					{
						string sResult = System.Text.Encoding.UTF8.GetString(e.Result);
						// The response will be a JSON file
						JsonValue parsed = JsonValue.Parse(sResult);

						cloudFile = _GetFileInfo(parsed);
						completedArgs = new CloudPushFileAsyncCompletedEventArgs(cloudFile, e);
					}
					catch (Exception exception)
					{
						AsyncCompletedEventArgs aEx = new AsyncCompletedEventArgs(exception, false, e.UserState);
						completedArgs = new CloudPushFileAsyncCompletedEventArgs(null, aEx);
					}
				}
			}
			State = GetAuthState();
			OnPushFileCompleted(completedArgs);
		}

		protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			string[] pars = (string[])e.UserState;
			string sDestinationFile = pars[0];
			string sLocalFile = pars[1];

			// Move temporary file over local target file
			if (e.Error == null && !e.Cancelled)
			{
				// Delete then Move because File.Move throws when the target exists; File.Delete
				// does nothing if it does not.
				File.Delete(sLocalFile);
				File.Move(sDestinationFile, sLocalFile);
			}
			else
				File.Delete(sDestinationFile);

			State = GetAuthState();
			OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Gathers common file information from JsonValue into a CloudFile object.
		/// </summary>
		private static CloudFile _GetFileInfo(JsonValue aFileObject)
		{
			try
			{
				CloudFile cloudFile = new CloudFile();

				cloudFile.FileName = aFileObject["title"].ValueAsString;
				// Titles starting with "/" are skipped and never reported as cloud files.
				if (cloudFile.FileName.StartsWith("/"))
				{
					return null;
				}
				string sFileSize = aFileObject["fileSize"].ValueAsString;
				try
				{
					// A missing fileSize key throws earlier and drops the whole entry via the
					// outer catch; only a non-numeric value is tolerated here.
					cloudFile.FileSize = int.Parse(sFileSize);
				}
				catch (FormatException)
				{
					//do nothing, the size is no number
				}
				string sFileModified = aFileObject["modifiedDate"].ValueAsString;
				try
				{
					// FFF makes the fraction optional, so both "2020-01-01T10:00:00Z" and
					// "…:00.123Z" parse.
					cloudFile.Modified = DateTime.ParseExact(sFileModified, "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
					// The Z in the format reads the time as UTC and gives it as local time, which
					// ToUniversalTime turns back into UTC.
					cloudFile.Modified = cloudFile.Modified.ToUniversalTime();
				}
				catch (FormatException)
				{
					//do nothing, but set it to a default
					cloudFile.Modified = DateTime.MinValue;
				}
				cloudFile.RevisionID = aFileObject["id"].ValueAsString;
				return cloudFile;
			}
			catch (Exception)
			{
				// Any missing key or bad value turns the entry into null, which callers skip.
				return null;
			}

		}

		#endregion

	}
}
