/*
 * Connects the app to one cloud storage service through OAuth2 and keeps all its files in one app
 * folder. Sign-in runs a chain of two token requests: an identity refresh token becomes a compact
 * token, and the compact token becomes the bearer token used on every storage request. Each public
 * operation sets State and calls the base _Prepare. OnPrepare_Finish then creates the app folder,
 * and the folder-created callback sends the request that matches State. Each reply comes back
 * through a completion handler chosen by the action tag given with the request; the handler resets
 * State and raises that operation's event.
 */
using System.Net;
using System.Net.Sockets;
using Galvira.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using Java.Lang.Reflect;
using BotWallet.Droid;
using Quatetec.Helper;

namespace Galvira.Util
{
  /// <summary>
  /// Summary description for CloudMagenta.
  /// </summary>
  public class CloudMagenta : OAuth2CloudService
  {
    public const string SERVICENAME = "Magenta";
    public const string SERVICEDISPLAYNAME = "MagentaCLOUD";

    /// <summary>
    /// Client id sent only in the second token exchange, the one that trades the compact token for
    /// the storage access token.
    /// </summary>
    private string m_sClientIdRes;
    private string m_sRootUrl = "https://api.magentacloud.de/2.1/";
    /// <summary>
    /// Folder that holds every file this class lists, uploads, downloads or deletes; the path is
    /// passed as a query or form value on each request.
    /// </summary>
    protected string m_sAppFolderName = "/Quatetec";

    /// <summary>
    /// Set from the compact token received at the second stage of the token chain.
    /// </summary>
    private string m_sCompactToken = "";
    /// <summary>
    /// Refresh token from the first stage of the token chain; it is saved as the third part of the
    /// stored credential.
    /// </summary>
    private string m_sInitialRefreshToken = "";
    private string _boundary = DateTime.Now.Ticks.ToString("x");

    // public
    // constructors
    public CloudMagenta(string sClientIdAuth, string sClientIdRes, string sClientSecret)
      : base(SERVICENAME, SERVICEDISPLAYNAME, sClientIdAuth, sClientSecret, false)
    {
      m_sClientIdRes = sClientIdRes;

      // The scope requests a refresh token from the identity provider; the storage scope is asked
      // for later, in HandleCheckForAccessToken.
      m_sRequestedScope = "openid hidrive_auth offline_access";
      m_sDiscoveryUrl = "";

      m_bUseWebView = true;

      m_aUrls = new Dictionary<string, string>();
      // Needs m_aUrls to exist first, so the dictionary is created on the line before.
      SetUrls();

      // The product id, lower-cased, picks the folder of the helper script on the app's own
      // server.
      String sLang = Galvira.AppBase.App.Singleton.Manifest.AppProductID.ToLower();
      string sAppUrl = "https://quatetec.example/scripts/products/" + sLang + "/extauth/TelekomCloud.php";
      string sRedirectUrl = "smptelekom://TelekomActivity";
      // The script URL is given twice, with action=get and action=reset; both pass the
      // installation GUID and language so the server can tell installs apart.
      SetRedirectUrl(sRedirectUrl,
                     sAppUrl + "?action=get&guid=" + Galvira.AppBase.App.Singleton.Manifest.AppInstallationGUID
                     + "&lang=" + Galvira.AppBase.App.Singleton.Manifest.LanguageId,
                     sAppUrl  + "?action=reset&guid=" + Galvira.AppBase.App.Singleton.Manifest.AppInstallationGUID
                     + "&lang=" + Galvira.AppBase.App.Singleton.Manifest.LanguageId
                    );
    }

    // public
    // implementation of abstract members

    // configure base urls for json requests for this service
    // in descr, see http://developer.hicloud.com/hidrive/
    protected override void SetUrls()
    {
      m_aUrls["authnz.oauth2.authorize"] = "https://accounts.login.idm.telekom.com/oauth2/auth";
      m_aUrls["authnz.oauth2.tokens"] = "https://accounts.login.idm.telekom.com/oauth2/tokens";
      m_aUrls["authnz.oauth2.res.tokens"] = "https://www.magentacloud.de/oauth2/token";
      m_aUrls["authnz.signout"] = "https://not-implemented-yet";
      // Upload and file share one endpoint; the HTTP method and query parameters decide what the
      // request does.
      m_aUrls["res.folder"] = m_sRootUrl + "dir/";
      m_aUrls["res.upload"] = m_sRootUrl + "file/";
      m_aUrls["res.file"] = m_sRootUrl + "file/";
    }

    protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
    {
    }

    protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
    {
    }


    public override void Dispose()
    {
      base.Dispose();
    }

    // Access token is needed in all web requests
    protected override void SetupWebClientAuthHeaders()
    {
      // Must run before each storage request, because m_sAccessToken can change after a refresh.
      m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
    }

    /// <summary>
    /// Starts the token chain at its first stage with an empty access token, so the stored refresh
    /// token is redeemed again rather than an old access token being reused.
    /// </summary>
    protected override void _Prepare_RefreshToken()
    {
      // an access token may be there since last time - pass empty
      HandleCheckForAccessToken("", m_sRefreshToken, DateTime.Now, "userinfo");
    }

    protected override void OnPrepare_Finish()
    {
      // Every operation waits for the folder request to finish, so the app folder is in place
      // before the file request is sent.
      _CreateAppFolder();
    }

    protected void _OnFolderCreated()
    {
      // Sends the request for the operation recorded in State; any other state does nothing here.
      switch (State)
      {
        case CloudState.PushingFile: _PushFile_AfterPrepare(); break;
        case CloudState.PullingFile: _PullFile_AfterPrepare(); break;
        case CloudState.FindingAllFiles: _FindAllFiles_AfterPrepare(); break;
        case CloudState.DeletingFile: _DeleteFile_AfterPrepare(); break;
      }
    }

    private void _CreateAppFolder()
    {
      SetupWebClientAuthHeaders();

      Dictionary<string, string> postParameters = new Dictionary<string, string>();
      postParameters.Add("path", m_sAppFolderName);

      m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
      // 409 Conflict is stored as the status to ignore for this request, since the folder may
      // already exist from an earlier run.
      m_nIgnoreUploadStringStatusCode = (int)HttpStatusCode.Conflict;

      // the resulting requeststring is the same for form-urlencoded and query
      _UploadString(new Uri(m_aUrls["res.folder"]), "POST",
                 WebHelper.GetQueryString(postParameters), "CREATE_APP_FOLDER");
    }

    public override void FindAllFiles()
    {
      // The state must be set before _Prepare, because _OnFolderCreated and the completion
      // handlers pick their next step from it.
      m_nState = CloudState.FindingAllFiles;
      _Prepare();
    }

    protected override void _FindAllFiles_AfterPrepare()
    {
      _FindAllFiles_FindAllFiles();
    }

    private void _FindAllFiles_FindAllFiles()
    {
      SetupWebClientAuthHeaders();
      string url = this.m_aUrls["res.folder"];
      url += "?path=" + m_sAppFolderName;
      // Only the listed member fields are requested; these are the names _GetFileInfo reads.
      url += "&fields=members.name,members.id,members.mtime,members.size";
      _DownloadString(new Uri(url), "FIND_ALL_FILES");
    }

    protected override void _PushFile_AfterPrepare()
    {
      _PushFile_PushFile();
    }

    private void _PushFile_FindFile()
    {
    }

