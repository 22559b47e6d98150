/*
 * Tests fingerprint login on a fresh TestApp with no cloud server. _LoginThenPrompt creates a
 * wallet with password "secret", logs in once by password, returns to the list and opens the touch
 * prompt. Each test then feeds "finger good", "finger bad" or dialog buttons and checks the screen
 * text. CreateWallet is internal so other test classes can create a wallet the same way.
 */
using System;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Fingerprint login on the login screen: a password login keeps the password, a touch logs in with it.
	/// </summary>
	public class FingerprintTests
	{
		internal static void CreateWallet(TestApp aApp, string sPassword)
		{
			aApp.Run("tap startactivity_newwallet");
			// OK is tapped without typing a name, so the wallet keeps the dialog's default name.
			aApp.Run("tap startactivity_setname_ok");
			aApp.Run("type startactivity_setpassword_password " + sPassword);
			aApp.Run("tap startactivity_setpassword_ok");
			aApp.WaitFor("mainactivity_title");
		}

		static string _Text(TestApp aApp, int nResId)
		{
			// Calls GetString directly on the top activity, not through Device.Invoke.
			return aApp.Device.TopActivity.GetString(nResId);
		}

		// A new wallet, one password login (no fingerprint offered yet), back, and the touch prompt.
		static void _LoginThenPrompt(TestApp aApp)
		{
			aApp.Launch();
			CreateWallet(aApp, "secret");
			aApp.Run("back");
			// Before any password login, the login screen must not offer the fingerprint button,
			// since no password is stored yet.
			Assert.DoesNotContain("startactivity_login_fingerprint", aApp.Run("item startactivity_walletlist 0"));
			aApp.Run("type startactivity_login_password secret");
			aApp.Run("tap startactivity_login_ok");
			aApp.WaitFor("mainactivity_title");
			aApp.Run("back");
			// After one password login, the same item's login offers the fingerprint button.
			aApp.Run("item startactivity_walletlist 0");
			aApp.Run("tap startactivity_login_fingerprint");
			aApp.WaitFor(_Text(aApp, Resource.String.finger_print_dialog_touch_sensor));
		}

		[Fact]
		public void GoodFingerLogsInWithTheStoredPassword()
		{
			using (TestApp aApp = new TestApp())
			{
				_LoginThenPrompt(aApp);
				aApp.Run("finger good");
				aApp.WaitFor("mainactivity_title");
			}
		}

		[Fact]
		public void BadFingerShowsUnrecognizedAndKeepsThePrompt()
		{
			using (TestApp aApp = new TestApp())
			{
				_LoginThenPrompt(aApp);
				string sScreen = aApp.Run("finger bad");
				Assert.Contains(_Text(aApp, Resource.String.finger_print_dialog_unrecognized), sScreen);
				Assert.DoesNotContain("mainactivity_title", sScreen);
				aApp.Run("finger good");
				aApp.WaitFor("mainactivity_title");
			}
		}

		[Fact]
		public void CancelClosesThePrompt()
		{
			using (TestApp aApp = new TestApp())
			{
				_LoginThenPrompt(aApp);
				string sScreen = aApp.Run("button negative");
				Assert.DoesNotContain(_Text(aApp, Resource.String.finger_print_dialog_touch_sensor), sScreen);
				Assert.Contains("startactivity_login_password", sScreen);
				// Once the prompt is cancelled, a good finger must not log in.
				Assert.DoesNotContain("mainactivity_title", aApp.Run("finger good"));
			}
		}

		[Fact]
		public void StoredPasswordThatNoLongerOpensTheWalletIsDeleted()
		{
			using (TestApp aApp = new TestApp())
			{
				_LoginThenPrompt(aApp);
				aApp.Run("button negative");
				aApp.Run("back");
				aApp.Run("hold startactivity_walletlist 0");
				// Choose 1 leads through the old password to the new-password dialog, so the
				// stored "secret" no longer opens the wallet. A good finger then fails, and the
				// fingerprint button is gone afterwards.
				aApp.Run("choose 1");
				aApp.Run("type startactivity_login_password secret");
				aApp.Run("tap startactivity_login_ok");
				aApp.Run("type startactivity_setpassword_password changed");
				aApp.Run("tap startactivity_setpassword_ok");
				aApp.Run("button positive");
				aApp.Run("item startactivity_walletlist 0");
				aApp.Run("tap startactivity_login_fingerprint");
				string sScreen = aApp.Run("finger good");
				Assert.DoesNotContain("mainactivity_title", sScreen);
				aApp.Run("button positive");
				aApp.Run("back");
				Assert.DoesNotContain("startactivity_login_fingerprint", aApp.Run("item startactivity_walletlist 0"));
			}
		}
	}
}
