using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Quatetec.Helper;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Dropbox through its API v2. The app folder is the root the app sees (path ""), so a wallet's
	/// path is "/" + its name. The sign-in is the code flow of a public client with a code verifier.
	/// </summary>
	public class CloudDropbox2 : OAuth2CloudService
	{
		public const string SERVICENAME = "Dropbox2";
		public const string SERVICEDISPLAYNAME = "Dropbox";

		//------------------------------------------------------------------------------------------------------
		public CloudDropbox2(string sClientId, string sClientSecret)
			: base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, false)
		{
			m_sRequestedScope = "files.metadata.read files.content.read files.content.write";
			SetUrls();
			m_bUseCodeVerifier = true;
			m_bUseWebView = false;
			// The browser hands this scheme back to CloudActivity (intent filter in the manifest).
			SetRedirectUrl("db-" + sClientId + "://auth", "", "");
		}

		protected override void SetUrls()
		{
			m_aUrls["authnz.oauth2.authorize"] = "https://www.dropbox.com/oauth2/authorize";
			m_aUrls["authnz.oauth2.tokens"] = "https://api.dropboxapi.com/oauth2/token";
			m_aUrls["res.api"] = "https://api.dropboxapi.com/2/files/";
			m_aUrls["res.content"] = "https://content.dropboxapi.com/2/files/";
		}

		/// <summary>
		/// "offline" asks for a refresh token besides the short-lived access token.
		/// </summary>
		public override string BuildAuthorizationUrl()
		{
			return base.BuildAuthorizationUrl() + "&token_access_type=offline";
		}

		//------------------------------------------------------------------------------------------------------
		// Requests: calls on api.dropboxapi.com take their argument as a JSON body, those on
		// content.dropboxapi.com in the Dropbox-API-Arg header (non-ASCII escaped, as a header needs).
		//------------------------------------------------------------------------------------------------------
		protected override void _FindAllFiles_AfterPrepare()
		{
			_PostJson("list_folder", "{\"path\":\"\"}", "FIND_ALL_FILES");
		}

		protected override void _PushFile_AfterPrepare()
		{
			byte[] vData = File.ReadAllBytes(m_sFileToPush);
			SetupWebClientAuthHeaders();
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
			m_aWebClient.Headers["Dropbox-API-Arg"] = "{\"path\":\"/" + WebHelper.JsonEscapeString(m_sFileNameToPush)
				+ "\",\"mode\":\"overwrite\",\"client_modified\":\"" + JsonParser.DateTimeToString(m_tFileToPushModified, false) + "\",\"mute\":true}";
			_UploadData(new Uri(m_aUrls["res.content"] + "upload"), "POST", vData, "UPLOAD_FILE");
		}

		protected override void _PullFile_AfterPrepare()
		{
			SetupWebClientAuthHeaders();
			m_aWebClient.Headers["Dropbox-API-Arg"] = _PathArg(m_sFileNameToPull);
			// Into a temporary file first, so a failed download leaves the wallet as it was.
			string sTempFile = Path.GetTempFileName();
			_DownloadFile(new Uri(m_aUrls["res.content"] + "download"), sTempFile, new string[] { sTempFile, m_sFileToPull });
		}

		protected override void _DeleteFile_AfterPrepare()
		{
			_PostJson("delete_v2", _PathArg(m_sFileNameToDelete), "DELETE_FILE");
		}

		private static string _PathArg(string sFileName)
		{
			return "{\"path\":\"/" + WebHelper.JsonEscapeString(sFileName) + "\"}";
		}

		private void _PostJson(string sCall, string sJson, string sAction)
		{
			SetupWebClientAuthHeaders();
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
			_UploadString(new Uri(m_aUrls["res.api"] + sCall), "POST", sJson, sAction);
		}

		//------------------------------------------------------------------------------------------------------
		// Results (a failed JSON call was ended by the base already)
		//------------------------------------------------------------------------------------------------------
		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			if ((string)e.UserState == "FIND_ALL_FILES")
			{
				CloudFindAllFilesAsyncCompletedEventArgs aArgs;
				try
				{
					List<CloudFile> vFiles = new List<CloudFile>();
					// Folders are listed too; only files count.
					foreach (JsonValue aEntry in JsonValue.Parse(e.Result)["entries"].ValueAsArray)
					{
						CloudFile aFile = aEntry[".tag"].ValueAsString == "file" ? _GetFileInfo(aEntry) : null;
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
			else if ((string)e.UserState == "DELETE_FILE")
			{
				State = CloudState.Authorized;
				OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e));
			}
		}

		protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{
			CloudPushFileAsyncCompletedEventArgs aArgs;
			if (e.Cancelled || e.Error != null)
				aArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
			else
			{
				try
				{
					aArgs = new CloudPushFileAsyncCompletedEventArgs(_GetFileInfo(JsonValue.Parse(Encoding.UTF8.GetString(e.Result))), e);
				}
				catch (Exception ex)
				{
					aArgs = new CloudPushFileAsyncCompletedEventArgs(null, new AsyncCompletedEventArgs(ex, false, e.UserState));
				}
			}
			State = GetAuthState();
			OnPushFileCompleted(aArgs);
		}

		/// <summary>
		/// A file's metadata; null when a field is missing.
		/// </summary>
		private static CloudFile _GetFileInfo(JsonValue aFile)
		{
			try
			{
				CloudFile aInfo = new CloudFile();
				aInfo.FileName = aFile["name"].ValueAsString;
				aInfo.FileSize = (int)aFile["size"].ValueAsNumber;
				aInfo.Modified = DateTime.ParseExact(aFile["client_modified"].ValueAsString, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
				aInfo.RevisionID = aFile["id"].ValueAsString;
				return aInfo;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