    private void _PushFile_PushFile()
    {
      SetupWebClientAuthHeaders();
      m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
      string url = this.m_aUrls["res.upload"];
      // The file name is percent-encoded, so a space in it goes out as %20. mtime is the file's
      // modification time as a whole-second timestamp.
      url += "?dir=" + m_sAppFolderName + "&name=" + UrlQueryParam.PercentEncode(m_sFileNameToPush);
      string modified = TimeHelper.GetTimestamp(m_tFileToPushModified, false).ToString();
      url += "&mtime=" + modified;

      // The whole file is read into memory and sent as one body.
      byte[] bytes = File.ReadAllBytes(m_sFileToPush);

      MemoryStream memStream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(memStream);
      writer.Write(bytes);

      try
      {
        // A WebException thrown at the time of the call is handled below; errors that arrive later
        // go to OnUploadDataCompleted.
        _UploadData(new Uri(url), "PUT", memStream.ToArray(),  "UPLOAD_FILE");
      }
      catch (System.Net.WebException ex)
      {
        if (ex.Response != null)
        {
          using (var responseStream = ex.Response.GetResponseStream())
          {
            if (responseStream != null)
              using (var reader = new StreamReader(responseStream))
              {
                string strDebIt = reader.ReadToEnd();
              }
          }

        }
        // The push ends with the error, as a failed upload does.
        OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, "UPLOAD_FILE"));
      }
    }

    protected override void _PullFile_AfterPrepare()
    {
      _PullFile_PullFile();
    }


    public void _PullFile_PullFile()
    {
      SetupWebClientAuthHeaders();
      string url = this.m_aUrls["res.file"];
      // Only the file name part of m_sFileNameToPull is used, so any folder it names is replaced
      // by the app folder.
      url += "?path=" + m_sAppFolderName + "/" + UrlQueryParam.PercentEncode(Path.GetFileName(m_sFileNameToPull));
      // The download goes to a temp file first; the temp and destination paths travel as the user
      // state so OnDownloadFileCompleted can move the file into place.
      string sTempFile = Path.GetTempFileName();

      m_sCurrentAction = "DOWNLOAD_FILE";
      _DownloadFile(new Uri(url), sTempFile, new string[] { sTempFile, m_sFileToPull });
    }

    private void _FindFileByName(string sFilename)
    {
      SetupWebClientAuthHeaders();
      m_sFilenameToFind = sFilename;
      // Builds the lookup URL from the root URL and a drive path rather than from m_aUrls; the
      // FIND_FILE reply is read in OnDownloadStringCompleted.
      string url = m_sRootUrl + "/drive/special/approot:/" + m_sFilenameToFind;
      m_sCurrentAction = "FIND_FILE";
      _DownloadString(new Uri(url), "FIND_FILE");
    }

    private void _FindFileByName_Finish(string sId, string sDownloadUri)
    {
    }

    protected override void _DeleteFile_AfterPrepare()
    {
      _DeleteFile_DeleteFile();
    }

    private void _DeleteFile_DeleteFile()
    {
      SetupWebClientAuthHeaders();
      string url = this.m_aUrls["res.file"];
      // The file name is percent-encoded in the path, just as in pull and push.
      url += "?path=" + m_sAppFolderName + "/" + UrlQueryParam.PercentEncode(m_sFileNameToDelete);

      // The DELETE is sent through the string upload with an empty body, so its completion is
      // handled in OnUploadStringCompleted under the DELETE_FILE tag.
      _UploadString(new Uri(url), "DELETE", "", "DELETE_FILE");
    }

    protected override void _StoreTokens()
    {
      m_aSettings.SetValue(m_sSettingName, m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken + "&" + m_sInitialRefreshToken));
      m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
      Galvira.AppBase.App.Singleton.Logging.Message("XXX" + m_strLog, false, false);
    }

    protected override void LoadCredential(string[] vsClientCredentials)
    {
      base.LoadCredential(vsClientCredentials); // call parent's LoadCredential to parse the base info
      // Expects at least three elements; a shorter array throws IndexOutOfRangeException here.
      m_sInitialRefreshToken = vsClientCredentials[2];
    }

    protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
    {
      AsyncCompletedEventArgs eError = null;
      // Tags are the action strings passed to _UploadString. CHECK_FOR_ACCESS_TOKEN matches no
      // branch here, so nothing is raised for it in this override.
      string sAction = e.UserState.ToString();

      try
      {
        if (sAction == "CREATE_APP_FOLDER")
        {
          _OnFolderCreated();
        }

        else if (sAction == "DELETE_FILE")
        {
          CloudDeleteFileAsyncCompletedEventArgs eArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
          // State goes back to Authorized before the event fires, so a handler can start the next
          // operation at once.
          State = CloudState.Authorized;
          OnDeleteFileCompleted(eArgs);
          return;
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        // Any exception from the next step, including one thrown while sending the follow-up
        // request, ends the running operation through OnCancelledComplete.
        eError = new AsyncCompletedEventArgs(ex, false, e.UserState);
      }

      if (eError != null)
      { // Does not necessarily mean an error
        OnCancelledComplete(eError);
      }
    }

    protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
    {
      AsyncCompletedEventArgs eError = null;

      string sAction = e.UserState.ToString();

      try
      {
        if (sAction == "FIND_APP_FOLDER")
        {
          // After the app folder is found, the running operation picks the next request; a pull
          // looks the file up by name.
          if (m_nState == CloudState.FindingAllFiles)
          {
            _FindAllFiles_FindAllFiles();
          }
          else if (m_nState == CloudState.PushingFile)
          {
            _PushFile_FindFile();
          }
          else if (m_nState == CloudState.PullingFile)
          {
            this._FindFileByName(Path.GetFileName(m_sFileToPull));
          }
        }

        else if (sAction == "FIND_ALL_FILES")
        {
          List<CloudFile> aFileInfoList = new List<CloudFile>();
          CloudFindAllFilesAsyncCompletedEventArgs eArgs = null;

          JsonParser aJsonParser = new JsonParser(e.Result);
          JsonValue aJsonValue = aJsonParser.Parse();
          Dictionary<string, JsonValue> root = aJsonValue.Value as Dictionary<string, JsonValue>;
          // Throws KeyNotFoundException if the reply has no members array; the catch below then
          // ends the listing with that error.
          JsonValue aFileArray = root["members"];

          JsonValue[] vaFiles = aFileArray.ValueAsArray;
          foreach (JsonValue aFile in vaFiles)
          {
            Dictionary<string, JsonValue> aFileObject = aFile.Value as Dictionary<string, JsonValue>;
            string sName = aFileObject["name"].ValueAsString;
            // An entry that _GetFileInfo cannot read comes back as null and is left out, so one
            // bad entry does not fail the whole list.
            CloudFile aFileInfo = _GetFileInfo(aFile);
            if (aFileInfo != null)
            {
              aFileInfoList.Add(aFileInfo);
            }
          }

          eArgs = new CloudFindAllFilesAsyncCompletedEventArgs(aFileInfoList.ToArray(), e);
          State = CloudState.Authorized;
          OnFindAllFilesCompleted(eArgs); // Fire event
          return;
        }

        else if ((sAction == "FIND_FILE"))
        {
          JsonParser aJsonParser = new JsonParser(e.Result);
          JsonValue aJsonValue = aJsonParser.Parse();
          Dictionary<string, JsonValue> root = aJsonValue.Value as Dictionary<string, JsonValue>;
          // Get download URL and file id
          string sFileDownoadUri = root["@content.downloadUrl"].ValueAsString;
          string sFileId = root["id"].ValueAsString;

          _FindFileByName_Finish(sFileId, sFileDownoadUri);

        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        eError = new AsyncCompletedEventArgs(ex, false, e.UserState);
      }

      if (eError != null)
      { // Does not necessarily mean an error
        OnCancelledComplete(eError);
      }
    }

    protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
    {
      CloudState nOldState = State;
      // The previous state is kept before it is reset, because it decides which completion event
      // reports the failure.
      State = GetAuthState();

      EventArgs eArgs = null;
      switch (nOldState)
      {
        // Listing and pull get a typed event with a null or unchanged payload; other states, such
        // as deleting, get no typed event and fall through to the base class.
        case CloudState.FindingAllFiles: eArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs); break;
        case CloudState.PullingFile: eArgs = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs); break;
        case CloudState.PushingFile: eArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs); break;
      }
      if (eArgs != null)
      {
        switch (nOldState)
        {
          case CloudState.FindingAllFiles: OnFindAllFilesCompleted(eArgs as CloudFindAllFilesAsyncCompletedEventArgs); break;
          case CloudState.PullingFile: OnPullFileCompleted(eArgs as CloudPullFileAsyncCompletedEventArgs); break;
          case CloudState.PushingFile: OnPushFileCompleted(eArgs as CloudPushFileAsyncCompletedEventArgs); break;
        }
      }
      else
      { // Go to default
        base.OnCancelledComplete(aAsyncArgs);
      }
    }

    public override string BuildAuthorizationUrl()
    {
      // Adds a display parameter to the authorization URL that the base class builds.
      return base.BuildAuthorizationUrl() + "&display=x-mobile";
    }

    protected override bool HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, string sScope)
    {

      // We get here only after succesful auth or refresh - redeem the access token now

      if (sScope == "userinfo")
      {
        m_sInitialRefreshToken = sRefreshToken;
        Dictionary<string, string> postParameters = new Dictionary<string, string>();

        postParameters.Add("client_id", m_sClientId);         // CloudMagenta does not support http auth headers
        postParameters.Add("grant_type", "refresh_token");

        m_sRefreshToken = sRefreshToken;
        postParameters.Add("refresh_token", sRefreshToken);

        postParameters.Add("scope", "hidrive_auth");

        postParameters.Add("redirect_uri", m_sRedirectUrl);

        m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
        _UploadString(new Uri(m_aUrls["authnz.oauth2.tokens"]), "POST",
                     WebHelper.GetQueryString(postParameters), "CHECK_FOR_ACCESS_TOKEN");
      }
      else if (sScope == "hidrive_auth")
      {
        // access token needed for requests
        m_sRefreshToken = sRefreshToken;
        m_sCompactToken = sAccessToken;

        Dictionary<string, string> postParameters = new Dictionary<string, string>();

        postParameters.Add("client_id", m_sClientIdRes);         // CloudMagenta does not support http auth headers
        postParameters.Add("client_secret", m_sClientSecret);         // CloudMagenta does not support http auth headers
        postParameters.Add("grant_type", "compact_token");
        postParameters.Add("compact_token", sAccessToken);

        m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
        _UploadString(new Uri(m_aUrls["authnz.oauth2.res.tokens"]), "POST",
                     WebHelper.GetQueryString(postParameters), "CHECK_FOR_ACCESS_TOKEN");
      }
      else
      {
        // Any other scope is the last stage. The access token and expiry are stored and true is
        // returned; the two request-sending stages return false.
        m_sAccessToken = sAccessToken;
        m_dtAccessTokenExpires = dtAccessTokenExpires;
        return true;
      }

      return false;
    }

    protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
    {
      CloudPushFileAsyncCompletedEventArgs eArgs = null;

      // A cancelled call, an error or a null result all report a push with no file info.
      if (e.Cancelled || e.Error != null || e.Result == null)
      {
        if (e.Error != null)
        {
          Console.WriteLine("Error on UploadData: " + e.Error.Message + " " + e.UserState?.ToString());
          Galvira.AppBase.App.Singleton.Logging.Message("Error on UploadData: " + e.Error.Message + " " + e.UserState?.ToString(), true, false);
        }
        else
          Console.WriteLine("UploadData cancelled");

        eArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
      }
      else
      {
        string sAction = e.UserState.ToString();

        if (sAction == "UPLOAD_FILE")
        {
          CloudFile aFileInfo = null;
          try
          {
            string str = Encoding.UTF8.GetString(e.Result);

            // The upload reply is a single file object, read the same way as one entry of a folder
            // listing.
            JsonValue aJsonValue = JsonValue.Parse(str);

            aFileInfo = _GetFileInfo(aJsonValue);

            eArgs = new CloudPushFileAsyncCompletedEventArgs(aFileInfo, e);
          }
          catch (Exception ex)
          {
            AsyncCompletedEventArgs eError = new AsyncCompletedEventArgs(ex, false, e.UserState);
            // If the reply cannot be read, the push still completes, carrying the exception and no
            // file info.
            eArgs = new CloudPushFileAsyncCompletedEventArgs(null, eError);
          }
        }
      }

      State = GetAuthState();

      OnPushFileCompleted(eArgs);
    }

    protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
      string[] vsTempFiles = (string[])e.UserState;
      string sTemp = vsTempFiles[0];
      string sDest = vsTempFiles[1];

      // The destination is replaced only when the download succeeded, so a failed or cancelled
      // pull leaves the previous file in place and the temp file goes.
      if (e.Error == null && !e.Cancelled)
      {
        File.Delete(sDest);
        File.Move(sTemp, sDest);
      }
      else
        File.Delete(sTemp);

      State = GetAuthState();

      // The pulled path is reported in both the success and the failure case.
      OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
    }

    private static CloudFile _GetFileInfo(JsonValue aFileObject)
    {
      try
      {
        CloudFile aFileInfo = new CloudFile();

        aFileInfo.FileName = aFileObject["name"].ValueAsString;
        // The API returns names percent-encoded, so "a%20b.txt" is decoded to "a b.txt" to match
        // the local name that was encoded on push.
        aFileInfo.FileName = UrlQueryParam.PercentDecode(aFileInfo.FileName);
        // The size is cast to int, so any value larger than int.MaxValue does not fit.
        aFileInfo.FileSize = (int)aFileObject["size"].ValueAsNumber;
        string sTimestamp = aFileObject["mtime"].ValueAsString;
        try
        {
          // mtime is read as whole seconds in an Int32. Text that is not a number gives
          // DateTime.MinValue, but an overflow or a missing key is caught by the outer catch and
          // makes the whole entry null.
          aFileInfo.Modified = TimeHelper.GetDateTime(Convert.ToInt32(sTimestamp), false);
        }
        catch (FormatException)
        {
          aFileInfo.Modified = DateTime.MinValue;
        }

        aFileInfo.RevisionID = aFileObject["id"].ValueAsString;

        return aFileInfo;
      }
      catch (Exception) { return null; }
    }

    /// <summary>
    /// Modified times go to and from the service in whole seconds only, both on push (mtime) and in
    /// _GetFileInfo.
    /// </summary>
    public override bool SupportsModifiedTimeMilliseconds
    {
      get { return false; }
    }
  }
}
