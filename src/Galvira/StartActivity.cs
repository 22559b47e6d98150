/*
 * Runs the launcher screen of a wallet app as a state machine. _SetState maps each
 * StartActivityState to one fragment, or to none, and the fragments call back into the internal
 * methods here (Select, Login, SetName, SetPassword, BackState and the cloud methods), which move
 * the state on. The chosen wallet stays in m_aWalletInfo from selection until _CloseWallet. A
 * successful open hands over to the main activity, whose result closes the wallet and may push it
 * to the cloud. Cloud work goes through WalletManager, whose completion events dismiss the
 * progress dialog and finish keychain opening, while a screen-off receiver plus an alarm bring
 * this activity back to the front after the configured timeout.
 */
namespace Galvira
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Threading;
	using System.Threading.Tasks;
	using System.IO;
	using Galvira.Util;
	using Galvira.AppBase;
	using Galvira.BitCoin;
	using Galvira.Crypto;
	using Galvira.SubFileSystem;
	using Galvira.BotUtil;
	using Java.Interop;
	using Android.OS;
	using Android.Net;
	using Android.App;
	using Android.Content.PM;
	using Android.Views;
	using Android.Widget;
	using Android.Content;
	using Android.Text;
	using Android.Graphics;
	using Android.Graphics.Drawables;
	using Android.Animation;
	using Android.Runtime;
	using Android.Util;
	using Newtonsoft.Json;
	using Xamarin.Auth;
	using Com.Android.Vending.Billing;


	[Activity(MainLauncher = true, Theme = "@style/startactivity", LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.KeyboardHidden)]
    public class StartActivity : BotFragmentActivity
	{
		public const string	LOGTAG = "StartActivity";

		/// <summary>
		/// Request codes passed to StartActivityForResult; OnActivityResult routes on them, and
		/// codes with no case there are ignored.
		/// </summary>
		private const int
		REQUESTCODE_MAINACTIVITY			= 1;
		private const int
		REQUESTCODE_OAUTHACTIVITY			= 2;
		private const int
		REQUESTCODE_WEBDAVACTIVITY			= 3;
		private const int
		REQUESTCODE_TELEKOMACTIVITY			= 4;
		private const int
		REQUESTCODE_CLOUDACTIVITY			= 5;

		/// <summary>
		/// Cloud being authorized through CloudActivity or the WebDAV activity. It is set before
		/// that activity starts and cleared by the result handlers, and while it is set OnResume
		/// skips the cloud refresh.
		/// </summary>
		private ICloudService		m_aTempCloud;

		private ImageButton			m_aBackButton;
		private ProgressBar			m_aProgressBar;

		/// <summary>
		/// Current screen. It is written only at the end of _SetState, apart from the reset to
		/// Splash in OnDestroy.
		/// </summary>
		private StartActivityState	m_nState;
		private WalletInfo			m_aWalletInfo;
		private string				m_sCreateWalletName;
		private App					m_aApp;
		private WalletManager		m_aWalletManager;
		private ProgressDialog		m_aProgressDialog;
		private ConnectivityManager	m_aConnectivityManager;
		private AlarmManager		m_aAlarmManager;
		/// <summary>
		/// One-shot intent armed by OnReceiveScreenOff for the delayed return to this activity;
		/// kept so that screen-on or OnDestroy can cancel the alarm.
		/// </summary>
		private PendingIntent		m_aPendingLogOutIntent;
		private ScreenOffBroadcastReceiver
									m_aScreenOffBroadcastReceiver;
		private ScreenOnBroadcastReceiver
									m_aScreenOnBroadcastReceiver;
		/// <summary>
		/// True while a keychain login still has to load its model; WalletManager_AsyncCompleted
		/// then leaves the progress dialog up, and _FinishMerge clears the flag once OpenModel has
		/// ended.
		/// </summary>
		private bool				m_bOpenKeychainOnFinishSync;
		/// <summary>
		/// Guards against asking for permissions again while a request is on screen; cleared in
		/// OnRequestPermissionsResult or when both permissions are already granted.
		/// </summary>
		private bool				m_fPermissionsDialogOpen;

		/// <summary>
		/// Time of the last permission answer; TryToGetPermissions waits at least 2 seconds after
		/// it before asking again.
		/// </summary>
		private DateTime m_dtLastPermissionCheck = DateTime.MinValue;

		private const int RequestStorageId = 0;
		readonly string[] PermissionsGroupStorage =
		{
			Android.Manifest.Permission.ReadExternalStorage,
			Android.Manifest.Permission.WriteExternalStorage
		};

		//---------------------------------------------------------------------
		//	StartActivity
		//---------------------------------------------------------------------
		protected async override void OnCreate(Bundle aBundle)
		{
			// GetPermissionsAsync has no await inside, so this await completes at once and
			// base.OnCreate still runs inside this call; the user's answer arrives later in
			// OnRequestPermissionsResult.
			await TryToGetPermissions();

			base.OnCreate(aBundle);

			m_aApp = App.CreateAppSingleton(this);
			m_aConnectivityManager = GetSystemService(ConnectivityService) as
				ConnectivityManager;
			m_aAlarmManager = GetSystemService(AlarmService) as AlarmManager;

			// The manager gets RunOnUiThread so that it can raise its events on the UI thread.
			m_aWalletManager = new WalletManager(RunOnUiThread);
			m_aWalletManager.AsyncCompleted +=
				new EventHandler<AsyncCompletedEventArgs>
				(WalletManager_AsyncCompleted);
			m_aWalletManager.KeychainEntriesMerged +=
				new EventHandler(WalletManager_CloudKeychainEntriesMerged);

			SetContentView(Resource.Layout.startactivity);
			m_aBackButton = FindViewById<ImageButton>(Resource.Id.imageButton_back);
			m_aBackButton.Click += (x, y) => { BackState(); };
			m_aProgressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
		}


		protected override
		void OnStart()
		{
			base.OnStart();

			// Without mounted external storage the wallet files cannot be used, so only the error
			// fragment is shown and the list is never built.
			if (Android.OS.Environment.ExternalStorageState != Android.OS.Environment.MediaMounted)
			{
				_SetState(StartActivityState.Error);
				return;
			}

			// Splash is the state left by _StartMainActivity and OnDestroy, so returning from the
			// main activity or starting afresh lands on the wallet list.
			if (m_nState == StartActivityState.Splash)
				_SetState(StartActivityState.List);
		}


		protected override
		void OnRestart()
		{
			base.OnRestart();
			GC.Collect();
		}

		protected async override
		void OnResume()
		{
			await TryToGetPermissions();
			
			base.OnResume();

			MsgBox.SetContext(this);

			// m_aTempCloud set means a cloud login is under way; refreshing then would cancel
			// cloud work that the login result is about to affect.
			if ((m_nState == StartActivityState.List) && (m_aTempCloud == null))
			{
				CloudRefresh();
			}
		}


		protected override
		void OnStop()
		{
			// The dialog is dismissed whenever the activity leaves the screen, so none outlives
			// its window; a later cloud completion then finds nothing to dismiss.
			_DisposeProgressDialog();
			base.OnStop();
		}


		protected override
		void OnDestroy()
		{
			base.OnDestroy();
			if (m_aScreenOffBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOffBroadcastReceiver);
				m_aScreenOffBroadcastReceiver = null;
			}
			if (m_aScreenOnBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOnBroadcastReceiver);
				m_aScreenOnBroadcastReceiver = null;
			}
			if (m_aPendingLogOutIntent != null)
			{
				m_aAlarmManager.Cancel(m_aPendingLogOutIntent);
				m_aPendingLogOutIntent = null;
			}

			// true is passed through to WalletInfo.Close, the same value BackState uses when
			// leaving a login screen.
			_CloseWallet(true);

			_DisposeProgressDialog();
			m_nState = StartActivityState.Splash;
			m_sCreateWalletName = null;
			m_aApp = null;
			m_aWalletManager.AsyncCompleted -=
				new EventHandler<AsyncCompletedEventArgs>
				(WalletManager_AsyncCompleted);
			m_aWalletManager = null;
			m_aConnectivityManager = null;
			m_aAlarmManager = null;
		}

		public new void StartMainActivity()
		{
			_StartMainActivity();
		}


		private new void _StartMainActivity()
		{
			// The screen-off receiver is registered only while the main activity runs;
			// _OnMainResult and OnDestroy unregister it.
			if (m_aScreenOffBroadcastReceiver == null)
			{
                m_aScreenOffBroadcastReceiver = new StartActivity.ScreenOffBroadcastReceiver(this);

                IntentFilter aIntentFilter = new IntentFilter(Intent.ActionScreenOff);
				RegisterReceiver(m_aScreenOffBroadcastReceiver, aIntentFilter);
			}

			_SetState (StartActivityState.Splash);
			// The dialog stays up until the main activity returns and _OnMainResult disposes it.
			_ShowProgressDialog(m_aWalletInfo.WalletName, Resource.String.startactivity_openwallet);
			Start.StartMainActivity(this, REQUESTCODE_MAINACTIVITY);
		}
		//---------------------------------------------------------------------
		//	OnBackPressed
		//---------------------------------------------------------------------
		public override
		void OnBackPressed()
		{
			// BackState returns false on screens with no previous step, such as the list, and the
			// system back handling then closes the activity.
			if (!BackState())
				base.OnBackPressed();
		}


		protected override
		void OnNewIntent(Intent aIntent)
		{
			base.OnNewIntent(aIntent);
			switch (m_nState)
			{
			}
		}


		protected override void OnActivityResult(int nRequestCode, Result nResultCode, Intent aIntent)
		{
			base.OnActivityResult(nRequestCode, nResultCode, aIntent);

			switch (nRequestCode)
			{
				case REQUESTCODE_MAINACTIVITY:
					_OnMainResult(nResultCode);
					break;
				case REQUESTCODE_WEBDAVACTIVITY:
					_OnWebDAVResult(nResultCode);
					break;
				case REQUESTCODE_CLOUDACTIVITY:
					break;
			}
		}


		//---------------------------------------------------------------------
		//	_OnMainResult
		//---------------------------------------------------------------------
		private void _OnMainResult(Result nResultCode)
		{
			if (m_aScreenOffBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOffBroadcastReceiver);
				m_aScreenOffBroadcastReceiver = null;
			}

			// The wallet is captured first because _CloseWallet sets m_aWalletInfo to null.
			WalletInfo aWalletInfo = m_aWalletInfo;
			bool fFileChanged = (nResultCode == Result.Ok);
			// Result.Ok means the wallet file changed, so it is closed with fExpunge false; any
			// other result closes it with fExpunge true.
			_CloseWallet(!fFileChanged);
			_DisposeProgressDialog();

			// An upload starts only when a cloud is authorized and the wallet's sync state says
			// the remote copy is older. WaitForUpload shows no fragment until
			// WalletManager_AsyncCompleted moves back to List.
			if ((aWalletInfo != null) && m_aWalletManager.CloudAuthorized)
			{
				WalletSyncState nSyncState = aWalletInfo.SyncState;
				if (nSyncState == WalletSyncState.RemoteOutdated)
				{
					_SetState(StartActivityState.WaitForUpload);
					CloudPushWallet(aWalletInfo);
				}
			}
		}


		private void _OnWebDAVResult(Result nResultCode)
		{
			// Ok connects the cloud that was being set up and FirstUser disconnects any cloud; any
			// other result leaves the connection as it was. The temporary cloud is dropped in all
			// cases.
			switch (nResultCode)
			{
				case Result.Ok:
					m_aWalletManager.ConnectCloud(m_aTempCloud);
					break;
				case Result.FirstUser:
					m_aWalletManager.ConnectCloud(null);
					break;
			}
			m_aTempCloud = null;
		}

		//---------------------------------------------------------------------
		//	ScreenOff/ScreenOn
		//---------------------------------------------------------------------
		private class ScreenOffBroadcastReceiver : BroadcastReceiver
		{
			/// <summary>
			/// Holds the activity so that the broadcast reaches its instance methods; the receivers
			/// hold no state of their own.
			/// </summary>
			StartActivity m_aStartActivity;

			public ScreenOffBroadcastReceiver(StartActivity aStartActivity)
			{
				m_aStartActivity = aStartActivity;
			}


			public override
			void OnReceive(Context aContext, Intent aIntent)
			{
				m_aStartActivity.OnReceiveScreenOff(aContext, aIntent);
			}
		}


		private class ScreenOnBroadcastReceiver : BroadcastReceiver
		{
			StartActivity m_aStartActivity;

			public ScreenOnBroadcastReceiver(StartActivity aStartActivity)
			{
				m_aStartActivity = aStartActivity;
			}


			public override
			void OnReceive(Context aContext, Intent aIntent)
			{
				m_aStartActivity.OnReceiveScreenOn(aContext, aIntent);
			}
		}


		internal
		void OnReceiveScreenOff(Context aContext, Intent aIntent)
		{
			// ClearTop together with SingleTop brings the existing StartActivity to the front and
			// closes activities above it, such as the main activity started from here.
			Intent aFinishIntent = new Intent(this, typeof(Galvira.StartActivity));
			aFinishIntent.AddFlags(ActivityFlags.ClearTop
				| ActivityFlags.SingleTop);

			int nTimeoutMillis = m_aApp.Settings.Timeout;
			// A timeout of 0 returns to this screen at once when the screen turns off, with no
			// alarm and no screen-on receiver.
			if (nTimeoutMillis == 0)
			{
				StartActivity(aFinishIntent);
				return;
			}

			// OneShot makes the pending intent usable once; a new one is made on each screen-off.
			m_aPendingLogOutIntent = PendingIntent.GetActivity(this, 0,
				aFinishIntent, PendingIntentFlags.OneShot);

			if (m_aScreenOnBroadcastReceiver == null)
			{
				m_aScreenOnBroadcastReceiver
					= new StartActivity.ScreenOnBroadcastReceiver(this);

				IntentFilter aIntentFilter
					= new IntentFilter(Intent.ActionScreenOn);
				RegisterReceiver(m_aScreenOnBroadcastReceiver, aIntentFilter);
			}

			// Timeout is added to wall-clock milliseconds. For example, 30000 fires about 30 s
			// after the screen goes off, waking the device (RtcWakeup), unless OnReceiveScreenOn
			// cancels it first.
			long lTriggerAtMillis = Java.Lang.JavaSystem.CurrentTimeMillis()
				+ nTimeoutMillis;
			m_aAlarmManager.Set(AlarmType.RtcWakeup, lTriggerAtMillis,
				m_aPendingLogOutIntent);
		}


		internal
		void OnReceiveScreenOn(Context aContext, Intent aIntent)
		{
			// This receiver exists only after a screen-off with a nonzero timeout, so it
			// unregisters itself and disarms the alarm when the screen comes back within the
			// timeout.
			UnregisterReceiver(m_aScreenOnBroadcastReceiver);
			m_aScreenOnBroadcastReceiver = null;

			if (m_aPendingLogOutIntent != null)
			{
				m_aAlarmManager.Cancel(m_aPendingLogOutIntent);
				m_aPendingLogOutIntent = null;
			}
		}



		//---------------------------------------------------------------------
		//	Internal functions
		//---------------------------------------------------------------------
		internal
		WalletManager WalletManager
		{
			get{ return m_aWalletManager; }
		}


		internal
		StartActivityState	State
		{
			get{ return m_nState; }
		}


		internal
		WalletInfo WalletInfo
		{
			get{ return m_aWalletInfo; }
		}


		internal
		string CreateWalletName
		{
			get { return m_sCreateWalletName; }
		}


		internal
		bool NetworkAvailable()
		{
			// False when there is no connectivity service or no active network, or when the active
			// network reports itself unavailable.
			if (m_aConnectivityManager != null)
			{
				NetworkInfo aNetworkInfo = m_aConnectivityManager.ActiveNetworkInfo;
				if (aNetworkInfo != null && aNetworkInfo.IsAvailable)
					return true;
			}
			return false;
		}

		internal void ShowProgressSpinner(bool fVisible)
		{
			m_aProgressBar.Visibility = fVisible ? ViewStates.Visible : ViewStates.Gone;
		}

		//---------------------------------------------------------------------
		internal
		bool BackState()
		{
			// Splash serves only as a marker for "no previous screen" here and is never set by
			// this method.
			StartActivityState nState = StartActivityState.Splash;
			switch (m_nState)
			{
				case StartActivityState.Login:
				case StartActivityState.SetName:
				case StartActivityState.Rename:
				case StartActivityState.About:
				case StartActivityState.LoginChangePassword:
					// Leaving any login, naming or about screen closes the open wallet, with
					// fExpunge true, before showing the list.
					_CloseWallet(true);
					nState = StartActivityState.List;
					break;
				case StartActivityState.Create:
					nState = StartActivityState.SetName;
					break;
				case StartActivityState.ChangePassword:
					nState = StartActivityState.LoginChangePassword;
					break;
			}
			if (nState == StartActivityState.Splash)
				return false;
			_SetState(nState);
			return true;
		}

		//---------------------------------------------------------------------
		internal
		void NewWallet()
		{
			m_aWalletInfo = null;
			// Proposes the first free default name. If Wallet.wlt exists, Wallet2 is tried, then
			// Wallet3, and so on, with the loop stopping at i = 999.
			m_sCreateWalletName = "Wallet";
			for (int i = 2; i < 1000; ++i)
			{
				WalletInfo aWalletInfo = m_aWalletManager.FindWallet(
					m_sCreateWalletName + ".wlt");

				if (aWalletInfo == null)
					break;

				m_sCreateWalletName = "Wallet" + i.ToString();
			}

			_SetState(StartActivityState.SetName);
		}

		//---------------------------------------------------------------------
		// CloudMenu
		//---------------------------------------------------------------------
		internal void ShowCloudMenu()
		{
			BotMenu aMenu = new BotMenu(this);
			aMenu.MenuTitle = GetString(Resource.String.settings_cloud_settings_title);

			// With no cloud connected the menu offers four providers at indexes 0 to 3; with a
			// cloud connected it has a single disconnect item at index 0, which the handlers below
			// rely on.
			if (m_aWalletManager.Cloud == null)
			{
				BotMenuItem aItem1 = new BotMenuItem();
				aItem1.Text = GetCloudStringByName("startactivity_connection", "Dropbox2");
				aMenu.AddItem(aItem1);

				BotMenuItem aItem2 = new BotMenuItem();
				aItem2.Text = GetCloudStringByName("startactivity_connection", "Google");
			    aMenu.AddItem(aItem2);

				BotMenuItem aItem3 = new BotMenuItem();
				aItem3.Text = GetCloudStringByName("startactivity_connection", "Microsoft");
			    aMenu.AddItem(aItem3);

				BotMenuItem aItem4 = new BotMenuItem();
				aItem4.Text = GetCloudStringByName("startactivity_connection", "Magenta".ToLower());
			    aMenu.AddItem(aItem4);
			}

			if (m_aWalletManager.Cloud != null)
			{
				BotMenuItem aDisconnectItem = new BotMenuItem();
				aDisconnectItem.Text = GetString(Resource.String.startactivity_connection_clouddisconnect);
				aMenu.AddItem(aDisconnectItem);
			}

			if (m_aWalletManager.Cloud != null)
			{
				aMenu.Choose(delegate(Object aSender, DialogClickEventArgs aClick)
				{
					int i = aClick.Which;
					switch (i)
					{
						case 0:
							//Disconnect
							m_aWalletManager.ConnectCloud(null);
							break;
					}
				});
			}
			else
			{
				aMenu.Choose(delegate(Object aSender, DialogClickEventArgs aClick)
				{
					switch (aClick.Which)
					{
						case 0: //Dropbox
							ShowCloudAuth("Dropbox2");
							break;
						case 1: //GoogleDrive
							ShowCloudAuth("Google");
							break;
						case 2: //OneDrive
							ShowCloudAuth("Microsoft");
							break;
						case 3: //MagentaCloud
							ShowCloudAuth("Magenta");
							break;
						case 4: //Disconnect
							m_aWalletManager.ConnectCloud(null);
							break;
					}
				});
			}
		}


		internal
		void ShowCloudAuth(string sServiceName)
		{
			// A connected OAuth2 cloud of the same name is reused; otherwise the factory makes a
			// new one. If the factory result is not an OAuth2CloudService, nothing is started.
			OAuth2CloudService aCloud = m_aWalletManager.Cloud as OAuth2CloudService;
			if (aCloud == null || aCloud.Name != sServiceName)
			{
				aCloud = CloudFactory.Create(sServiceName) as OAuth2CloudService;
			}

			if (aCloud != null)
			{
				m_aTempCloud = aCloud;

				// CloudActivity takes its input through static members, which must be set before
				// the activity starts.
				CloudActivity.OAuthParam = aCloud;
				CloudActivity.OAuthNameParam = aCloud.Name;
				CloudActivity.OAuthDisplayNameParam = aCloud.DisplayName;
				// Left from a CloudActivity closed with Back, the handler would run twice and the
				// second run disconnect the cloud; so it is removed before it is added.
				CloudActivity.OAuthResultEvent
					-= new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
				CloudActivity.OAuthResultEvent
					+= new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
				CloudActivity.Cloud = aCloud;
				StartActivityForResult(typeof(CloudActivity), REQUESTCODE_CLOUDACTIVITY);
			}
		}


		public void CloudRefresh()
		{
			// Any running cloud operation is cancelled and the local list is reloaded before a new
			// cloud search starts.
			m_aWalletManager.CloudCancel();
			m_aWalletManager.RefreshWalletList();
			// The cloud search starts only with a network, an authorized manager and a cloud in
			// state Authorized; the spinner appears only if the search actually started, and the
			// next _SetState hides it.
			if (NetworkAvailable() && m_aWalletManager.CloudAuthorized
				&& m_aWalletManager.Cloud.State == CloudState.Authorized)
			{
				if (m_aWalletManager.CloudStartFindAllFiles())
				{
					ShowProgressSpinner(true);
				}
			}
		}


		//---------------------------------------------------------------------
		internal
		void CloudPullWallet(WalletInfo aWalletInfo)
		{
			// Without a network an error is shown and nothing starts. The dialog appears only when
			// the pull really started, and WalletManager_AsyncCompleted dismisses it.
			if (!NetworkAvailable())
			{
				MsgBox.ShowError(Resource.String.startactivity_cloud_connectionerror);
				return;
			}

			if (aWalletInfo != null &&
				m_aWalletManager.CloudStartPullFile(aWalletInfo))
			{
				_ShowProgressDialog(aWalletInfo.WalletName,
					Resource.String.startactivity_cloud_pull_progresstitle);
			}
		}

		//---------------------------------------------------------------------
		internal
		void CloudPushWallet(WalletInfo aWalletInfo)
		{
			if (!NetworkAvailable())
			{
				MsgBox.ShowError(Resource.String.startactivity_cloud_connectionerror);
				return;
			}

			// Same pattern as CloudPullWallet: a dialog only when the push started, dismissed by
			// the completion event.
			if (aWalletInfo != null &&
				m_aWalletManager.CloudStartPushFile(aWalletInfo))
			{
				_ShowProgressDialog(aWalletInfo.WalletName,
					Resource.String.startactivity_cloud_push_progresstitle);
			}
		}

		//---------------------------------------------------------------------
		//	Internal functions - show the state fragments
		//---------------------------------------------------------------------
		internal
		void ShowAbout()
		{
			_SetState(StartActivityState.About);
		}

		//---------------------------------------------------------------------
		internal
		void Select(WalletInfo aWalletInfo)
		{
			// Keychains are prefetched so that Is2FA can be checked; a two-factor keychain is
			// refused with a warning and the state stays the same.
			if (aWalletInfo is Quatetec.KeychainInfo)
			{
				Quatetec.KeychainInfo aKeychainInfo
					= aWalletInfo as Quatetec.KeychainInfo;
				aKeychainInfo.Keychain.Prefetch();

				if (aKeychainInfo.Keychain.Is2FA())
				{
					string sText = GetString(
						Resource.String.startactivity_login_cannotopen2fa);
					MsgBox.ShowWarning(sText, aWalletInfo.WalletName);
					return;
				}
			}

			m_aWalletInfo = aWalletInfo;
			_SetState(StartActivityState.Login);
		}

		//---------------------------------------------------------------------
		internal
		bool Login(string sPassword)
		{
			SubFileResult
			nOpen = SubFileResult.ErrorUnknownProblem;
			// An empty or null password is rejected before any open is attempted and shows the
			// invalid-password error.
			if (sPassword == "" || sPassword == null)
			{
				nOpen = SubFileResult.ErrorArgument;
			}
			else if (m_aWalletInfo is Quatetec.KeychainInfo)
			{
				nOpen = (m_aWalletInfo as Quatetec.KeychainInfo
					).StartOpen(sPassword, WalletManager.IsOnline(false));
				// Set when a login goes on to open the keychain (now or after the merge), so the
				// async handlers keep the progress dialog open until the keychain has been opened.
				m_bOpenKeychainOnFinishSync = m_nState == StartActivityState.Login
					&& (nOpen == SubFileResult.Pending || nOpen == SubFileResult.NoError);
				if (nOpen == SubFileResult.Pending)
				{
					WalletManager.CloudStartMergeKeychainEntries();

					string sNumEntriesToSync = WalletManager.NumEntriesToSync.ToString();
					string sProgressTitle = Text.Format(
						"startactivity_cloud_sync_keychain_progresstitle",
						sNumEntriesToSync,
						WalletManager.Cloud.DisplayName);

					_ShowProgressDialog(m_aWalletInfo.WalletName,
						sProgressTitle);

					// A pending open counts as success: in Login the method returns true without
					// starting the main activity, because _FinishMerge does that once the merge
					// event arrives.
					nOpen = SubFileResult.NoError;
				}
				else if (nOpen == SubFileResult.NoError && m_nState == StartActivityState.Login)
				{
					// The keychain opened at once, so the merge step is skipped and _FinishMerge
					// loads the model and starts the main activity.
					_FinishMerge(false);
					return true;
				}
			}
			else
			{
				Exception aOpenException;
				// Any exception from Open is shown first; the switch below then reports the
				// returned code as well.
				nOpen = m_aWalletInfo.Open(sPassword, out aOpenException);
				if (aOpenException != null)
					MsgBox.ShowError(aOpenException.ToString());
			}

			switch (nOpen)
			{
				case SubFileResult.ErrorArgument:
					MsgBox.ShowError(Resource.String.startactivity_login_invalidpasswordarg);
					break;
				case SubFileResult.ErrorUnsupportedKeychain:
					MsgBox.ShowError(Resource.String.startactivity_login_unsupportedkeychain);
					break;
				case SubFileResult.NoError:
					// In Login a plain wallet goes straight to the main activity, while a keychain
					// is already on its way through _FinishMerge. In LoginChangePassword a
					// successful open leads to the new-password screen, and the method returns
					// false.
					if (m_nState == StartActivityState.Login)
					{
						if (!(m_aWalletInfo is Quatetec.KeychainInfo))
							_StartMainActivity();
						return true;
					}
					else if (m_nState == StartActivityState.LoginChangePassword)
					{
						_SetState(StartActivityState.ChangePassword);
					}
					break;
				default:
					MsgBox.ShowError(nOpen.ToString());
					break;
			}
			return false;
		}

		//---------------------------------------------------------------------
		internal
		void SetName(string sName)
		{
			char[] aInvalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
			// Names containing any character that is invalid in a file name are refused before the
			// full name is built.
			if (sName.IndexOfAny(aInvalidFileNameChars)
				>= 0)
			{
				MsgBox.ShowError(Resource.String.startactivity_name_hasinvalidchars);
				return;
			}

			string sFullName;
			// New wallets (no WalletInfo) and wallet or keychain files get the .wlt extension, so
			// "Savings" becomes "Savings.wlt"; other files keep the name exactly as typed.
			if (m_aWalletInfo == null || m_aWalletInfo.IsWalletOrKeychain)
				sFullName = sName + ".wlt";
			else
				sFullName = sName;

			switch (m_nState)
			{
				case StartActivityState.SetName:
					// Creating refuses a name whose file already exists; the name is then kept for
					// SetPassword, which adds .wlt again.
					if (m_aWalletManager.FindWallet(sFullName) != null)
					{
						MsgBox.ShowError(Resource.String.startactivity_name_alreadyexist);
						return;
					}

					m_sCreateWalletName = sName;
					_SetState(StartActivityState.Create);
					break;
				case StartActivityState.Rename:
					// Rename calls RenameWallet only when the name actually changed, and in both
					// cases closes the wallet with fExpunge false and returns to the list.
					if (sFullName != m_aWalletInfo.FileName)
						m_aWalletManager.RenameWallet(m_aWalletInfo, sFullName);

					m_sCreateWalletName = null;
					_CloseWallet(false);
					_SetState(StartActivityState.List);
					break;
			}
		}

		//---------------------------------------------------------------------
		internal
		void ShowRename(WalletInfo aWalletInfo)
		{
			m_aWalletInfo = aWalletInfo;
			m_sCreateWalletName = aWalletInfo.WalletName;
			_SetState(StartActivityState.Rename);
		}

		//---------------------------------------------------------------------
		internal
		void StartChangePassword(WalletInfo aWalletInfo)
		{
			m_aWalletInfo = aWalletInfo;
			m_sCreateWalletName = aWalletInfo.WalletName;
			_SetState(StartActivityState.LoginChangePassword);
		}

		//---------------------------------------------------------------------
		internal
		void SetPassword(string sPassword)
		{
			if (m_nState == StartActivityState.Create)
			{
				// m_sCreateWalletName holds the bare name from SetName, so .wlt is added here. On
				// success the new wallet opens in the main activity; on failure an error is shown
				// and the password screen stays.
				m_aWalletInfo = m_aWalletManager.CreateWallet(
					m_sCreateWalletName + ".wlt", sPassword, false);

				if (m_aWalletInfo != null)
				{
					_StartMainActivity();
					return;
				}
				MsgBox.ShowError(Resource.String.startactivity_password_createwalleterror);
			}
			else if (m_nState == StartActivityState.ChangePassword)
			{
				// Success and failure both end by closing the wallet with fExpunge false and
				// returning to the list.
				if (m_aWalletInfo.ChangePassword(sPassword))
				{
					MsgBox.ShowInfo(Resource.String.startactivity_password_changed);
				}
				else
				{
					MsgBox.ShowError(Resource.String.startactivity_password_changeerror);
				}

				_CloseWallet(false);
				_SetState(StartActivityState.List);
			}
		}

		//---------------------------------------------------------------------
		// ProgressDialog
		//---------------------------------------------------------------------
		public void _ShowProgressDialog(string sCaption, string sText)
		{
			// Only one dialog exists at a time: an existing one is dismissed before the new one is
			// shown.
			if (m_aProgressDialog != null)
				_DisposeProgressDialog();

			// Creating and dismissing the dialog are both posted through RunOnUiThread, so these
			// methods can be called from worker threads; on the UI thread they run at once.
			RunOnUiThread(() =>
			{
				m_aProgressDialog = ProgressDialog.Show(this, sCaption, sText, true, false);
			});
		}


		public void _ShowProgressDialog(string sCaption, int nResID)
		{
			_ShowProgressDialog(sCaption, GetString(nResID));
		}


		private void _DisposeProgressDialog()
		{
			if (m_aProgressDialog != null)
			{
				RunOnUiThread(() =>
				{
					m_aProgressDialog.Dismiss();
					m_aProgressDialog = null;
				});
			}
		}

		//---------------------------------------------------------------------
		// StartActivityState state machine
		//---------------------------------------------------------------------
		private
		void _SetState(StartActivityState nState)
		{
			BotFragment aFragment = null;
			// Back is enabled exactly in the states that BackState can leave: Login,
			// LoginChangePassword, SetName, Rename, Create, ChangePassword and About.
			switch (nState)
			{
				case StartActivityState.Splash:
				case StartActivityState.WaitForUpload:
					aFragment = null;
					m_aBackButton.Enabled = false;
					break;
				case StartActivityState.List:
					aFragment = new StartActivityListFragment(this);
					m_aBackButton.Enabled = false;
					break;
				case StartActivityState.Login:
				case StartActivityState.LoginChangePassword:
					aFragment = new StartActivityLoginFragment(this, nState);
					m_aBackButton.Enabled = true;
					break;
				case StartActivityState.SetName:
				case StartActivityState.Rename:
					aFragment = new StartActivitySetNameFragment(this, nState);
					m_aBackButton.Enabled = true;
					break;
				case StartActivityState.Create:
				case StartActivityState.ChangePassword:
					aFragment = new StartActivitySetPasswordFragment(this);
					m_aBackButton.Enabled = true;
					break;
				case StartActivityState.Error:
					aFragment = new StartActivityErrorFragment();
					m_aBackButton.Enabled = false;
					break;
				case StartActivityState.About:
					aFragment = new StartActivityAboutFragment();
					m_aBackButton.Enabled = true;
					break;
			}

			// Every state change hides the cloud-search spinner started by CloudRefresh.
			m_aProgressBar.Visibility = ViewStates.Gone;
			if (aFragment != null)
			{
				ReplaceFragment(Resource.Id.startactivityFragmentLayout, aFragment);
			}
			else
			{
				RemoveFragment(Resource.Id.startactivityFragmentLayout);
			}
			// The state is stored only after the fragment swap, so the fragment constructors still
			// see the previous m_nState.
			m_nState = nState;
		}


		private
		void _CloseWallet(bool fExpunge)
		{
			// Does nothing when no wallet is held; otherwise the wallet is closed and the
			// reference dropped, so the next close does nothing.
			if (m_aWalletInfo != null)
			{
				m_aWalletInfo.Close(fExpunge);
				m_aWalletInfo = null;
			}
		}

		private async
		Task TryToGetPermissions()
		{
			// Runtime permissions exist from Android M on; on older versions the manifest grants
			// them and nothing is asked.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
			{
				// OnCreate and OnResume both call this. The 2-second window and the open flag stop
				// them from asking again on top of a request still on screen, or right after an
				// answer.
				if (((DateTime.UtcNow - m_dtLastPermissionCheck).TotalSeconds < 2) 
					|| m_fPermissionsDialogOpen)
				{
					return;
				}

				m_fPermissionsDialogOpen = true;
				await GetPermissionsAsync();
			}
		}
		
		bool CheckPermissions()
		{
			bool fHasReadStorage = (CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted);
			bool fHasWriteStorage = (CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted);
			return fHasReadStorage && fHasWriteStorage;
		}
		
		async
		Task GetPermissionsAsync()
		{
			bool fHasReadStorage = (CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted);
			bool fHasWriteStorage = (CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted);

			// When both permissions are held, the flag is cleared here, because no
			// OnRequestPermissionsResult will come to clear it.
			if (fHasReadStorage && fHasWriteStorage)
			{
				m_fPermissionsDialogOpen = false;
				return;
			}

			RequestPermissions(PermissionsGroupStorage, RequestStorageId);
		}


		public override
		async void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			// Records when the answer came, for the 2-second wait in TryToGetPermissions, and
			// allows new requests.
			m_dtLastPermissionCheck = DateTime.UtcNow;
			m_fPermissionsDialogOpen = false;

			switch (requestCode)
			{
				case RequestStorageId:
				{
					if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
					{
					}
				} break;
			}
		}

		private
		void WalletManager_AsyncCompleted
		(	object aSender,
			AsyncCompletedEventArgs aEventArgs
		)
		{
			// The dialog stays up while a keychain entry operation is still running or a keychain
			// still has to be opened; _FinishMerge dismisses it in those cases.
			if (!m_aWalletManager.KeychainEntryCloudOperationActive
				&& !m_bOpenKeychainOnFinishSync)
				_DisposeProgressDialog();

			// Ends the upload that _OnMainResult started and shows the list again.
			if (m_nState == StartActivityState.WaitForUpload)
			{
				_SetState(StartActivityState.List);
			}
		}


		private
		void WalletManager_CloudKeychainEntriesMerged
		(	object aSender,
			EventArgs aEventArgs
		)
		{
			_FinishMerge(true);
		}


		private
		void _FinishMerge(bool fFromAsync)
		{
			// Called from the merge event, the merge dialog is dismissed and the list reloaded so
			// that merged entries appear; called directly from Login, there is no merge dialog to
			// close.
			if (fFromAsync)
			{
				_DisposeProgressDialog();
				WalletManager.RefreshWalletList();
			}

			if (m_bOpenKeychainOnFinishSync)
			{
				_ShowProgressDialog(m_aWalletInfo.WalletName,
					Resource.String.startactivity_openwallet);

				// OpenModel runs on a worker thread; the continuation runs on the UI thread to
				// start the main activity, or to show the error when the open threw.
				System.Threading.Tasks.Task.Factory.StartNew(
					() =>
					{
						((m_aWalletInfo as Quatetec.KeychainInfo)
							).OpenModel();
					}
				).ContinueWith(
					(task) =>
					{
						// The flag is cleared whether the open succeeded or not. InnerException is
						// shown because a task's Exception wraps the thrown exception in an
						// AggregateException.
						m_bOpenKeychainOnFinishSync = false;
						_DisposeProgressDialog();
						if (task.Exception != null)
							MsgBox.ShowError(task.Exception.InnerException.ToString());
						else
							_StartMainActivity();
					},
					System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()
				);
			}
		}


		private
		void OAuthActivity_OAuthResultEvent
		(	object		aSender,
			OAuthResultEventArgs aEventArgs
		)
		{
			App.Singleton.Logging.Message("StartActivity.OAuthActivity_OAuthResultEvent", true);

			// The handler is removed from both OAuthActivity and CloudActivity so that it runs
			// only once for each login it was added for.
			OAuthActivity.OAuthResultEvent
				-= OAuthActivity_OAuthResultEvent;

			if (CloudActivity.Cloud != null)
				CloudActivity.OAuthResultEvent
					-= OAuthActivity_OAuthResultEvent;

			App.Singleton.Logging.Message("OAuthResult = " + aEventArgs.OAuthResult.ToString(), true);

			// Same mapping as _OnWebDAVResult: Ok connects the pending cloud, FirstUser
			// disconnects, and other results change nothing. Clearing m_aTempCloud lets OnResume
			// refresh again.
			switch (aEventArgs.OAuthResult)
			{
				case Result.Ok:
					m_aWalletManager.ConnectCloud(m_aTempCloud);
					break;
				case Result.FirstUser:
					m_aWalletManager.ConnectCloud(null);
					break;
			}
			m_aTempCloud = null;
		}
	}
}
