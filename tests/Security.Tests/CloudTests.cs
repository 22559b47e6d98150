/*
 * Tests the app's cloud features by driving a TestApp with typed commands (tap, choose, type,
 * hold, item, back, button, network) and waiting for screen text, against a CloudServer.Server run
 * in the same process. Each instance starts its own server over a fresh temp folder, and the tests
 * read or write that folder's per-service subfolders (google/, magenta/) directly to set up or
 * check what the cloud holds. _Launch points a new home at the server through Settings.json;
 * relaunching with a saved home keeps what the earlier run stored there. Tests that need a token
 * refresh set a one-second token lifetime and sleep 1.5 s between launches.
 */
using System;
using System.IO;
using System.Reflection;
using Galvira;
using Galvira.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The cloud as a user meets it: the cloud menu, CloudActivity and the wallet list, against the
	/// stand-in server started in-process.
	/// </summary>
	public class CloudTests : IDisposable
	{
		/// <summary>
		/// xUnit makes one instance per test, so every test gets its own GUID-named cloud folder,
		/// and Dispose deletes it recursively.
		/// </summary>
		private readonly string m_sDataDir = Path.Combine(Path.GetTempPath(), "cloud-test-" + Guid.NewGuid().ToString("N"));
		private readonly CloudServer.Server m_aServer;

		public CloudTests()
		{
			// A CloudActivity left without a result in an earlier test keeps a dead screen's handler.
			typeof(CloudActivity).GetField("OAuthResultEvent", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			// The server must be running before any _Launch, because _Launch copies its BaseUrl
			// into the settings.
			m_aServer = new CloudServer.Server(0, m_sDataDir);
			m_aServer.Start();
		}

		public void Dispose()
		{
			m_aServer.Dispose();
			Directory.Delete(m_sDataDir, true);
		}

		//------------------------------------------------------------------------------------------------------
		private TestApp _Launch(string sHome = null)
		{
			TestApp aApp = new TestApp(sHome);
			// Only a new home (sHome null) gets the settings file; a relaunch with a saved home
			// keeps the settings and service from the earlier run.
			if (sHome == null)
				aApp.WriteSettings("{\"WalletManager_CloudServer\": \"" + m_aServer.BaseUrl + "\"}");
			return aApp.Launch();
		}

		private string _CloudFile(string sPath)
		{
			// Creates the parent folders so a test can write a cloud-only file such as
			// "google/Travel.wlt" before the app lists the cloud.
			string sFile = Path.Combine(m_sDataDir, sPath);
			Directory.CreateDirectory(Path.GetDirectoryName(sFile));
			return sFile;
		}

		/// <summary>Cloud menu, the service's item, CloudActivity's authorize button: back on the list.</summary>
		private void _Connect(TestApp aApp, int nService)
		{
			aApp.Run("tap startactivity_cloud");
			// The number is the item's position in the cloud menu: the tests use 1 for the service
			// whose files sit under google/, 3 for the one under magenta/, and 0 to disconnect.
			aApp.Run("choose " + nService);
			aApp.WaitFor("[CloudActivity]");
			aApp.Run("tap cloudactivity_actionbutton");
			aApp.WaitFor("[StartActivity]");
		}

		private void _NewWallet(TestApp aApp, string sName, string sPassword)
		{
			aApp.Run("tap startactivity_newwallet");
			aApp.Run("type startactivity_setname_name " + sName);
			aApp.Run("tap startactivity_setname_ok");
			aApp.Run("type startactivity_setpassword_password " + sPassword);
			aApp.Run("tap startactivity_setpassword_ok");
			// A new wallet is only local, so after going back the list must show it as
			// "(LocalOnly)".
			aApp.WaitFor("[MainActivity]");
			aApp.Run("back");
			aApp.WaitFor(sName + " (LocalOnly)");
		}

		private JObject _Settings(TestApp aApp)
		{
			// Throws if the app has not yet written Settings.json to the device's data folder.
			return JObject.Parse(File.ReadAllText(Path.Combine(aApp.Device.DataDir, "Settings.json")));
		}

		/// <summary>Returning to the list starts a listing; a wallet's upload meanwhile waits for it.</summary>
		private void _WaitForTheListing(TestApp aApp)
		{
			// Cloud.State is read inside Device.Invoke, and the predicate turns true only once it
			// equals Authorized; starting from NONE means nothing passes before the first read.
			CloudState nState = CloudState.NONE;
			Assert.True(aApp.Device.WaitFor(s => { aApp.Device.Invoke(() => nState = Main.WalletManager.Cloud.State); return nState == CloudState.Authorized; }));
		}

		private string _Text(TestApp aApp, int nResId)
		{
			string sText = null;
			// GetString runs inside Invoke on the top activity, and the text comes out through the
			// captured variable.
			aApp.Device.Invoke(() => sText = aApp.Device.TopActivity.GetString(nResId));
			return sText;
		}

		//------------------------------------------------------------------------------------------------------
		[Fact]
		public void GoogleSignInThroughTheBrowserListsTheCloudOnlyWallets()
		{
			// The contents "x" only have to exist; service 1 then lists the file as a RemoteOnly
			// wallet and stores "Google" as the service.
			File.WriteAllText(_CloudFile("google/Travel.wlt"), "x");
			using (TestApp aApp = _Launch())
			{
				_Connect(aApp, 1);
				aApp.WaitFor("Travel (RemoteOnly)");
				Assert.Equal("Google", (string)_Settings(aApp)["WalletManager_CloudService"]);
			}
		}

		/// <summary>
		/// MagentaCLOUD signs in in the WebView; at the next start its three token steps run again for
		/// the expired access token.
		/// </summary>
		[Fact]
		public void MagentaSignInThroughTheWebViewAndTheRefreshAtTheNextStart()
		{
			// With a one-second token lifetime, the 1.5 s sleep makes the second launch, on the
			// same home, list "Work" only after a refresh.
			m_aServer.AccessTokenLifetimeSeconds = 1;
			File.WriteAllText(_CloudFile("magenta/Quatetec/Work.wlt"), "x");
			string sHome;
			using (TestApp aApp = _Launch())
			{
				sHome = aApp.HomeDir;
				_Connect(aApp, 3);
				aApp.WaitFor("Work (RemoteOnly)");
			}
			System.Threading.Thread.Sleep(1500);
			using (TestApp aApp = _Launch(sHome))
				aApp.WaitFor("Work (RemoteOnly)");
		}

		/// <summary>
		/// Push, then at the next start (tokens restored, the expired access token refreshed) pull the
		/// wallet that is now only in the cloud, open it, and delete it here and in the cloud.
		/// </summary>
		[Fact]
		public void PushRestartPullOpenAndDeleteFromTheCloud()
		{
			m_aServer.AccessTokenLifetimeSeconds = 1;
			string sHome, sCloudFile = _CloudFile("google/Home.wlt");
			using (TestApp aApp = _Launch())
			{
				sHome = aApp.HomeDir;
				_Connect(aApp, 1);
				_NewWallet(aApp, "Home", "secret1");
				_WaitForTheListing(aApp);
				// Hold opens the wallet's menu, and choose 3 pushes it; the server's copy must
				// then equal the local bytes. Deleting the local file leaves the wallet RemoteOnly
				// at the next start.
				aApp.Run("hold startactivity_walletlist 0");
				aApp.Run("choose 3");
				aApp.WaitFor("Home (SynchronizedNeedsPush)");
				Assert.Equal(File.ReadAllBytes(Path.Combine(aApp.DocumentsDir, "Home.wlt")), File.ReadAllBytes(sCloudFile));
				File.Delete(Path.Combine(aApp.DocumentsDir, "Home.wlt"));
			}
			System.Threading.Thread.Sleep(1500);		// the access token expires
			using (TestApp aApp = _Launch(sHome))
			{
				aApp.WaitFor("Home (RemoteOnly)");
				// The first tap pulls the wallet; the second, once it is synchronized, opens the
				// login.
				aApp.Run("item startactivity_walletlist 0");
				aApp.WaitFor("Home (SynchronizedNeedsPush)");
				aApp.Run("item startactivity_walletlist 0");
				aApp.Run("type startactivity_login_password secret1");
				aApp.Run("tap startactivity_login_ok");
				aApp.WaitFor("[MainActivity]");
				aApp.Run("back");
				aApp.WaitFor("Home (SynchronizedNeedsPush)");
				aApp.Run("hold startactivity_walletlist 0");
				// Choose 2 plus the positive button deletes the wallet. WaitFor polls until the
				// server's file is gone, and the local copy must be gone too.
				aApp.Run("choose 2");
				aApp.Run("button positive");
				Assert.True(aApp.Device.WaitFor(s => !File.Exists(sCloudFile)), "the cloud still holds the wallet");
				Assert.False(File.Exists(Path.Combine(aApp.DocumentsDir, "Home.wlt")));
			}
		}

		[Fact]
		public void AWalletWithANewerCloudCopyIsPulledOnAClickAndThenOpensWithTheNewPasswordOnly()
		{
			// Home is pushed and Other stays local. Copying Other over Home's cloud file and
			// dating it an hour ahead makes the cloud copy newer, so the list shows LocalOutdated.
			// After the pull, Home opens only with Other's password, secret2.
			string sHome, sOther, sCloudFile = _CloudFile("google/Home.wlt");
			using (TestApp aApp = _Launch())
			{
				sHome = aApp.HomeDir;
				sOther = Path.Combine(aApp.DocumentsDir, "Other.wlt");
				_Connect(aApp, 1);
				_NewWallet(aApp, "Home", "secret1");
				_NewWallet(aApp, "Other", "secret2");
				_WaitForTheListing(aApp);
				aApp.Run("hold startactivity_walletlist 0");
				aApp.Run("choose 3");
				aApp.WaitFor("Home (SynchronizedNeedsPush)");
			}
			// Another device has changed the password and uploaded the wallet.
			File.Copy(sOther, sCloudFile, true);
			File.SetLastWriteTimeUtc(sCloudFile, DateTime.UtcNow.AddHours(1));
			using (TestApp aApp = _Launch(sHome))
			{
				aApp.WaitFor("Home (LocalOutdated)");
				aApp.Run("item startactivity_walletlist 0");
				// The pattern has no closing parenthesis, so it matches any status that starts
				// with Synchronized.
				aApp.WaitFor("Home (Synchronized");
				aApp.Run("item startactivity_walletlist 0");
				aApp.Run("type startactivity_login_password secret1");
				Assert.Contains("ErrorWrongPassword", aApp.Run("tap startactivity_login_ok"));
				aApp.Run("button positive");
				aApp.Run("type startactivity_login_password secret2");
				aApp.Run("tap startactivity_login_ok");
				aApp.WaitFor("[MainActivity]");
			}
		}

		[Fact]
		public void DisconnectFromTheMenuForgetsTheService()
		{
			File.WriteAllText(_CloudFile("google/Travel.wlt"), "x");
			using (TestApp aApp = _Launch())
			{
				_Connect(aApp, 1);
				aApp.WaitFor("Travel (RemoteOnly)");
				aApp.Run("tap startactivity_cloud");
				// Choose 0 disconnects: the service becomes "NONE", the stored tokens become "",
				// and the cloud's wallet leaves the list.
				aApp.Run("choose 0");
				Assert.True(aApp.Device.WaitFor(s => !s.Contains("Travel")), "the cloud's wallet is still listed");
				JObject aSettings = _Settings(aApp);
				Assert.Equal("NONE", (string)aSettings["WalletManager_CloudService"]);
				Assert.Equal("", (string)aSettings["WalletManager_Google_Tokens"]);
			}
		}

		[Fact]
		public void WithoutNetworkTheSignInAndThePullShowTheirMessages()
		{
			File.WriteAllText(_CloudFile("google/Travel.wlt"), "x");
			using (TestApp aApp = _Launch())
			{
				_Connect(aApp, 1);
				aApp.WaitFor("Travel (RemoteOnly)");
				// With the network off, the pull shows the connection error, and after the dialog
				// closes no local copy exists.
				aApp.Run("network off");
				aApp.Run("item startactivity_walletlist 0");
				aApp.WaitFor(_Text(aApp, Resource.String.startactivity_cloud_connectionerror));
				aApp.Run("button positive");
				Assert.False(File.Exists(Path.Combine(aApp.DocumentsDir, "Travel.wlt")));
			}
			// A second new home, so the sign-in starts from scratch with the network off and fails
			// with the generic network error.
			using (TestApp aApp = _Launch())
			{
				aApp.Run("network off");
				aApp.Run("tap startactivity_cloud");
				aApp.Run("choose 1");
				aApp.Run("tap cloudactivity_actionbutton");
				aApp.WaitFor(_Text(aApp, Resource.String.common_generic_networkerror1));
				aApp.Run("button positive");
				Assert.Contains("\"" + _Text(aApp, Resource.String.oauthactivity_statusnull) + "\"", aApp.Device.Screen());
				aApp.Run("tap cloudactivity_cancelbutton");
			}
		}

		/// <summary>
		/// A pull whose request fails ends as a failed pull: the progress goes, the wallet stays in the cloud only.
		/// </summary>
		[Fact]
		public void AFailingPullLeavesTheWalletInTheCloud()
		{
			File.WriteAllText(_CloudFile("google/Travel.wlt"), "x");
			using (TestApp aApp = _Launch())
			{
				_Connect(aApp, 1);
				aApp.WaitFor("Travel (RemoteOnly)");
				// With the server stopped, the pull's request fails; the progress title must
				// vanish and the wallet stay RemoteOnly with no local file.
				m_aServer.Dispose();
				aApp.Run("item startactivity_walletlist 0");
				string sProgress = _Text(aApp, Resource.String.startactivity_cloud_pull_progresstitle);
				Assert.True(aApp.Device.WaitFor(s => !s.Contains(sProgress)), "the pull's progress stays");
				aApp.WaitFor("Travel (RemoteOnly)");
				Assert.False(File.Exists(Path.Combine(aApp.DocumentsDir, "Travel.wlt")));
			}
		}

		/// <summary>
		/// OAuthActivity signs in the service its caller hands it, and signs it out with Delete.
		/// </summary>
		[Fact]
		public void OAuthActivitySignsAServiceInAndOut()
		{
			using (TestApp aApp = _Launch())
			{
				OAuth2CloudService aCloud = null;
				// Starts as Canceled, so Ok can only come from the event; Delete reports
				// FirstUser.
				Android.App.Result nResult = Android.App.Result.Canceled;
				EventHandler<OAuthResultEventArgs> fnResult = (s, e) => nResult = e.OAuthResult;
				OAuthActivity.OAuthResultEvent += fnResult;
				try
				{
					aApp.Device.Invoke(() =>
					{
						aCloud = (OAuth2CloudService)CloudFactory.Create("Google");
						// OAuthParam and OAuthNameParam are static inputs set before
						// StartActivity; the finally block clears OAuthParam and unsubscribes, so
						// later tests start clean.
						OAuthActivity.OAuthParam = aCloud;
						OAuthActivity.OAuthNameParam = aCloud.DisplayName;
						aApp.Device.TopActivity.StartActivity(typeof(OAuthActivity));
					});
					aApp.WaitFor("[OAuthActivity]");
					aApp.Run("tap actionButton");
					aApp.WaitFor("[StartActivity]");
					Assert.Equal(Android.App.Result.Ok, nResult);
					Assert.Equal(OAuthState.Authorized, aCloud.OAuthState);
					Assert.Equal(CloudState.Authorized, aCloud.State);

					aApp.Device.Invoke(() => aApp.Device.TopActivity.StartActivity(typeof(OAuthActivity)));
					aApp.WaitFor("[OAuthActivity]");
					aApp.Run("tap deleteButton");
					aApp.WaitFor("[StartActivity]");
					Assert.Equal(Android.App.Result.FirstUser, nResult);
					Assert.Equal(CloudState.NONE, aCloud.State);
				}
				finally
				{
					OAuthActivity.OAuthResultEvent -= fnResult;
					OAuthActivity.OAuthParam = null;
				}
			}
		}
	}
}
