using System;
using System.IO;
using System.Reflection;
using System.Text;
using Galvira;
using Newtonsoft.Json.Linq;
using Quatetec;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Keychains made once through WalletManager and SaveEntry on a device of their own: "Future" (header
	/// version 2), "Guarded" (header asks for 2FA), "Keys" (10 entries in two categories, an attachment
	/// and a container).
	/// </summary>
	public class KeychainFiles
	{
		public readonly string Dir;

		public KeychainFiles()
		{
			SetClock(TimeSpan.FromTicks(1));
			using (TestApp aApp = new TestApp())
			{
				aApp.Launch();
				aApp.Device.Invoke(() =>
				{
					KeychainInfo aKeys = Make("Keys", "secret", "Banking", "Email", "Banking", "Email", "Banking", "Email", "Banking", "Email", "Banking");
					SaveEntry(aKeys, "secret", "Email", "Photo", new byte[] { 1, 2, 3 });
					new KeychainContainerFile(aKeys, Main.WalletManager.ModifiedTimes).CreateFile();
					_SetHeader(Make("Guarded", "secret", "Banking"), "TwoFactor", true);
					_SetHeader(Make("Future", "secret", "Banking"), "Version", 2);
				});
				Dir = aApp.DocumentsDir;
			}
			SetClock(TimeSpan.Zero);
		}

		/// <summary>
		/// Sets the network time as the device clock plus tsAhead, so no time server is asked (Zero: ask).
		/// </summary>
		internal static void SetClock(TimeSpan tsAhead)
		{
			typeof(NTPServerRequest).GetField("m_diffToDevice", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, tsAhead);
		}

		/// <summary>Creates a keychain as WalletManager does, with one entry per category given.</summary>
		internal static KeychainInfo Make(string sName, string sPassword, params string[] vsCategories)
		{
			KeychainInfo aInfo = (KeychainInfo)Main.WalletManager.CreateWallet(sName + ".spm", sPassword, true);
			foreach (string sCategory in vsCategories)
				SaveEntry(aInfo, sPassword, sCategory, sCategory + " entry");
			return aInfo;
		}

		/// <summary>
		/// Saves a new entry (and its attachment) as KeychainEx reads it: {Category, Title, Attachment}
		/// (or the text sJson)
		/// encrypted with the key of the password and the header's salt, each file's save time recorded
		/// so that the merge pushes it. Returns the entry's guid.
		/// </summary>
		internal static string SaveEntry(KeychainInfo aInfo, string sPassword, string sCategory, string sTitle, byte[] vAttachment = null, string sJson = null)
		{
			CPassword aPassword = new CPassword();
			aPassword.salt = Convert.FromBase64String((string)JObject.Parse(File.ReadAllText(aInfo.FilePath))["Salt"]);
			aPassword.Assign(sPassword);
			string sGuid = Guid.NewGuid().ToString();
			string sBase = Path.Combine(Path.GetDirectoryName(aInfo.FilePath), aInfo.WalletName + "_" + sGuid);
			JObject aEntry = new JObject { ["Category"] = sCategory, ["Title"] = sTitle, ["Attachment"] = vAttachment != null };
			_Write(sBase + ".spe", EncryptionLayer.Encrypt(Encoding.UTF8.GetBytes(sJson ?? aEntry.ToString()), aPassword));
			if (vAttachment != null)
				_Write(sBase + ".bin", EncryptionLayer.Encrypt(vAttachment, aPassword));
			return sGuid;
		}

		private static void _Write(string sFilePath, byte[] vData)
		{
			File.WriteAllBytes(sFilePath, vData);
			Main.WalletManager.OnKeychainEntrySaved(sFilePath);
		}

		private static void _SetHeader(KeychainInfo aInfo, string sKey, JToken aValue)
		{
			JObject aHeader = JObject.Parse(File.ReadAllText(aInfo.FilePath));
			aHeader[sKey] = aValue;
			File.WriteAllText(aInfo.FilePath, aHeader.ToString());
		}
	}

	/// <summary>
	/// Keychains as a new user meets them on the start screen (list: 0 Future, 1 Guarded, 2 Keys).
	/// </summary>
	public class KeychainTests : IClassFixture<KeychainFiles>
	{
		private readonly KeychainFiles m_aFiles;

		public KeychainTests(KeychainFiles aFiles)
		{
			m_aFiles = aFiles;
		}

		private TestApp _Launch()
		{
			TestApp aApp = new TestApp();
			foreach (string sFile in Directory.GetFiles(m_aFiles.Dir))
				File.Copy(sFile, Path.Combine(aApp.DocumentsDir, Path.GetFileName(sFile)));
			aApp.Launch();
			aApp.WaitFor("2. Keys (LocalOnly)");
			return aApp;
		}

		private string _Login(TestApp aApp, int nItem, string sPassword)
		{
			aApp.Run("item startactivity_walletlist " + nItem);
			aApp.Run("type startactivity_login_password " + sPassword);
			return aApp.Run("tap startactivity_login_ok");
		}

		private string _Text(TestApp aApp, int nResId)
		{
			string sText = null;
			aApp.Device.Invoke(() => sText = aApp.Device.TopActivity.GetString(nResId));
			return sText;
		}

		[Fact]
		public void OpensWithItsPasswordToItsCategoriesAndRefusesAWrongOne()
		{
			using (TestApp aApp = _Launch())
			{
				string sScreen = _Login(aApp, 2, "wrong");
				Assert.Contains("ErrorWrongPassword", sScreen);
				Assert.DoesNotContain("[MainActivity]", sScreen);
				aApp.Run("button positive");

				aApp.Run("type startactivity_login_password secret");
				aApp.Run("tap startactivity_login_ok");
				sScreen = aApp.WaitFor("[MainActivity]");
				Assert.Contains("Banking", sScreen);
				Assert.Contains("Email", sScreen);
			}
		}

		[Fact]
		public void AnEntryThatCannotBeReadShowsTheErrorInsteadOfTheMainScreen()
		{
			using (TestApp aApp = _Launch())
			{
				aApp.Device.Invoke(() => KeychainFiles.SaveEntry((KeychainInfo)Main.WalletManager.FindWallet("Keys.spm"), "secret", null, null, null, "{"));
				_Login(aApp, 2, "secret");
				Assert.DoesNotContain("[MainActivity]", aApp.WaitFor("Newtonsoft.Json"));
			}
		}

		[Fact]
		public void TwoFactorKeychainIsRefusedBeforeTheLoginAndItsMenuOffersNoPasswordChange()
		{
			using (TestApp aApp = _Launch())
			{
				string sScreen = aApp.Run("item startactivity_walletlist 1");
				Assert.Contains(_Text(aApp, Resource.String.startactivity_login_cannotopen2fa), sScreen);
				Assert.DoesNotContain("startactivity_login_password", sScreen);
				aApp.Run("button positive");

				// Change password would lead to the login, Rename does nothing for a keychain.
				sScreen = aApp.Run("hold startactivity_walletlist 1");
				Assert.EndsWith("title: Guarded\n  0. " + _Text(aApp, Resource.String.startactivity_menu_delete), sScreen.TrimEnd());
			}
		}

		[Fact]
		public void UnsupportedVersionShowsTheUnsupportedKeychainMessage()
		{
			using (TestApp aApp = _Launch())
			{
				string sScreen = _Login(aApp, 0, "secret");
				Assert.Contains(_Text(aApp, Resource.String.startactivity_login_unsupportedkeychain), sScreen);
				Assert.DoesNotContain("[MainActivity]", sScreen);
			}
		}

		[Fact]
		public void DeleteRemovesHeaderEntriesAttachmentsAndContainers()
		{
			using (TestApp aApp = _Launch())
			{
				Func<string, int> fnCount = sPattern => Directory.GetFiles(aApp.DocumentsDir, sPattern).Length;
				Assert.Equal(new[] { 1, 10, 1, 1 }, new[] { fnCount("Keys.spm"), fnCount("Keys_*.spe"), fnCount("Keys_*.bin"), fnCount("Keys_*.entries") });
				aApp.Run("hold startactivity_walletlist 2");
				aApp.Run("choose 0");
				string sScreen = aApp.Run("button positive");
				Assert.DoesNotContain("Keys", sScreen);
				Assert.Empty(Directory.GetFiles(aApp.DocumentsDir, "Keys*"));
				Assert.Equal(2, fnCount("*.spm"));
			}
		}
	}
}
