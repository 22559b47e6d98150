using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Galvira.AppBase;
using Galvira.Crypto;
using Newtonsoft.Json.Linq;
using Quatetec.Helper;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Base of the cloud drivers: the OAuth 2 code flow (with an optional code verifier), the tokens
	/// kept encrypted in the settings, and the asynchronous requests whose results go to the virtual
	/// handlers the drivers override. Its State is the CloudState; OAuthState is the sign-in's.
	/// </summary>
	public abstract class OAuth2CloudService : OAuth, ICloudService
	{
		/// <summary>Settings value that points every request at another server (the stand-in).</summary>
		public const string SETTING_CLOUDSERVER = "WalletManager_CloudServer";

		private const string TOKEN_REQUEST = "REQUEST_TOKEN";
		private const string TOKEN_REFRESH = "REFRESH_TOKEN";
		private const string TOKEN_CHECK = "CHECK_FOR_ACCESS_TOKEN";

		// Setup
		protected CloudState m_nState = CloudState.NONE;
		protected Dictionary<string, string> m_aUrls;
		protected WebClient m_aWebClient;
		protected string m_sRequestedScope = "";
		protected string m_sDiscoveryUrl = "";
		protected bool m_bUseCodeVerifier = true;
		protected bool m_bUseWebView = true;
		// Credentials and tokens
		protected string m_sRedirectUrl = "";
		protected string m_sClientId;
		protected string m_sClientSecret;
		protected string m_sAccessToken = "";
		protected string m_sRefreshToken = "";
		protected DateTime m_dtAccessTokenExpires = DateTime.MinValue;
		// File operations
		protected string m_sFileNameToPush;
		protected string m_sFileToPush;
		protected DateTime m_tFileToPushModified;
		protected string m_sFileNameToPull;
		protected string m_sFileToPull;
		protected string m_sFileNameToDelete;
		protected string m_sFilenameToFind;
		protected string m_sCurrentAction;
		protected int m_nIgnoreUploadStringStatusCode;		// HTTP status an upload string may end with, 0 for none
		// Stored credentials
		protected AppSettings m_aSettings;
		protected string m_sSettingName;
		protected CrySimpleCrypt m_aCrypt;
		protected string m_strLog = "";

		private string m_sName;
		private string m_sDisplayName;
		private bool m_fClientAuthHeader;					// client id and secret also go as a Basic auth header
		private string m_sAuthState;
		private string m_sCodeVerifier;
		private CloudState m_nPreparedState;				// the operation _Prepare started
		private HttpListener m_aLoopback;
		private string m_sLoopbackUrl;
		private Action m_fnPending;							// a file operation asked for while another ran

		public event EventHandler StateChanged;
		public event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
		public event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;
		public event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
		public event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Loads the tokens stored at an earlier sign-in. The subclasses set their urls, scope and
		/// redirect only after this returns, so nothing here depends on them.
		/// </summary>
		protected OAuth2CloudService(string sName, string sDisplayName, string sClientId, string sClientSecret, bool fClientAuthHeader)
		{
			m_sName = sName;
			m_sDisplayName = sDisplayName;
			m_sClientId = sClientId;
			m_sClientSecret = sClientSecret;
			m_fClientAuthHeader = fClientAuthHeader;
			m_aUrls = new Dictionary<string, string>();
			m_aWebClient = _CreateWebClient();
			m_aSettings = App.Singleton.Settings;
			m_sSettingName = "WalletManager_" + sName + "_Tokens";
			m_aCrypt = new CrySimpleCrypt();
			m_aCrypt.SetPassword(m_sSettingName);
			_LoadTokens();
		}

		//------------------------------------------------------------------------------------------------------
		public new CloudState State
		{
			get { return m_nState; }
			protected set
			{
				if (m_nState == value)
					return;
				m_nState = value;
				if (StateChanged != null)
					StateChanged(this, EventArgs.Empty);
			}
		}

		public OAuthState OAuthState { get { return base.State; } }
		public string Name { get { return m_sName; } }
		public string DisplayName { get { return m_sDisplayName; } }
		public string RedirectUrl { get { return m_sRedirectUrl; } }
		public virtual string ResponseType { get { return "code"; } }
		public bool UseWebView { get { return m_bUseWebView; } }
		public virtual bool SupportsDeleteFile { get { return true; } }
		public virtual bool SupportsModifiedTimeMilliseconds { get { return true; } }

		//------------------------------------------------------------------------------------------------------
		// Driver parts
		//------------------------------------------------------------------------------------------------------
		protected abstract void SetUrls();
		protected abstract void _FindAllFiles_AfterPrepare();
		protected abstract void _PushFile_AfterPrepare();
		protected abstract void _PullFile_AfterPrepare();
		protected abstract void _DeleteFile_AfterPrepare();
		protected virtual void ExtendRefreshTokenParams(Dictionary<string, string> postParameters) { }
		protected virtual void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters) { }
		protected virtual void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e) { }
		protected virtual void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) { }
		protected virtual void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e) { }

		/// <summary>
		/// The download went to a temp file (UserState: temp path, destination), which replaces the
		/// destination when it succeeded; otherwise the temp file goes.
		/// </summary>
		protected virtual void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			string[] vsFiles = (string[])e.UserState;
			if (e.Error == null && !e.Cancelled)
			{
				File.Delete(vsFiles[1]);
				File.Move(vsFiles[0], vsFiles[1]);
			}
			else
				File.Delete(vsFiles[0]);
			State = GetAuthState();
			OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
		}

		protected virtual void SetupWebClientAuthHeaders()
		{
			m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
		}

		protected virtual string FormatDateTime(DateTime date)
		{
			return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
		}

		protected void SetRedirectUrl(string sRedirectUrl, string sGetUrl, string sResetUrl)
		{
			m_sRedirectUrl = sRedirectUrl;
		}

		//------------------------------------------------------------------------------------------------------
		// Sign-in
		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Starts the sign-in: Authorization is raised, and the caller shows BuildAuthorizationUrl.
		/// The redirect then brings the code to RequestToken.
		/// </summary>
		public void DoAuth()
		{
			_StopLoopback();
			_StartAuth();
		}

		private void _StartAuth()
		{
			m_sAuthState = _RandomString();
			m_sCodeVerifier = m_bUseCodeVerifier ? _RandomString() : null;
			State = CloudState.Authorizing;
			m_nOAuthState = OAuthState.TemporaryCredentials;
			OnAuthorization(new AsyncCompletedEventArgs(null, false, null));
		}

		/// <summary>
		/// OAuth 2 has no temporary credentials, and OAuthActivity never reads the redirect it is
		/// called back with; so here the code comes back to a loopback listener, which requests the
		/// token. The callback URL of OAuth 1 is not used.
		/// </summary>
		public override void RequestTemporaryCredentials(string sCallbackUrl)
		{
			_StopLoopback();
			TcpListener aFreePort = new TcpListener(IPAddress.Loopback, 0);
			aFreePort.Start();
			int nPort = ((IPEndPoint)aFreePort.LocalEndpoint).Port;
			aFreePort.Stop();
			m_sLoopbackUrl = "http://127.0.0.1:" + nPort + "/";
			m_aLoopback = new HttpListener();
			m_aLoopback.Prefixes.Add(m_sLoopbackUrl);
			m_aLoopback.Start();
			SynchronizationContext aContext = SynchronizationContext.Current;
			HttpListener aLoopback = m_aLoopback;
			aLoopback.BeginGetContext(aResult => _OnLoopbackRedirect(aLoopback, aResult, aContext), null);
			_StartAuth();
		}

		private void _OnLoopbackRedirect(HttpListener aLoopback, IAsyncResult aResult, SynchronizationContext aContext)
		{
			try
			{
				HttpListenerContext aListenerContext = aLoopback.EndGetContext(aResult);
				string sCode = aListenerContext.Request.QueryString["code"];
				byte[] vPage = Encoding.UTF8.GetBytes("<html><body>" + m_sDisplayName + ": return to the app.</body></html>");
				aListenerContext.Response.ContentType = "text/html";
				aListenerContext.Response.OutputStream.Write(vPage, 0, vPage.Length);
				aListenerContext.Response.Close();
				SendOrPostCallback fnRequest = x => { if (aLoopback == m_aLoopback) RequestToken(sCode); };
				if (aContext != null)
					aContext.Post(fnRequest, null);
				else
					fnRequest(null);
			}
			catch (Exception)
			{
				// The listener was stopped: the sign-in was cancelled or ended.
			}
		}

		private void _StopLoopback()
		{
			if (m_aLoopback != null)
				m_aLoopback.Close();
			m_aLoopback = null;
			m_sLoopbackUrl = null;
		}

		private string _GetRedirectUrl()
		{
			return m_sLoopbackUrl ?? m_sRedirectUrl;
		}

		//------------------------------------------------------------------------------------------------------
		public override string BuildAuthorizationUrl()
		{
			Dictionary<string, string> vParams = new Dictionary<string, string>();
			vParams["response_type"] = ResponseType;
			vParams["client_id"] = m_sClientId;
			vParams["redirect_uri"] = _GetRedirectUrl();
			vParams["scope"] = m_sRequestedScope;
			vParams["state"] = m_sAuthState;
			if (m_sCodeVerifier != null)
			{
				vParams["code_challenge"] = _Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(m_sCodeVerifier)));
				vParams["code_challenge_method"] = "S256";
			}
			return _MapUrl(m_aUrls["authnz.oauth2.authorize"] + "?" + WebHelper.GetQueryString(vParams));
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Exchanges the code of the redirect for the tokens; true when the request was sent.
		/// </summary>
		public override bool RequestToken(string sCode)
		{
			if (string.IsNullOrEmpty(sCode))
				return false;
			m_nOAuthState = OAuthState.RequestingToken;
			Dictionary<string, string> vParams = new Dictionary<string, string>();
			vParams["grant_type"] = "authorization_code";
			vParams["code"] = sCode;
			vParams["redirect_uri"] = _GetRedirectUrl();
			vParams["client_id"] = m_sClientId;
			if (m_sCodeVerifier != null)
				vParams["code_verifier"] = m_sCodeVerifier;
			ExtendCheckForAccessTokenParams(vParams);
			_PostTokenRequest(vParams, TOKEN_REQUEST);
			return true;
		}

		/// <summary>
		/// Token flow: the redirect carries the access token in its fragment.
		/// </summary>
		public bool SaveAccessTokenFromUri(string sUrl)
		{
			int nIndex = sUrl.IndexOf('#');
			Dictionary<string, string> vParams = WebHelper.ParseQueryStringDictionary(nIndex >= 0 ? sUrl.Substring(nIndex + 1) : sUrl);
			if (!vParams.ContainsKey("access_token"))
				return false;
			m_sAccessToken = vParams["access_token"];
			m_dtAccessTokenExpires = vParams.ContainsKey("expires_in") ? DateTime.Now.AddSeconds(int.Parse(vParams["expires_in"])) : DateTime.MaxValue;
			_StoreTokens();
			_SignedIn(null);
			return true;
		}

		private void _PostTokenRequest(Dictionary<string, string> vParams, string sAction)
		{
			if (m_fClientAuthHeader)
				m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_sClientId + ":" + m_sClientSecret));
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
			_UploadString(new Uri(m_aUrls["authnz.oauth2.tokens"]), "POST", WebHelper.GetQueryString(vParams), sAction);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// A token response, handed with its scope to HandleCheckForAccessToken (CloudMagenta redeems
		/// the login's "userinfo" token further). The tokens are stored once it takes them, and the
		/// sign-in or the waiting operation goes on.
		/// </summary>
		private void _OnTokenResponse(UploadStringCompletedEventArgs e)
		{
			bool fSignIn = (base.State == OAuthState.RequestingToken);
			AsyncCompletedEventArgs aError = null;
			bool fDone = false;
			try
			{
				if (e.Cancelled || e.Error != null)
					aError = e;
				else
				{
					JObject aJson = JObject.Parse(e.Result);
					string sAccessToken = (string)aJson["access_token"];
					if (string.IsNullOrEmpty(sAccessToken))
						throw new Exception("No access token in the response of " + m_sDisplayName);
					string sRefreshToken = (string)aJson["refresh_token"] ?? m_sRefreshToken;
					DateTime dtExpires = DateTime.Now.AddSeconds((int?)aJson["expires_in"] ?? 3600);
					string sScope = (string)aJson["scope"] ?? "";
					m_strLog = " " + m_sName + " token '" + sScope + "' expires " + dtExpires.ToString("s");
					fDone = HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtExpires, sScope);
					if (fDone)
						_StoreTokens();
				}
			}
			catch (Exception ex)
			{
				aError = new AsyncCompletedEventArgs(ex, false, e.UserState);
			}

			if (aError != null)
			{
				if (fSignIn)
				{
					// The tokens of the last sign-in stay as they were.
					m_sAccessToken = "";
					m_sRefreshToken = "";
					_LoadTokens();
					_StopLoopback();
					OnAuthorized(aError);
				}
				else
					OnCancelledComplete(aError);
			}
			else if (fDone)
			{
				if (fSignIn)
					_SignedIn(e);
				else
					OnPrepare_Finish();
			}
		}

		private void _SignedIn(AsyncCompletedEventArgs e)
		{
			_StopLoopback();
			m_nOAuthState = OAuthState.Authorized;
			State = CloudState.Authorized;
			OnAuthorized(new AsyncCompletedEventArgs(null, false, e != null ? e.UserState : null));
		}

		/// <summary>
		/// Takes the tokens of a response; false when the driver sent a further request for them.
		/// </summary>
		protected virtual bool HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, string sScope)
		{
			m_sAccessToken = sAccessToken;
			m_sRefreshToken = sRefreshToken ?? "";
			m_dtAccessTokenExpires = dtAccessTokenExpires;
			return true;
		}

		//------------------------------------------------------------------------------------------------------
		// Stored tokens
		//------------------------------------------------------------------------------------------------------
		protected virtual void _StoreTokens()
		{
			m_aSettings.SetValue(m_sSettingName, m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken));
			m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
		}

		protected virtual void LoadCredential(string[] vsClientCredentials)
		{
			m_sAccessToken = vsClientCredentials[0];
			m_sRefreshToken = vsClientCredentials.Length > 1 ? vsClientCredentials[1] : "";
		}

		private void _LoadTokens()
		{
			string sStored = m_aSettings.GetValue(m_sSettingName);
			try
			{
				if (!string.IsNullOrEmpty(sStored))
				{
					LoadCredential(m_aCrypt.Decrypt(sStored).Split('&'));
					m_dtAccessTokenExpires = m_aSettings.GetDateTimeValue(m_sSettingName + "_AccessTokenExpires");
				}
			}
			catch (Exception e)
			{
				App.Singleton.Logging.Exception(e, "Load the tokens of " + m_sName);
				m_sAccessToken = "";
				m_sRefreshToken = "";
			}
			m_nState = GetAuthState();
			m_nOAuthState = (m_nState == CloudState.Authorized) ? OAuthState.Authorized : OAuthState.Null;
		}

		public override void DeleteTokenSecret()
		{
			m_fnPending = null;
			Cancel();
			m_sAccessToken = "";
			m_sRefreshToken = "";
			m_dtAccessTokenExpires = DateTime.MinValue;
			m_aSettings.SetValue(m_sSettingName, "");
			m_nOAuthState = OAuthState.Null;
			State = CloudState.NONE;
		}

		public void DeleteCredentials()
		{
			DeleteTokenSecret();
		}

		protected CloudState GetAuthState()
		{
			return (m_sAccessToken != "" || m_sRefreshToken != "") ? CloudState.Authorized : CloudState.NONE;
		}

		//------------------------------------------------------------------------------------------------------
		// Operations
		//------------------------------------------------------------------------------------------------------
		public virtual void FindAllFiles()
		{
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
		}

		public void PullFile(string sCloudFileName, string sLocalFilePath)
		{
			if (_Queued(() => PullFile(sCloudFileName, sLocalFilePath)))
				return;
			m_sFileNameToPull = sCloudFileName;
			m_sFileToPull = sLocalFilePath;
			State = CloudState.PullingFile;
			_Prepare();
		}

		public void PushFile(string sLocalFilePath, string sCloudFileName, DateTime dtModified)
		{
			if (_Queued(() => PushFile(sLocalFilePath, sCloudFileName, dtModified)))
				return;
			m_sFileToPush = sLocalFilePath;
			m_sFileNameToPush = sCloudFileName;
			m_tFileToPushModified = dtModified;
			State = CloudState.PushingFile;
			_Prepare();
		}

		public void DeleteFile(string sCloudFileName)
		{
			if (_Queued(() => DeleteFile(sCloudFileName)))
				return;
			m_sFileNameToDelete = sCloudFileName;
			State = CloudState.DeletingFile;
			_Prepare();
		}

		/// <summary>
		/// While an operation runs (the list WalletManager asks for on every return to the list), the
		/// next one waits for its end.
		/// </summary>
		private bool _Queued(Action fnOperation)
		{
			if (m_nState != CloudState.FindingAllFiles && m_nState != CloudState.PullingFile &&
				m_nState != CloudState.PushingFile && m_nState != CloudState.DeletingFile)
				return false;
			m_fnPending = fnOperation;
			return true;
		}

		private void _RunPending()
		{
			Action fnPending = m_fnPending;
			m_fnPending = null;
			if (fnPending != null)
				fnPending();
		}

		/// <summary>
		/// Runs the operation set in State once the access token is valid: an expired one is first
		/// refreshed with the refresh token.
		/// </summary>
		protected void _Prepare()
		{
			m_nPreparedState = m_nState;
			if (GetAuthState() != CloudState.Authorized)
				OnCancelledComplete(new AsyncCompletedEventArgs(new InvalidOperationException(m_sDisplayName + " is not connected"), false, null));
			else if (m_sRefreshToken != "" && DateTime.Now.AddSeconds(30) >= m_dtAccessTokenExpires)
				_Prepare_RefreshToken();
			else
				OnPrepare_Finish();
		}

		protected virtual void _Prepare_RefreshToken()
		{
			Dictionary<string, string> vParams = new Dictionary<string, string>();
			vParams["grant_type"] = "refresh_token";
			vParams["refresh_token"] = m_sRefreshToken;
			vParams["client_id"] = m_sClientId;
			ExtendRefreshTokenParams(vParams);
			_PostTokenRequest(vParams, TOKEN_REFRESH);
		}

		protected virtual void OnPrepare_Finish()
		{
			switch (m_nState)
			{
				case CloudState.FindingAllFiles: _FindAllFiles_AfterPrepare(); break;
				case CloudState.PullingFile: _PullFile_AfterPrepare(); break;
				case CloudState.PushingFile: _PushFile_AfterPrepare(); break;
				case CloudState.DeletingFile: _DeleteFile_AfterPrepare(); break;
			}
		}

		/// <summary>
		/// Stops the running request, a sign-in included; the operation ends as cancelled.
		/// </summary>
		public override void Cancel()
		{
			_StopLoopback();
			if (m_aWebClient.IsBusy)
			{
				// The stopped client's completion is dropped, so the next request need not wait for it.
				WebClient aStopped = m_aWebClient;
				m_aWebClient = _CreateWebClient();
				aStopped.CancelAsync();
			}
			if (base.State == OAuthState.TemporaryCredentials || base.State == OAuthState.RequestingToken)
			{
				m_sAccessToken = "";
				m_sRefreshToken = "";
				_LoadTokens();
			}
			else if (m_nState == CloudState.FindingAllFiles || m_nState == CloudState.PullingFile ||
				m_nState == CloudState.PushingFile || m_nState == CloudState.DeletingFile)
				OnCancelledComplete(new AsyncCompletedEventArgs(null, true, null));
		}

		public virtual void Dispose()
		{
			_StopLoopback();
			m_aWebClient.Dispose();
			m_nState = CloudState.Disposed;
		}

		//------------------------------------------------------------------------------------------------------
		// Completion
		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// A failed or cancelled operation ends with its own event.
		/// </summary>
		protected virtual void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
		{
			State = GetAuthState();
			switch (m_nPreparedState)
			{
				case CloudState.FindingAllFiles: OnFindAllFilesCompleted(new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs)); break;
				case CloudState.PullingFile: OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs)); break;
				case CloudState.PushingFile: OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs)); break;
				case CloudState.DeletingFile: OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs)); break;
			}
		}

		protected void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e)
		{
			if (FindAllFilesCompleted != null)
				FindAllFilesCompleted(this, e);
			_RunPending();
		}

		protected void OnPullFileCompleted(CloudPullFileAsyncCompletedEventArgs e)
		{
			if (PullFileCompleted != null)
				PullFileCompleted(this, e);
			_RunPending();
		}

		protected void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e)
		{
			if (PushFileCompleted != null)
				PushFileCompleted(this, e);
			_RunPending();
		}

		protected void OnDeleteFileCompleted(CloudDeleteFileAsyncCompletedEventArgs e)
		{
			if (DeleteFileCompleted != null)
				DeleteFileCompleted(this, e);
			_RunPending();
		}

		//------------------------------------------------------------------------------------------------------
		// Requests
		//------------------------------------------------------------------------------------------------------
		protected void _DownloadString(Uri aUri, object oUserState)
		{
			m_aWebClient.DownloadStringAsync(_MapUri(aUri), oUserState);
		}

		protected void _UploadString(Uri aUri, string sMethod, string sData, object oUserState)
		{
			m_aWebClient.UploadStringAsync(_MapUri(aUri), sMethod, sData, oUserState);
		}

		protected void _UploadData(Uri aUri, string sMethod, byte[] vData, object oUserState)
		{
			m_aWebClient.UploadDataAsync(_MapUri(aUri), sMethod, vData, oUserState);
		}

		protected void _DownloadFile(Uri aUri, string sDestFile, object oUserState)
		{
			m_aWebClient.DownloadFileAsync(_MapUri(aUri), sDestFile, oUserState);
		}

		/// <summary>
		/// With the settings value WalletManager_CloudServer, https://HOST/PATH?Q goes to
		/// SERVER/HOST/PATH?Q.
		/// </summary>
		private static string _MapUrl(string sUrl)
		{
			string sServer = App.Singleton.Settings.GetValue(SETTING_CLOUDSERVER);
			if (string.IsNullOrEmpty(sServer) || !sUrl.StartsWith("https://"))
				return sUrl;
			return sServer.TrimEnd('/') + "/" + sUrl.Substring("https://".Length);
		}

		private static Uri _MapUri(Uri aUri)
		{
			return new Uri(_MapUrl(aUri.OriginalString));
		}

		/// <summary>
		/// A new client whose completions go to the handlers while it is the current one. The headers
		/// are cleared after each request: every request sets those it needs.
		/// </summary>
		private WebClient _CreateWebClient()
		{
			WebClient aClient = new WebClient();
			aClient.DownloadStringCompleted += (s, e) => { if (_Ended(s)) OnDownloadStringCompleted(s, e); };
			aClient.UploadStringCompleted += _WebClient_UploadStringCompleted;
			aClient.UploadDataCompleted += (s, e) => { if (_Ended(s)) OnUploadDataCompleted(s, e); };
			aClient.DownloadFileCompleted += (s, e) => { if (_Ended(s)) OnDownloadFileCompleted(s, e); };
			return aClient;
		}

		private bool _Ended(object oClient)
		{
			if (oClient != m_aWebClient)
				return false;
			m_aWebClient.Headers.Clear();
			return true;
		}

		/// <summary>
		/// Token responses are handled here; a failed upload ends the operation unless its HTTP
		/// status is the one to ignore (409: the folder to create is there already).
		/// </summary>
		private void _WebClient_UploadStringCompleted(object oSender, UploadStringCompletedEventArgs e)
		{
			if (!_Ended(oSender))
				return;
			int nIgnoreStatus = m_nIgnoreUploadStringStatusCode;
			m_nIgnoreUploadStringStatusCode = 0;
			string sAction = e.UserState as string;
			if (sAction == TOKEN_REQUEST || sAction == TOKEN_REFRESH || sAction == TOKEN_CHECK)
			{
				_OnTokenResponse(e);
				return;
			}
			HttpWebResponse aResponse = (e.Error as WebException)?.Response as HttpWebResponse;
			bool fIgnored = nIgnoreStatus != 0 && aResponse != null && (int)aResponse.StatusCode == nIgnoreStatus;
			if (e.Cancelled || (e.Error != null && !fIgnored))
				OnCancelledComplete(e);
			else
				OnUploadStringCompleted(oSender, e);
		}

		//------------------------------------------------------------------------------------------------------
		private static string _RandomString()
		{
			return _Base64Url(RandomNumberGenerator.GetBytes(32));
		}

		private static string _Base64Url(byte[] vData)
		{
			return Convert.ToBase64String(vData).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}
	}
}

// The app's namespace, which CloudMagenta imports; nothing else of it is here.
namespace BotWallet.Droid
{
}
