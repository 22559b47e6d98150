/*
 * Tests keychain sync between two devices: two home folders launched one after the other against
 * one in-process server, with Google as service 1. _Launch(null) makes a new device and connects
 * it; _Launch(home) reopens one. _WaitSynced, called after every launch, open and back, makes each
 * step settle before the next. The static KeychainFiles clock is set in the constructor, reset in
 * Dispose and moved one minute ahead where a later save must win. Results are checked by counting
 * files in the server's google/ folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Galvira;
using Galvira.Util;
using Quatetec;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// A keychain merged through WalletManager with the stand-in server (Google) on two devices (two
	/// home folders, one after the other). The network time is set, so that saves need no time server
	/// and "later" is a clock moved on.
	/// </summary>
	public class KeychainMergeTests : IDisposable
	{
		private readonly string m_sDataDir = Path.Combine(Path.GetTempPath(), "keychain-merge-" + Guid.NewGuid().ToString("N"));
		private readonly CloudServer.Server m_aServer;

		public KeychainMergeTests()
		{
			m_aServer = new CloudServer.Server(0, m_sDataDir);
			m_aServer.Start();
			// KeychainFiles is static, so this clock holds for the whole process until Dispose
			// sets TimeSpan.Zero back.
			KeychainFiles.SetClock(TimeSpan.FromTicks(1));
		}

		public void Dispose()
		{
			KeychainFiles.SetClock(TimeSpan.Zero);
			m_aServer.Dispose();
			Directory.Delete(m_sDataDir, true);
		}

		//------------------------------------------------------------------------------------------------------
		private int _CloudCount(string sPattern)
		{
			string sDir = Path.Combine(m_sDataDir, "google");
			// Gives 0 when nothing has been uploaded yet and the google/ folder does not exist.
			return Directory.Exists(sDir) ? Directory.GetFiles(sDir, sPattern).Length : 0;
		}

		/// <summary>Starts a device; a new one (sHome null) connects Google through the cloud menu.</summary>
		private TestApp _Launch(string sHome)
		{
			TestApp aApp = new TestApp(sHome);
			if (sHome == null)
				aApp.WriteSettings("{\"WalletManager_CloudServer\": \"" + m_aServer.BaseUrl + "\"}");
			aApp.Launch();
			if (sHome == null)
			{
				aApp.Run("tap startactivity_cloud");
				aApp.Run("choose 1");
				aApp.WaitFor("[CloudActivity]");
				aApp.Run("tap cloudactivity_actionbutton");
				aApp.WaitFor("[StartActivity]");
			}
			_WaitSynced(aApp);
			return aApp;
		}

		/// <summary>Waits until the cloud list is known and no cloud operation is queued or running.</summary>
		private static void _WaitSynced(TestApp aApp)
		{
			// Polls up to 30000 ms, checking the three conditions on the device and sleeping 50 ms
			// between tries, then fails with the message.
			Assert.True(SpinWait.SpinUntil(() =>
			{
				bool fDone = false;
				aApp.Device.Invoke(() => fDone = Main.WalletManager.CloudHaveFileInfos && !Main.WalletManager.NeedsCloudSync
					&& Main.WalletManager.Cloud.State == CloudState.Authorized);
				if (!fDone)
					Thread.Sleep(50);
				return fDone;
			}, 30000), "the cloud did not settle");
		}

		/// <summary>
		/// Opens the keychain listed first (the login merges it), runs fnWhileOpen, goes back and waits
		/// for the list's cloud work (a refresh, or the header's upload that hides the list).
		/// </summary>
		private static string _Open(TestApp aApp, Action<KeychainInfo> fnWhileOpen = null)
		{
			aApp.Run("item startactivity_walletlist 0");
			aApp.Run("type startactivity_login_password secret");
			aApp.Run("tap startactivity_login_ok");
			// The login merges the keychain, so it waits up to 30000 ms for MainActivity.
			string sScreen = aApp.WaitFor("[MainActivity]", 30000);
			_WaitSynced(aApp);
			if (fnWhileOpen != null)
				aApp.Device.Invoke(() => fnWhileOpen(Main.KeychainInfo));
			aApp.Run("back");
			_WaitSynced(aApp);
			return sScreen;
		}

		/// <summary>A second device pulls the listed keychain's header, then opens it.</summary>
		private static string _PullAndOpen(TestApp aApp)
		{
			aApp.WaitFor("Keys (RemoteOnly)");
			aApp.Run("item startactivity_walletlist 0");
			// No closing parenthesis, so any Synchronized status matches.
			aApp.WaitFor("Keys (Synchronized");
			return _Open(aApp);
		}

		private static KeychainInfo _Make(TestApp aApp, params string[] vsCategories)
		{
			KeychainInfo aInfo = null;
			// Make builds keychain "Keys" with password "secret" and one entry per category: ten
			// "Banking" give ten entries.
			aApp.Device.Invoke(() => aInfo = KeychainFiles.Make("Keys", "secret", vsCategories));
			return aInfo;
		}

		//------------------------------------------------------------------------------------------------------
		[Fact]
		public void OpenedKeychainIsUploadedPulledByTheOtherDeviceAndAnEntrySavedThereComesBack()
		{
			string sHomeA;
			using (TestApp aApp = _Launch(null))
			{
				sHomeA = aApp.HomeDir;
				_Make(aApp, "Banking", "Email");
				_Open(aApp, aInfo => KeychainFiles.SaveEntry(aInfo, "secret", "Email", "Photo", new byte[] { 1, 2, 3 }));
				_Open(aApp);
				// Two made entries plus the saved one give 3 .spe files, and the three-byte
				// attachment gives one .bin.
				Assert.Equal(new[] { 1, 3, 1 }, new[] { _CloudCount("Keys.spm"), _CloudCount("Keys_*.spe"), _CloudCount("Keys_*.bin") });
			}
			using (TestApp aApp = _Launch(null))
			{
				string sScreen = _PullAndOpen(aApp);
				Assert.Contains("Banking", sScreen);
				Assert.Contains("Email", sScreen);
				// The second device has pulled the attachment file as well.
				Assert.Single(Directory.GetFiles(aApp.DocumentsDir, "Keys_*.bin"));
				_Open(aApp, aInfo => KeychainFiles.SaveEntry(aInfo, "secret", "Travel", "Train"));
				_Open(aApp);
			}
			using (TestApp aApp = _Launch(sHomeA))
				Assert.Contains("Travel", _Open(aApp));
		}

		[Fact]
		public void TenChangedEntriesMakeANewContainerThatReplacesTheCloudFilesAndIsExtractedOnTheOtherDevice()
		{
			string sFirstContainer;
			using (TestApp aApp = _Launch(null))
			{
				KeychainInfo aInfo = _Make(aApp, "Banking", "Banking", "Banking", "Banking", "Banking", "Banking", "Banking", "Banking", "Banking", "Banking");
				// A container is created before the first open, so the cloud gets one .entries
				// file and no separate .spe files.
				aApp.Device.Invoke(() => new KeychainContainerFile(aInfo, Main.WalletManager.ModifiedTimes).CreateFile());
				_Open(aApp);
				Assert.Equal(new[] { 1, 0 }, new[] { _CloudCount("Keys_*.entries"), _CloudCount("Keys_*.spe") });
				sFirstContainer = Path.GetFileName(Directory.GetFiles(Path.Combine(m_sDataDir, "google"), "*.entries")[0]);

				KeychainFiles.SetClock(TimeSpan.FromMinutes(1));
				// With the clock a minute ahead, ten new entries make a new container that
				// replaces the first in the cloud.
				_Open(aApp, aOpen => { for (int i = 0; i < 10; i++) KeychainFiles.SaveEntry(aOpen, "secret", "Travel", "Trip " + i); });
				_Open(aApp);
				Assert.Equal(new[] { 1, 0 }, new[] { _CloudCount("Keys_*.entries"), _CloudCount("Keys_*.spe") });
				Assert.Equal(0, _CloudCount(sFirstContainer));
			}
			using (TestApp aApp = _Launch(null))
			{
				string sScreen = _PullAndOpen(aApp);
				Assert.Contains("Travel", sScreen);
				// 20 = the 10 made entries plus the 10 saved ones, extracted from the container.
				Assert.Equal(20, Directory.GetFiles(aApp.DocumentsDir, "Keys_*.spe").Length);
			}
		}

		[Fact]
		public void DeletedEntryAndKeychainDeletedFromTheCloudReachTheOtherDevice()
		{
			string sHomeA, sHomeB, sGuid = null;
			using (TestApp aApp = _Launch(null))
			{
				sHomeA = aApp.HomeDir;
				KeychainInfo aInfo = _Make(aApp, "Banking");
				// SaveEntry returns the entry's guid, which names its cloud file
				// "Keys_<guid>.spe".
				aApp.Device.Invoke(() => sGuid = KeychainFiles.SaveEntry(aInfo, "secret", "Email", "Mail"));
				_Open(aApp);
			}
			using (TestApp aApp = _Launch(null))
			{
				sHomeB = aApp.HomeDir;
				Assert.Contains("Email", _PullAndOpen(aApp));
			}

			KeychainFiles.SetClock(TimeSpan.FromMinutes(1));
			using (TestApp aApp = _Launch(sHomeA))
			{
				aApp.Device.Invoke(() =>
				{
					KeychainInfo aInfo = (KeychainInfo)Main.WalletManager.FindWallet("Keys.spm");
					aInfo.Keychain.Prefetch();
					// On device A, the keychain is merged with the entry's guid listed, and then a
					// cloud merge starts; after sync that entry's file must be gone from the
					// cloud.
					Main.WalletManager.MergeKeychainFiles(aInfo, new List<string> { sGuid });
					Main.WalletManager.CloudStartMergeKeychainEntries();
				});
				_WaitSynced(aApp);
				Assert.Equal(0, _CloudCount("Keys_" + sGuid + ".spe"));
			}
			using (TestApp aApp = _Launch(sHomeB))
			{
				Assert.DoesNotContain("Email", _Open(aApp));
				Assert.False(File.Exists(Path.Combine(aApp.DocumentsDir, "Keys_" + sGuid + ".spe")));

				aApp.Run("hold startactivity_walletlist 0");
				// Choose 0 plus the positive button deletes the keychain: the cloud keeps one
				// Keys.deleted and no other Keys files, and device A then lists and stores none.
				aApp.Run("choose 0");
				aApp.Run("button positive");
				_WaitSynced(aApp);
				Assert.Equal(new[] { 1, 0, 0 }, new[] { _CloudCount("Keys.deleted"), _CloudCount("Keys.spm"), _CloudCount("Keys_*") });
			}
			using (TestApp aApp = _Launch(sHomeA))
			{
				Assert.DoesNotContain("Keys (", aApp.Device.Screen());
				Assert.Empty(Directory.GetFiles(aApp.DocumentsDir, "Keys*.sp*"));
			}
		}

		/// <summary>A refused login opens no keychain later: an upload after it ends its progress.</summary>
		[Fact]
		public void AfterAWrongPasswordAnUploadOfTheKeychainEndsItsProgress()
		{
			using (TestApp aApp = _Launch(null))
			{
				_Make(aApp, "Banking");
				aApp.Run("item startactivity_walletlist 0");
				aApp.Run("type startactivity_login_password wrong");
				Assert.Contains("ErrorWrongPassword", aApp.Run("tap startactivity_login_ok"));
				aApp.Run("button positive");
				aApp.Run("back");
				aApp.Run("hold startactivity_walletlist 0");
				aApp.Run("choose 1");
				_WaitSynced(aApp);
				// After the refused login, choose 1 uploads the keychain; its "(in progress)" mark
				// must clear and one Keys.spm must reach the cloud.
				Assert.True(aApp.Device.WaitFor(s => !s.Contains("(in progress)")), "the upload's progress stays");
				Assert.Equal(1, _CloudCount("Keys.spm"));
			}
		}
	}
}
