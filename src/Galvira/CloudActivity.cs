/*
 * Runs an OAuth2 sign-in for one cloud service and reports the outcome through the static
 * OAuthResultEvent. Callers set OAuthParam, OAuthNameParam, OAuthDisplayNameParam and Cloud before
 * the activity starts, because the constructor and OnCreate read them. The action button calls
 * Cloud.DoAuth. When the service raises Authorization, the authorization URL is opened either in
 * the embedded WebView or by an ACTION_VIEW intent. The redirect URL then reaches SaveCode, either
 * from a WebView page start or from OnNewIntent, and SaveCode turns it into a token. _UpdateState
 * rebuilds labels, buttons and the progress dialog from Cloud.OAuthState after each step, and
 * OnDestroy detaches from the shared service.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Net;
using Android.Util;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.Util;
using Quatetec.Helper;

namespace Galvira
{
    /// <summary>
    /// Inputs arrive through static fields and the result leaves through a static event. These
    /// statics are shared by every instance of this activity.
    /// </summary>
    [Activity]
    public class CloudActivity : Activity
    {
        private const string                LOGTAG = "CloudActivity";

        private OAuth2CloudService          m_aOAuth;
        private string                      m_sOAuthName;
        private string                      m_sOAuthDisplayName;
        private string                      m_sAppName;

        private ImageView                   m_aTitleIcon;                       // The OAuth logo.
        private TextView                    m_aTitleLabel;                      // The OAuth section header.
        private TextView                    m_aPromptLabel;                     // Some text.
        private TextView                    m_aStatusLabel;                     // Changes with state.
        private Button                      m_aActionButton;                    // Changes with state.
        private Button                      m_aDeleteButton;                    // Changes with state.
        private Button                      m_aOKButton;                        // Changes with state.
        private WebView                     m_aWebView;                         // Web authorization.
        private CustWebViewClient           m_aWebClient;                       // We need access on state
        /// <summary>
        /// Shared by every instance and read through Cloud. OnCreate subscribes to its events, so
        /// it must be set before the activity is created.
        /// </summary>
        private static OAuth2CloudService   m_aCloud;                           // The current cloud service.
        /// <summary>
        /// Set once a redirect URL has been accepted. After that, every page start in the WebView
        /// is stopped and blanked without calling SaveCode again, so the code is handed over only
        /// once.
        /// </summary>
        private bool                        m_bCodeReceived;
        private ProgressDialog              m_aProgressDialog;                  // Useful things take a while.
        /// <summary>
        /// Set only by _SetResult, and true only for a Canceled result. It stays false when the
        /// activity is destroyed without passing through _SetResult.
        /// </summary>
        private bool                        m_fDoCancelOnDestroy;               // True if we get destroyed by the back button.

        /// <summary>
        /// Static, so subscribers stay attached across activity instances. OnOAuthResultEvent
        /// raises it with the current activity as sender.
        /// </summary>
        public static event EventHandler<OAuthResultEventArgs> OAuthResultEvent;// OAuth result delegate.

        /// <summary>
        /// Read once, in the constructor. A change made after the activity is created does not
        /// reach that instance.
        /// </summary>
        public static OAuth2CloudService OAuthParam = null;

        public static string OAuthNameParam = null;

        public static string OAuthDisplayNameParam = null;


        public static OAuth2CloudService Cloud
        {
            get { return m_aCloud; }
            set { m_aCloud = value; }
        }

        /// <summary>
        /// Copies the static parameters into instance fields. The app's full name is used later in
        /// the Authorized status text.
        /// </summary>
        public CloudActivity()
        {
            m_aOAuth            = OAuthParam;
            m_sOAuthName        = OAuthNameParam;
            m_sOAuthDisplayName = OAuthDisplayNameParam;
            m_sAppName          = App.Singleton.Manifest.AppFullName;
        }

        protected override void OnCreate(Bundle aBundle)
        {
            base.OnCreate (aBundle);

            SetContentView(Resource.Layout.cloudactivity);
            m_aWebView = (WebView)FindViewById(Resource.Id.cloud_webview);
            m_aWebView.Settings.JavaScriptEnabled       = true; // Specifies whether the WebView should enable support for the "JavaScript"
            m_aWebView.Settings.BuiltInZoomControls     = true;
            m_aWebView.Settings.DisplayZoomControls     = false;
            // Stays hidden until _UpdateState reaches TemporaryCredentials with UseWebView set.
            m_aWebView.Visibility                       = ViewStates.Gone;
            m_bCodeReceived                             = false;
            // The client raises PageStarted with the URL in UserState, which lets redirects inside
            // the WebView be caught before their page is shown.
            m_aWebClient                                = new CustWebViewClient();
            m_aWebClient.PageStarted                   += WebClient_PageStarted;
            m_aWebView.SetWebViewClient(m_aWebClient);
            var aBackBtn                                = (ImageButton)FindViewById(Resource.Id.cloudactivity_backbutton);

            m_aTitleIcon    = (ImageView) FindViewById(Resource.Id.cloudactivity_titleicon);
            m_aTitleLabel   = (TextView)  FindViewById(Resource.Id.cloudactivity_titlelabel);
            m_aPromptLabel  = (TextView)  FindViewById(Resource.Id.cloudactivity_promptlabel);
            m_aStatusLabel  = (TextView)  FindViewById(Resource.Id.cloudactivity_statuslabel);
            m_aActionButton = (Button)    FindViewById(Resource.Id.cloudactivity_actionbutton);
            m_aDeleteButton = (Button)    FindViewById(Resource.Id.cloudactivity_deletebutton);
            m_aOKButton     = (Button)    FindViewById(Resource.Id.cloudactivity_okbutton);

            var    aCancelBtn       = (Button)    FindViewById(Resource.Id.cloudactivity_cancelbutton);

            m_aActionButton.Click  += ActionButton_Click;
            m_aDeleteButton.Click  += DeleteButton_Click;
            // These are removed again in OnDestroy. The service may raise them off the UI thread,
            // so both handlers marshal through RunOnUiThread.
            Cloud.Authorization    += OAuth_Authorization;
            Cloud.Authorized       += OAuth_Authorized;
            m_aOKButton.Click      += OKButton_Click;
            aCancelBtn.Click       += CancelButton_Click;
            aBackBtn.Click         += BackButton_Click;

            // Resources are looked up by the lowercased service name. A service named Foo uses
            // drawable foo and the strings oauthactivity_titlelabel_foo and
            // oauthactivity_promptlabel_foo, so every service needs all three resources.
            var sCloudId = m_aOAuth.Name.ToLower();
            m_aTitleIcon.SetImageDrawable(GetDrawableByName(sCloudId));
            m_aTitleLabel.Text = GetStringByName("oauthactivity_titlelabel_" + m_aOAuth.Name.ToLower());
            m_aPromptLabel.Text = GetStringByName("oauthactivity_promptlabel_" + m_aOAuth.Name.ToLower());
        }

        /// <summary>
        /// Runs for each page the WebView starts loading. Once a URL has been accepted, loading is
        /// stopped so the redirect target is never displayed, and about:blank is loaded in its
        /// place. The about:blank check keeps the blank page's own start from loading it again.
        /// </summary>
        private void WebClient_PageStarted(object sender, AsyncCompletedEventArgs e)
        {
            string url          = (string)e.UserState;
            // The || short-circuit skips SaveCode after a code was received, so the token is
            // requested only once per activity.
            bool   bProceedCode = m_bCodeReceived||SaveCode((url));

            if(bProceedCode==true)
            {
                m_aWebView.StopLoading();
                if(url != "about:blank")
                    m_aWebView.LoadUrl("about:blank");
                m_bCodeReceived = true;
            }
        }

        // ------------------------------------------------------------------------
        #region Activity Overrides

        protected override void OnDestroy()
        {
            // Cancels the pending authorization only when the user chose Cancel or Back.
            if (m_fDoCancelOnDestroy == true)
                Cloud.Cancel();
            // Detaches from the static service. Without this, a later run would still call into
            // this destroyed activity.
            Cloud.Authorization -= OAuth_Authorization;
            Cloud.Authorized    -= OAuth_Authorized;
            _DisposeProgressDialog();
            base.OnDestroy();
        }

        protected override void OnNewIntent(Intent aIntent)
        {
            base.OnNewIntent(aIntent);
            // Handles a redirect delivered to this activity as a new intent, for example from the
            // external browser. The return value is ignored here.
            SaveCode(aIntent.DataString);
        }

        /// <summary>
        /// Accepts a URL only while the service waits in TemporaryCredentials and the URL begins
        /// with the redirect URL. For a redirect R, R?code=abc matches, but X?r=R does not. Returns
        /// whether the access token was saved or the token request was made, and false in every
        /// other case.
        /// </summary>
        protected bool SaveCode(string sUrl)
        {
            if (sUrl == "")
                return false;

            var      bHandled = (Cloud != null && Cloud.OAuthState == OAuthState.TemporaryCredentials);
            if (bHandled == false)
                return false;

            // The result must be exactly 0, meaning the URL has to start with the redirect URL and
            // not merely contain it.
            var      nIndex   = sUrl.IndexOf(m_aOAuth.RedirectUrl);
            if (nIndex != 0)
                return false;

            // token flow gives back the access token
            if (m_aOAuth.ResponseType == "token")
            {
                bHandled = m_aOAuth.SaveAccessTokenFromUri(sUrl);
            }
            else // Code flow gives back the code, that has to be transformed using secret
            {
                // The code flow reads the code query parameter and passes it to RequestToken. A
                // URL without that parameter is rejected.
                var dQueryParams = WebHelper.ParseQueryStringDictionary(sUrl);

                if (!dQueryParams.ContainsKey("code"))
                    return false;

                var sCode = dQueryParams["code"];
                bHandled = m_aOAuth.RequestToken(sCode);
            }
            return bHandled;
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Refreshes the whole UI each time the activity becomes visible, including on return
            // from the external browser.
            _UpdateState();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Points MsgBox at this activity each time it comes to the front, so later error
            // dialogs use this activity as their context.
            MsgBox.SetContext(this);
        }

        #endregion

        // ------------------------------------------------------------------------
        #region Event Handlers

        private void OKButton_Click(object sender, EventArgs e)
        {
            _SetResult(Result.Ok);
            Finish();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            _SetResult(Result.Canceled);
            Finish();
        }

        private void BackButton_Click(object sender, EventArgs e)
        {
            _SetResult(Result.Canceled);
            Finish();
        }

        /// <summary>
        /// Raises OAuthResultEvent with the result and records whether OnDestroy should cancel the
        /// service. A result of Ok or FirstUser leaves the service running.
        /// </summary>
        private void _SetResult(Result nResult)
        {
            m_fDoCancelOnDestroy = (nResult == Result.Canceled);
            OnOAuthResultEvent(new OAuthResultEventArgs(nResult));
        }

        private void ActionButton_Click(object sender, EventArgs e)
        {
            if (_NetworkAvailable() == false)
                return;     // Bail. There is no net and
                            // we don't want to deal with possible async errors in OAuth code.
            switch (State)
            {
                // Null and Authorized both start a new authorization. The progress dialog is shown
                // after _UpdateState, because _UpdateState dismisses any open dialog.
                case OAuthState.Null:
                case OAuthState.Authorized:
                {
                    _UpdateState();
                    _ShowProgressDialog(Resource.String.oauthactivity_progress_requestingtemp);
                    Cloud.DoAuth();
                    break;
                }
                case OAuthState.TemporaryCredentials:
                {
                    Cloud.RequestToken(null);
                    _UpdateState();
                    break;
                }
            }
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            // Deletes the stored token and reports FirstUser. Because _SetResult runs before
            // Finish, m_fDoCancelOnDestroy is false and OnDestroy does not cancel.
            Cloud.DeleteTokenSecret();
            _UpdateState();
            _SetResult(Result.FirstUser);   // Authorization removed.
            Finish();
        }

        // Have to go through RunOnUIThread as we can be called from RequestGet or PostGet.
        private void OAuth_Authorization(object sender, AsyncCompletedEventArgs e)
        {
            RunOnUiThread(() => _Authorization(e));
        }

        // Have to go through RunOnUIThread as we can be called from RequestGet or PostGet.
        private void OAuth_Authorized(object sender, AsyncCompletedEventArgs e)
        {
            RunOnUiThread(() => _Authorized(e));
        }

        /// <summary>
        /// Runs on the UI thread once the service has finished requesting temporary credentials.
        /// Errors are logged and shown, but the method does not return on them. The state check
        /// below alone decides whether the authorization page is opened.
        /// </summary>
        private void _Authorization(AsyncCompletedEventArgs e)
        {
            _DisposeProgressDialog();
            _UpdateState();
            if (e != null)
            {
                if (e.Cancelled == true)
                    Log.Warn(LOGTAG, "OAuth_Authorization: Cancelled");
                else if (e.Error != null)
                {
                    Log.Error(LOGTAG, "OAuth_Authorization: " + e.Error.Message);
                    MsgBox.ShowError(e.Error.Message);
                }
            }
            if (Cloud.OAuthState == OAuthState.TemporaryCredentials)
            {
                var sAuthUrl = Cloud.BuildAuthorizationUrl();
                // UseWebView selects the in-app WebView, which _UpdateState has just made visible.
                // Otherwise the URL goes to whatever activity handles ACTION_VIEW.
                if (m_aCloud.UseWebView == true)
                    m_aWebView.LoadUrl(sAuthUrl);               // In-App
                else
                {
                    var aIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(sAuthUrl));
                    aIntent.SetFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask | ActivityFlags.ExcludeFromRecents);  // no multiple instances of authenticate
                    try
                    {
                        // A missing browser is shown and the sign-in cancelled, so it can be
                        // started again.
                        StartActivity(aIntent);                     // Browser
                    }
                    catch (Exception ex)
                    {
                        Log.Error(LOGTAG, "OAuth_Authorization: " + ex.Message);
                        MsgBox.ShowError(ex.Message);
                        Cloud.Cancel();
                        _UpdateState();
                    }
                }
            }
        }

        /// <summary>
        /// On cancel or error, the activity stays open so the user can try again. On success it
        /// closes and reports Ok, which also clears m_fDoCancelOnDestroy.
        /// </summary>
        private void _Authorized(AsyncCompletedEventArgs e)
        {
           _DisposeProgressDialog();
           _UpdateState();
           if (e != null)
           {
               if (e.Cancelled == true)
               {
                   Log.Warn(LOGTAG, "OAuth_Authorized: Cancelled");
                   return;     // Bail.
               }
               if (e.Error != null)
               {
                   Log.Error(LOGTAG, "OAuth_Authorized: " + e.Error.Message);
                   MsgBox.ShowError(e.Error.Message);
                   return;     // Bail.
               }
           }
            Finish();
            _SetResult(Result.Ok);
        }

        #endregion

        // ------------------------------------------------------------------------
        #region OAuth Helpers

        private OAuthState State { get { return Cloud.OAuthState; } }

        /// <summary>
        /// Rebuilds the UI from Cloud.OAuthState on each call. It first dismisses any progress
        /// dialog and hides the WebView, then shows what the current state needs. A state outside
        /// these cases gets only the dismissal and hiding.
        /// </summary>
        private void _UpdateState()
        {
            _DisposeProgressDialog();

            if (m_aCloud.UseWebView == true)
                m_aWebView.Visibility = ViewStates.Gone;

            switch (State)
            {
            case OAuthState.Null:
                m_aStatusLabel.Text         = GetString(Resource.String.oauthactivity_statusnull);
                m_aActionButton.Text        = GetString(Resource.String.oauthactivity_authorizebutton);
                m_aActionButton.Enabled     = true;
                m_aDeleteButton.Enabled     = false;
                m_aDeleteButton.Visibility  = ViewStates.Gone;
                m_aOKButton.Enabled         = false;
                break;
            case OAuthState.RequestingTemporaryCredentials:
                _ShowProgressDialog(Resource.String.oauthactivity_progress_requestingtemp);
                m_aStatusLabel.Text         = GetString(Resource.String.oauthactivity_progress_requestingtemp);
                m_aActionButton.Enabled     = false;
                m_aDeleteButton.Enabled     = false;
                m_aDeleteButton.Visibility = ViewStates.Gone;
                m_aOKButton.Enabled         = false;
                break;
            case OAuthState.TemporaryCredentials:
                if (m_aCloud.UseWebView == true)
                    m_aWebView.Visibility = ViewStates.Visible;
                m_aStatusLabel.Text = GetCloudStringByName("oauthactivity_statustemporary", m_aOAuth.Name);
                m_aActionButton.Enabled = false;
                m_aDeleteButton.Enabled = false;
                m_aDeleteButton.Visibility = ViewStates.Gone;
                m_aOKButton.Enabled = false;
                break;
            case OAuthState.RequestingToken:
                _ShowProgressDialog(Resource.String.oauthactivity_progress_requestingtoken);
                m_aStatusLabel.Text         = GetString(Resource.String.oauthactivity_progress_requestingtoken);
                m_aActionButton.Enabled     = false;
                m_aDeleteButton.Enabled     = false;
                m_aDeleteButton.Visibility  = ViewStates.Gone;
                m_aOKButton.Enabled         = false;
                break;
            case OAuthState.Authorized:
                // Passes the app name and the display name, in that order, as format arguments to
                // the status string.
                m_aStatusLabel.Text         = String.Format(GetString(Resource.String.oauthactivity_statusauthorized), m_sAppName, m_sOAuthDisplayName);
                m_aActionButton.Text        = GetString(Resource.String.oauthactivity_authorizeagainbutton);
                m_aActionButton.Enabled     = true;
                m_aDeleteButton.Enabled     = true;
                m_aDeleteButton.Visibility  = ViewStates.Visible;
                m_aOKButton.Enabled         = true;
                break;
            }
        }

        private void _ShowProgressDialog(int nResID)
        {
            // Shows an indeterminate dialog that the user cannot cancel. The reference is kept so
            // _DisposeProgressDialog can dismiss it.
            m_aProgressDialog = ProgressDialog.Show(this, m_sOAuthDisplayName, GetString(nResID), true, false);
        }

        private void _DisposeProgressDialog()
        {
            if (m_aProgressDialog != null)
            {
                m_aProgressDialog.Dismiss();
                m_aProgressDialog = null;
            }
        }

        /// <summary>
        /// Shows a separate error for each failure: no connectivity service, no active network, and
        /// a network that is not available. It returns true only when none of these apply.
        /// </summary>
        private Boolean _NetworkAvailable()
        {
            var aConnectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            if (aConnectivityManager == null)
            {
                MsgBox.ShowError(Resource.String.common_generic_nonetwork);
                return false;
            }
            var aNetworkInfo = aConnectivityManager.ActiveNetworkInfo;
            if (aNetworkInfo == null)
            {
                MsgBox.ShowError(Resource.String.common_generic_networkerror1);
                return false;               // If no network access, can't connect
            }
            if (aNetworkInfo.IsAvailable == false)
            {
                MsgBox.ShowError(Resource.String.common_generic_networkerror2);
                return false;               // If no network access, can't connect
            }
            return true;
        }

        #endregion

        // ------------------------------------------------------------------------
        #region Other Helpers

        public String GetStringByName(String sId)
        {
            // GetIdentifier returns 0 when no resource has that name.
            var nResID = Resources.GetIdentifier(sId, "string", PackageName);
            return GetString(nResID);
        }

        public String GetCloudStringByName(String sId, String sCloudServiceId)
        {
            // For example, ("oauthactivity_statustemporary", "Foo") looks up
            // oauthactivity_statustemporary_foo.
            return GetStringByName(sId + "_" + sCloudServiceId.ToLower());
        }

        public Drawable GetDrawableByName(String sId)
        {
            int nResID = Resources.GetIdentifier(sId, "drawable", PackageName);
            return Resources.GetDrawable(nResID);
        }

        #endregion

        // ------------------------------------------------------------------------
        #region Event Notifier Methods

        protected internal virtual void OnOAuthResultEvent(OAuthResultEventArgs aEvent)
        {
            // The handler is copied to a local first, so a handler removed between the null check
            // and the call cannot leave a null to invoke.
            EventHandler<OAuthResultEventArgs> aHandler = OAuthResultEvent;
            if (aHandler != null)
                aHandler(this, aEvent);
        }

        #endregion
    }
}
