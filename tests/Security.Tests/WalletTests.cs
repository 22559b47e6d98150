/*
 * The tests drive the app through TestApp text commands (tap, type, item, hold, choose, button,
 * back) and read the screen dumps they return, so each step depends on the dialog the previous
 * step left open. _Create and _Login walk the create and login dialogs, _Menu opens an entry's
 * long-press menu, and _WalletOpen checks the app's static wallet state; files are checked as
 * name.wlt in aApp.DocumentsDir.
 */
using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The wallet jobs of the start screen as a user does them: create, open, rename, change the
	/// password, delete, and what survives a restart.
	/// </summary>
	public class WalletTests
	{
		//------------------------------------------------------------------------------------------------------
		private static void _Create(TestApp aApp, string sName, string sPassword)
		{
			aApp.Run("tap startactivity_newwallet");
			aApp.Run("type startactivity_setname_name " + sName);
			aApp.Run("tap startactivity_setname_ok");
			aApp.Run("type startactivity_setpassword_password " + sPassword);
			aApp.Run("tap startactivity_setpassword_ok");
			// Creating a wallet also opens it: the main screen lists the wallet name first, then
			// Categories and General.
			Assert.Contains("0. " + sName + "\n  1. Categories\n  2. General", aApp.WaitFor("[MainActivity]"));
			Assert.True(_WalletOpen(aApp));
			// Back closes the wallet and returns to the list, where the entry shows as name
			// (LocalOnly).
			aApp.Run("back");
			aApp.WaitFor(sName + " (LocalOnly)");
		}

		private static string _Login(TestApp aApp, string sItem, string sPassword)
		{
			aApp.Run("item startactivity_walletlist " + sItem);
			aApp.Run("type startactivity_login_password " + sPassword);
			// Returns the screen after OK so callers can check it for an error message.
			return aApp.Run("tap startactivity_login_ok");
		}

		private static bool _WalletOpen(TestApp aApp)
		{
			bool fOpen = false;
			// The main state wraps the current wallet.
			aApp.Device.Invoke(() => fOpen = Galvira.Main.Wallet != null && Galvira.Main.MainState?.Wallet == Galvira.Main.Wallet);
			return fOpen;
		}

		/// <summary>
		/// nChoice indexes the long-press menu; the tests use 0 to rename, 1 to change the password
		/// and 2 to delete.
		/// </summary>
		private static void _Menu(TestApp aApp, string sItem, int nChoice)
		{
			aApp.Run("hold startactivity_walletlist " + sItem);
			aApp.Run("choose " + nChoice);
		}

		//------------------------------------------------------------------------------------------------------
		[Fact]
		public void CreatedWalletsAreListedOpenedAndKeptAfterARestart()
		{
			string sHome;
			using (TestApp aApp = new TestApp().Launch())
			{
				// Kept so the second TestApp starts on the same home directory and must find both
				// wallets from disk.
				sHome = aApp.HomeDir;
				_Create(aApp, "Home", "secret1");
				_Create(aApp, "Work", "secret2");
				string sScreen = aApp.WaitFor("1. Work (LocalOnly)");
				Assert.Contains("0. Home (LocalOnly)", sScreen);
				Assert.True(File.Exists(Path.Combine(aApp.DocumentsDir, "Work.wlt")));
				// Leaving through back in _Create left no wallet open.
				Assert.False(_WalletOpen(aApp));
			}
			using (TestApp aApp = new TestApp(sHome).Launch())
			{
				aApp.WaitFor("1. Work (LocalOnly)");
				_Login(aApp, "1", "secret2");
				string sScreen = aApp.WaitFor("[MainActivity]");
				Assert.Contains("mainactivity_title TextView \"Work\"", sScreen);
				Assert.Contains("0. Work\n  1. Categories\n  2. General", sScreen);
				Assert.True(_WalletOpen(aApp));
				aApp.Run("back");
				aApp.WaitFor("0. Home (LocalOnly)");
				Assert.False(_WalletOpen(aApp));
				// Creating a wallet still works after a restart, with wallet files already on
				// disk.
				_Create(aApp, "Zeta", "secret3");
			}
		}

		[Fact]
		public void LoginRefusesAnEmptyAndAWrongPassword()
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				_Create(aApp, "Home", "secret1");
				// An empty password gets its own message; button positive dismisses it and leaves
				// the login dialog up for the next try.
				Assert.Contains("message: Enter the password.", _Login(aApp, "0", ""));
				aApp.Run("button positive");
				aApp.Run("type startactivity_login_password wrong");
				Assert.Contains("message: ErrorWrongPassword", aApp.Run("tap startactivity_login_ok"));
				aApp.Run("button positive");
				// After both refusals the login dialog is still shown and no wallet was opened.
				Assert.Contains("startactivity_login_password", aApp.Device.Screen());
				Assert.False(_WalletOpen(aApp));
			}
		}

		[Fact]
		public void SetNameRefusesAnInvalidCharacterAndAnExistingName()
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				_Create(aApp, "Home", "secret1");
				aApp.Run("tap startactivity_newwallet");
				// A slash is refused; then Home is refused because it already exists, and neither
				// leads to the password dialog or a second file.
				aApp.Run("type startactivity_setname_name Ho/me");
				Assert.Contains("message: The name contains characters that are not allowed.", aApp.Run("tap startactivity_setname_ok"));
				aApp.Run("button positive");
				aApp.Run("type startactivity_setname_name Home");
				Assert.Contains("message: A wallet with this name exists already.", aApp.Run("tap startactivity_setname_ok"));
				aApp.Run("button positive");
				Assert.DoesNotContain("startactivity_setpassword_password", aApp.Device.Screen());
				Assert.Single(Directory.GetFiles(aApp.DocumentsDir));
			}
		}

		[Fact]
		public void RenameMovesTheFile()
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				_Create(aApp, "Home", "secret1");
				_Menu(aApp, "0", 0);
				aApp.Run("type startactivity_setname_name Travel");
				aApp.Run("tap startactivity_setname_ok");
				Assert.DoesNotContain("Home", aApp.WaitFor("0. Travel (LocalOnly)"));
				// The directory holds only Travel.wlt, so the file was moved rather than copied,
				// and the old password still opens it.
				Assert.Equal(new[] { Path.Combine(aApp.DocumentsDir, "Travel.wlt") }, Directory.GetFiles(aApp.DocumentsDir));
				_Login(aApp, "0", "secret1");
				aApp.WaitFor("[MainActivity]");
			}
		}

		[Fact]
		public void ChangePasswordReplacesTheOldPassword()
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				_Create(aApp, "Home", "secret1");
				_Menu(aApp, "0", 1);
				// Choice 1 first asks for the current password in the login dialog, then shows the
				// set-password dialog.
				aApp.Run("type startactivity_login_password secret1");
				aApp.Run("tap startactivity_login_ok");
				aApp.Run("type startactivity_setpassword_password secret9");
				Assert.Contains("message: The password was changed.", aApp.Run("tap startactivity_setpassword_ok"));
				aApp.Run("button positive");
				// The old password now fails and only the new one opens the wallet.
				Assert.Contains("message: ErrorWrongPassword", _Login(aApp, "0", "secret1"));
				aApp.Run("button positive");
				aApp.Run("type startactivity_login_password secret9");
				aApp.Run("tap startactivity_login_ok");
				aApp.WaitFor("[MainActivity]");
			}
		}

		[Fact]
		public void AnEmptyNewPasswordIsRefused()
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				aApp.Run("tap startactivity_newwallet");
				aApp.Run("type startactivity_setname_name Home");
				aApp.Run("tap startactivity_setname_ok");
				// OK with nothing typed fails and writes no file; the set-password dialog stays
				// up, so typing a password there then succeeds.
				Assert.Contains("message: The wallet could not be created.", aApp.Run("tap startactivity_setpassword_ok"));
				aApp.Run("button positive");
				Assert.Empty(Directory.GetFiles(aApp.DocumentsDir));
				aApp.Run("type startactivity_setpassword_password secret1");
				aApp.Run("tap startactivity_setpassword_ok");
				aApp.WaitFor("[MainActivity]");
				aApp.Run("back");
				_Menu(aApp, "0", 1);
				aApp.Run("type startactivity_login_password secret1");
				aApp.Run("tap startactivity_login_ok");
				// Changing to an empty password also fails and leaves secret1 valid, as the login
				// below shows.
				Assert.Contains("message: The password could not be changed.", aApp.Run("tap startactivity_setpassword_ok"));
				aApp.Run("button positive");
				_Login(aApp, "0", "secret1");
				aApp.WaitFor("[MainActivity]");
			}
		}

		[Fact]
		public void DeleteRemovesTheWalletFromTheListAndTheDisk()
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				_Create(aApp, "Home", "secret1");
				_Create(aApp, "Work", "secret2");
				_Menu(aApp, "0", 2);
				aApp.Run("button positive");
				// The screen dump becomes the failure message if Home never leaves the list; Work
				// then moves up to index 0.
				Assert.True(aApp.Device.WaitFor(s => !s.Contains("Home (")), aApp.Device.Screen());
				aApp.WaitFor("0. Work (LocalOnly)");
				Assert.False(File.Exists(Path.Combine(aApp.DocumentsDir, "Home.wlt")));
			}
		}
	}
}
