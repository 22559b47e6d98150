/*
 * Runs an OAuth sign-in on a shared OAuth object and reports the outcome to listeners through a
 * static event. The caller sets OAuthParam and OAuthNameParam before the activity starts, and the
 * constructor copies them. The action button requests temporary credentials. When Authorization
 * completes in that state, a browser opens the authorization URL. The next intent that arrives
 * while still in TemporaryCredentials requests the token, and a successful Authorized completion
 * finishes with Ok. After each step, _UpdateState rebuilds the controls from OAuth.State and shows
 * a progress dialog while a request runs.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Net;
using Galvira.Util;

namespace Galvira
{
    /// <summary>
    /// Carries the Result the activity reports: Ok, Canceled, or FirstUser after a sign-out.
    /// </summary>
    public class OAuthResultEventArgs : EventArgs
    {
        private Result          m_nOAuthResult;

        public OAuthResultEventArgs(Result nResult)
        {
            m_nOAuthResult = nResult;
        }

        public Result OAuthResult
        {
            get { return m_nOAuthResult; }
        }
    }

    [Activity]
    public class OAuthActivity : Activity
    {
        private const string    LOGTAG = "OAuthActivity";

        // Our OAuth class (OAuth1 or OAuth2)
        public static OAuth      OAuthParam;
        /// <summary>
        /// Copied only in the constructor, so changing these statics later does not affect an
        /// activity that already exists. The name becomes the progress dialog title.
        /// </summary>
        public static string     OAuthNameParam;

        // Our OAuth class (OAuth1 or OAuth2)
        private OAuth            m_aOAuth;
        private string	         m_sOAuthName;

        // App's full name
        private string	         m_sAppName;

        // UI
        private TextView         m_aStatusLabel;
        private Button           m_aActionButton;
        private Button           m_aDeleteButton;
        private Button           m_aOKButton;
        /// <summary>
        /// Holds the dialog that is showing, or null when none is showing, so it can be dismissed
        /// from any state change.
        /// </summary>
        private ProgressDialog   m_aProgressDialog;

        // Dropbox login event
        public static event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

        /// <summary>
        /// OAuthParam must be non-null before the activity starts, because OnCreate subscribes to
        /// its events.
        /// </summary>
        public OAuthActivity()
        {
            m_aOAuth = OAuthParam;
            m_sOAuthName = OAuthNameParam;
            m_sAppName   = AppBase.App.Singleton.Manifest.AppFullName;
        }

        protected override void OnCreate(Bundle aBundle)
        {
            base.OnCreate(aBundle);

            SetContentView(Resource.Layout.OAuthActivityLayout);

            // Controls
            ImageButton aBackButton   = (ImageButton) FindViewById(Resource.Id.backButton);
            m_aStatusLabel            = (TextView)    FindViewById(Resource.Id.statusText);
            m_aActionButton           = (Button)      FindViewById(Resource.Id.actionButton);
            m_aDeleteButton           = (Button)      FindViewById(Resource.Id.deleteButton);
            m_aOKButton               = (Button)      FindViewById(Resource.Id.okButton);
            Button                 aCancelButton   = (Button)      FindViewById(Resource.Id.cancelButton);

            // Hook up events
            m_aActionButton.Click    += ActionButton_Click;
            m_aDeleteButton.Click    += DeleteButton_Click;

            // The OAuth object is shared through a static field. OnDestroy removes these handlers,
            // so the object stops holding a reference to a destroyed activity.
            m_aOAuth.Authorization   += OAuth_Authorization;
            m_aOAuth.Authorized      += OAuth_Authorized;

            m_aOKButton.Click        += OKButton_Click;
            aCancelButton.Click      += CancelButton_Click;
            aBackButton.Click        += BackButton_Click;
        }

        protected override void OnDestroy()
        {
            // Pending work is cancelled before the handlers are unhooked, so a late completion is
            // not lost midway while still wired to this activity.
            m_aOAuth.Cancel();

            m_aOAuth.Authorization   -= OAuth_Authorization;
            m_aOAuth.Authorized      -= OAuth_Authorized;

            _DisposeProgressDialog();
            base.OnDestroy();
        }

        protected override void OnNewIntent(Intent aIntent)
        {
            base.OnNewIntent(aIntent);

            // This is our oauth callback
            if (m_aOAuth != null && m_aOAuth.State == OAuthState.TemporaryCredentials)
            {
                // The state check ignores intents that arrive when no temporary credentials are
                // pending, so a stray intent does not start a token request.
                m_aOAuth.RequestToken(null);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Refreshes the controls on every start, including the return from the browser, so the
            // screen matches the current OAuth state.
            _UpdateState();
        }

        protected override void OnResume()
        {
            // MsgBox targets whichever activity resumed last. Error boxes raised by this
            // activity's handlers therefore show over it.
            base.OnResume();

            // Set the current context as the target of our MsgBox class
            MsgBox.SetContext(this);
        }

        private void OKButton_Click(Object sender, EventArgs e)
        {
            // The OK button is enabled only in the Authorized state, so Ok here follows a
            // completed sign-in.
            _SetResult(Result.Ok);
            Finish();
        }

        private void CancelButton_Click(Object sender, EventArgs e)
        {
            _SetResult(Result.Canceled);
            Finish();
        }

        private void BackButton_Click(Object sender, EventArgs e)
        {
            _SetResult(Result.Canceled);
            Finish();
        }

        /// <summary>
        /// Only raises the static event. It does not call Activity.SetResult, so a caller using
        /// StartActivityForResult receives no result from this method.
        /// </summary>
        private void _SetResult(Result nResult)
        {
            OnOAuthResultEvent(new OAuthResultEventArgs(nResult));
        }

        private void ActionButton_Click(Object sender, EventArgs e)
        {
            // The check shows its own error message, so returning early here needs no further
            // feedback.
            if (!_NetworkAvailable())
                return;

            // From Null or Authorized, a fresh authorization starts. From TemporaryCredentials,
            // the token is requested directly. In the requesting states nothing happens, and the
            // button is disabled in those states anyway.
            switch (m_aOAuth.State)
            {
                case OAuthState.Null:
                case OAuthState.Authorized:
                    m_aOAuth.RequestTemporaryCredentials("smpdropbox:/afjafOAuthActivityasd");
                    _UpdateState();
                    break;

                case OAuthState.TemporaryCredentials:
                    m_aOAuth.RequestToken(null);
                    _UpdateState();
                    break;
            }
        }

        private void DeleteButton_Click(Object sender, EventArgs e)
        {
            m_aOAuth.DeleteTokenSecret();
            _UpdateState();

            // Reported after the stored token secret has been deleted, whether or not the activity
            // was ever authorized.
            _SetResult(Result.FirstUser);   // Use FirstUser for SignOut (revocation) clicked without pressing OK
            Finish();
        }

        /// <summary>
        /// Completion events may be raised off the UI thread. Android views may only be touched on
        /// the UI thread, so the work is posted there.
        /// </summary>
        private void OAuth_Authorization(Object sender, AsyncCompletedEventArgs e)
        {
            // Run it in the UI thread
            this.RunOnUiThread(() => _Authorization(e));
        }

        private void OAuth_Authorized(Object sender, AsyncCompletedEventArgs e)
        {
            // Run it in the UI thread
            this.RunOnUiThread(() => _Authorized(e));
        }

        private void _Authorization(AsyncCompletedEventArgs e)
        {
            _DisposeProgressDialog();
            _UpdateState();

            // A cancellation is only logged, while an error is also shown to the user. In both
            // cases the state check below still runs.
            if (e.Cancelled)
                Log.Warn(LOGTAG, "OAuth_Authorization: Cancelled");
            else if (e.Error != null)
            {
                Log.Error(LOGTAG, "OAuth_Authorization: " + e.Error.Message);
                MsgBox.ShowError(e.Error.Message);
            }

            // The browser opens only when temporary credentials were actually obtained. For
            // example, a failed request leaves the state elsewhere and no browser starts.
            if (m_aOAuth.State == OAuthState.TemporaryCredentials)
            {
                // Construct the browser uri
                string sUrl = m_aOAuth.BuildAuthorizationUrl();

                // Launch browser
                Intent aIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(sUrl));
                // NoHistory and ExcludeFromRecents keep the browser page out of the back stack and
                // out of the recents list.
                aIntent.SetFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask | ActivityFlags.ExcludeFromRecents);

                // If no app can open the URL, StartActivity throws. The failure is shown and the
                // sign-in cancelled, so it can be started again.
                try { StartActivity(aIntent); }
                catch (Exception  exception)
                {
                    Log.Error(LOGTAG, "OAuth_Authorization: " + exception.Message);
                    MsgBox.ShowError(exception.Message);
                    m_aOAuth.Cancel();
                    _UpdateState();
                }
            }
        }

        private void _Authorized(AsyncCompletedEventArgs e)
        {
            _DisposeProgressDialog();
            _UpdateState();

            // Only a clean completion closes the activity with Ok. Cancellation or an error keeps
            // it open, so the user can try again.
            if (e.Cancelled)
                Log.Warn(LOGTAG, "OAuth_Authorized: Cancelled");
            else if (e.Error != null)
            {
                Log.Error(LOGTAG, "OAuth_Authorized: " + e.Error.Message);
                MsgBox.ShowError(e.Error.Message);
            }
            else
            {
                _SetResult(Result.Ok);
                Finish();
            }
        }

        /// <summary>
        /// Each state sets the controls it needs. Authorized only enables OK, so the other controls
        /// keep whatever the previous state or the layout left. RequestingToken leaves the status
        /// label text as it was.
        /// </summary>
        private void _UpdateState()
        {
            // Any dialog that is showing is dismissed first. Moving from one requesting state to
            // another then never stacks two dialogs, because each requesting state shows a fresh
            // one.
            _DisposeProgressDialog();

            switch (m_aOAuth.State)
            {
                case OAuthState.Null:
                    m_aStatusLabel.Text       = GetString(Resource.String.OAuthActivity_StateNull);
                    m_aActionButton.Text      = GetString(Resource.String.OAuthActivity_GetTemporaryCredentialsButton);
                    m_aActionButton.Enabled   = true;
                    m_aDeleteButton.Enabled   = false;
                    m_aDeleteButton.Visibility= ViewStates.Gone;
                    m_aOKButton.Enabled       = false;
                    break;

                case OAuthState.RequestingTemporaryCredentials:
                    _ShowProgressDialog(Resource.String.OAuth_StateRequestingTemporaryCredentials);
                    m_aStatusLabel.Text       = GetString(Resource.String.OAuth_StateRequestingTemporaryCredentials);
                    m_aActionButton.Enabled   = false;
                    m_aDeleteButton.Enabled   = false;
                    m_aDeleteButton.Visibility= ViewStates.Gone;
                    m_aOKButton.Enabled       = false;
                    break;

                case OAuthState.TemporaryCredentials:
                    m_aStatusLabel.Text       = GetString(Resource.String.OAuth_Authorize);
                    m_aActionButton.Enabled   = false;
                    m_aDeleteButton.Enabled   = false;
                    m_aDeleteButton.Visibility= ViewStates.Gone;
                    m_aOKButton.Enabled       = false;
                    break;

                case OAuthState.RequestingToken:
                    _ShowProgressDialog(Resource.String.OAuth_StateRequestingToken);
                    m_aActionButton.Enabled   = false;
                    m_aDeleteButton.Enabled   = false;
                    m_aDeleteButton.Visibility= ViewStates.Gone;
                    m_aOKButton.Enabled       = false;
                    break;

                case OAuthState.Authorized:
                    m_aOKButton.Enabled       = true;
                    break;
            }
        }

        private void _ShowProgressDialog(int nResID)
        {
            // The dialog is indeterminate and not cancelable, so the user cannot dismiss it. It
            // goes away only through _DisposeProgressDialog.
            m_aProgressDialog = ProgressDialog.Show(this, m_sOAuthName, GetString(nResID), true, false);
        }

        private void _DisposeProgressDialog()
        {
            // The null check makes repeated calls harmless. Clearing the field afterwards stops a
            // later call from dismissing the same dialog twice.
            if (m_aProgressDialog != null)
            {
                m_aProgressDialog.Dismiss();
                m_aProgressDialog = null;
            }
        }
        private bool _NetworkAvailable()
        {
            // Returns false after showing a specific error in each of three cases: no connectivity
            // service, no active network, or an active network that is not available.
            ConnectivityManager connectivityManager = (ConnectivityManager)GetSystemService(
                                                        Context.ConnectivityService);
            if (connectivityManager == null)
            {
                MsgBox.ShowError(Resource.String.Global_NoConnectivityManager);
                return false;
            }

            NetworkInfo activeConnection = connectivityManager.ActiveNetworkInfo;
            if (activeConnection == null)
            {
                MsgBox.ShowError(Resource.String.Global_ActiveNetworkUnavailable);
                return false;
            }

            if (!activeConnection.IsAvailable)
            {
                MsgBox.ShowError(Resource.String.Global_ActiveNetworkNotAvailable);
                return false;
            }
            return true;
        }

        // Raise our OAuthResultEvent
        protected internal virtual void OnOAuthResultEvent(OAuthResultEventArgs aEvent)
        {
            // When nothing is subscribed, the result is dropped. Because the event is static, its
            // subscribers are shared by every instance of the activity.
            if (OAuthResultEvent != null)
                OAuthResultEvent(this, aEvent);
        }
    }
}
