using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The Dropbox and OneDrive drivers as a new user meets them: connect from the cloud menu, then
	/// refresh, pull, push and delete wallets through the wallet list, against the stand-in server.
	/// </summary>
	public class CloudDriverTests : IDisposable
	{
		private readonly string m_sDataDir = Path.Combine(Path.GetTempPath(), "cloud-driver-test-" + Guid.NewGuid().ToString("N"));
		private readonly CloudServer.Server m_aServer;

		public CloudDriverTests()
		{
			m_aServer = new CloudServer.Server(0, m_sDataDir);
			m_aServer.Start();
		}

		public void Dispose()
		{
			m_aServer.Dispose();
			Directory.Delete(m_sDataDir, true);
		}

		/// <summary>
		/// Every call first refreshes the access token (it lives 20 seconds, within the 30 before its
		/// end at which the app renews it), so the refresh token's path runs too.
		/// </summary>
		[Theory]
		[InlineData(0, "dropbox")]
		[InlineData(2, "microsoft")]
		public void ConnectRefreshPullPushAndDelete(int nMenuItem, string sFolder)
		{
			m_aServer.AccessTokenLifetimeSeconds = 20;
			string sCloudDir = Path.Combine(m_sDataDir, sFolder);
			Directory.CreateDirectory(sCloudDir);
			File.WriteAllText(Path.Combine(sCloudDir, "Travel.wlt"), "travel");
			using (TestApp aApp = new TestApp())
			{
				aApp.WriteSettings("{\"WalletManager_CloudServer\": \"" + m_aServer.BaseUrl + "\"}");
				aApp.Launch();
				aApp.Run("tap startactivity_cloud");
				aApp.Run("choose " + nMenuItem);
				aApp.WaitFor("[CloudActivity]");
				aApp.Run("tap cloudactivity_actionbutton");
				aApp.WaitFor("[StartActivity]");
				aApp.WaitFor("Travel (RemoteOnly)");

				// Pull
				aApp.Run("item startactivity_walletlist 0");
				aApp.WaitFor("Travel (Synchronized");
				Assert.Equal("travel", File.ReadAllText(Path.Combine(aApp.DocumentsDir, "Travel.wlt")));

				// Push: the cloud keeps the wallet's own modified time
				aApp.Run("tap startactivity_newwallet");
				aApp.Run("type startactivity_setname_name Home");
				aApp.Run("tap startactivity_setname_ok");
				aApp.Run("type startactivity_setpassword_password secret1");
				aApp.Run("tap startactivity_setpassword_ok");
				aApp.WaitFor("[MainActivity]");
				aApp.Run("back");
				aApp.WaitFor("Home (LocalOnly)");
				string sLocal = Path.Combine(aApp.DocumentsDir, "Home.wlt"), sCloud = Path.Combine(sCloudDir, "Home.wlt");
				DateTime dtSaved = Galvira.Main.WalletManager.ModifiedTimes[sLocal].ToUniversalTime();
				Thread.Sleep(1100);
				aApp.Run("hold startactivity_walletlist 0");
				aApp.Run("choose 3");
				aApp.WaitFor("Home (Synchronized");
				Assert.Equal(File.ReadAllBytes(sLocal), File.ReadAllBytes(sCloud));
				Assert.Equal(dtSaved.ToString("s"), File.GetLastWriteTimeUtc(sCloud).ToString("s"));

				// Refresh: a newer wallet in the cloud makes the local one outdated
				File.SetLastWriteTimeUtc(sCloud, DateTime.UtcNow.AddHours(1));
				aApp.Device.Invoke(() => ((Galvira.StartActivity)aApp.Device.TopActivity).CloudRefresh());
				aApp.WaitFor("Home (LocalOutdated)");

				// Delete here and in the cloud
				aApp.Run("hold startactivity_walletlist 0");
				aApp.Run("choose 2");
				aApp.Run("button positive");
				Assert.True(aApp.Device.WaitFor(s => !File.Exists(sCloud)), "the cloud still holds the wallet");
				Assert.False(File.Exists(sLocal));
				Assert.True(File.Exists(Path.Combine(sCloudDir, "Travel.wlt")));
			}
		}
	}
}
