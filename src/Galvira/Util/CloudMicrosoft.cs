using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// OneDrive through Microsoft Graph: the wallets live in the app's folder, /drive/special/approot,
	/// addressed by name as approot:/NAME. The sign-in is the code flow of a public client with a code
	/// verifier.
	/// </summary>
	public class CloudMicrosoft : OAuth2CloudService
	{
		public const string SERVICENAME = "Microsoft";
		public const string SERVICEDISPLAYNAME = "OneDrive";

		private string m_sRootUrl = "https://graph.microsoft.com/v1.0/me/drive/";

		//------------------------------------------------------------------------------------------------------
		public CloudMicrosoft(string sClientId, string sClientSecret)
			: base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, false)
		{
			// offline_access brings the refresh token; the app folder is all the app may reach.
			m_sRequestedScope = "offline_access Files.ReadWrite.AppFolder";
			SetUrls();
			m_bUseCodeVerifier = true;
			m_bUseWebView = false;
			// The browser hands this scheme back to CloudActivity (intent filter in the manifest).
			SetRedirectUrl("msal" + sClientId + "://auth", "", "");
		}

		protected override void SetUrls()
		{
			m_aUrls["authnz.oauth2.authorize"] = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
			m_aUrls["authnz.oauth2.tokens"] = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
			m_aUrls["res.folder"] = m_sRootUrl + "special/approot";
		}

		/// <summary>
		/// The v2.0 token endpoint takes the scope with the code and with the refresh token.
		/// </summary>
		protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
		{
			postParameters["scope"] = m_sRequestedScope;
		}

		protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
		{
			postParameters["scope"] = m_sRequestedScope;
		}

		//------------------------------------------------------------------------------------------------------
		// Requests
		//------------------------------------------------------------------------------------------------------
		protected override void _FindAllFiles_AfterPrepare()
		{
			SetupWebClientAuthHeaders();
			_DownloadString(new Uri(m_aUrls["res.folder"] + "/children"), "FIND_ALL_FILES");
		}

		/// <summary>
		/// Uploads the content, then (in OnUploadDataCompleted) sets the client's modified time,
		/// which an upload itself cannot carry.
		/// </summary>
		protected override void _PushFile_AfterPrepare()
		{
			byte[] vData = File.ReadAllBytes(m_sFileToPush);
			SetupWebClientAuthHeaders();
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
			_UploadData(new Uri(_ItemUrl(m_sFileNameToPush) + ":/content"), "PUT", vData, "UPLOAD_FILE");
		}

		protected override void _PullFile_AfterPrepare()
		{
			SetupWebClientAuthHeaders();
			// Into a temporary file first, so a failed download leaves the wallet as it was.
			string sTempFile = Path.GetTempFileName();
			_DownloadFile(new Uri(_ItemUrl(m_sFileNameToPull) + ":/content"), sTempFile, new string[] { sTempFile, m_sFileToPull });
		}

		protected override void _DeleteFile_AfterPrepare()
		{
			SetupWebClientAuthHeaders();
			_UploadString(new Uri(_ItemUrl(m_sFileNameToDelete)), "DELETE", "", "DELETE_FILE");
		}

		private string _ItemUrl(string sFileName)
		{
			return m_aUrls["res.folder"] + ":/" + Uri.EscapeDataString(sFileName);
		}

		//------------------------------------------------------------------------------------------------------
		// Results
		//------------------------------------------------------------------------------------------------------
		protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			if (e.Cancelled || e.Error != null)
			{
				OnCancelledComplete(e);
				return;
			}
			CloudFindAllFilesAsyncCompletedEventArgs aArgs;
			try
			{
				List<CloudFile> vFiles = new List<CloudFile>();
				foreach (JsonValue aItem in JsonValue.Parse(e.Result)["value"].ValueAsArray)
				{
					// Folders have no "file" facet.
					CloudFile aFile = aItem.ValueAsObject.ContainsKey("file") ? _GetFileInfo(aItem) : null;
					if (aFile != null)
						vFiles.Add(aFile);
				}
				aArgs = new CloudFindAllFilesAsyncCompletedEventArgs(vFiles.ToArray(), e);
			}
			catch (Exception ex)
			{
				aArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, new AsyncCompletedEventArgs(ex, false, e.UserState));
			}
			State = CloudState.Authorized;
			OnFindAllFilesCompleted(aArgs);
		}

		protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{
			AsyncCompletedEventArgs aFailed = e;
			if (!e.Cancelled && e.Error == null)
			{
				try
				{
					string sId = JsonValue.Parse(Encoding.UTF8.GetString(e.Result))["id"].ValueAsString;
					SetupWebClientAuthHeaders();
					m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
					_UploadString(new Uri(m_sRootUrl + "items/" + Uri.EscapeDataString(sId)), "PATCH",
						"{\"fileSystemInfo\":{\"lastModifiedDateTime\":\"" + JsonParser.DateTimeToString(m_tFileToPushModified, false) + "\"}}", "SET_MODIFIED");
					return;
				}
				catch (Exception ex)
				{
					aFailed = new AsyncCompletedEventArgs(ex, false, e.UserState);
				}
			}
			State = GetAuthState();
			OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, aFailed));
		}

		/// <summary>
		/// The end of a push (the modified time is set) or of a delete; failures were ended by the base.
		/// </summary>
		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			if ((string)e.UserState == "SET_MODIFIED")
			{
				CloudPushFileAsyncCompletedEventArgs aArgs;
				try
				{
					aArgs = new CloudPushFileAsyncCompletedEventArgs(_GetFileInfo(JsonValue.Parse(e.Result)), e);
				}
				catch (Exception ex)
				{
					aArgs = new CloudPushFileAsyncCompletedEventArgs(null, new AsyncCompletedEventArgs(ex, false, e.UserState));
				}
				State = GetAuthState();
				OnPushFileCompleted(aArgs);
			}
			else if ((string)e.UserState == "DELETE_FILE")
			{
				State = CloudState.Authorized;
				OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e));
			}
		}

		/// <summary>
		/// An item's name, size, file system modified time and id; null when a field is missing.
		/// </summary>
		private static CloudFile _GetFileInfo(JsonValue aItem)
		{
			try
			{
				CloudFile aInfo = new CloudFile();
				aInfo.FileName = aItem["name"].ValueAsString;
				aInfo.FileSize = (int)aItem["size"].ValueAsNumber;
				aInfo.Modified = DateTime.Parse(aItem["fileSystemInfo"]["lastModifiedDateTime"].ValueAsString, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
				aInfo.RevisionID = aItem["id"].ValueAsString;
				return aInfo;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
