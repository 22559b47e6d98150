/*
 * Each test opens a wallet under a given Settings.Timeout, switches the device screen off (and
 * sometimes on again) and checks whether the app has fallen back to the wallet list with
 * Main.Wallet cleared.
 */
using System;
using Galvira;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Screen off with a wallet open: the lock after Settings.Timeout.
	/// </summary>
	public class LockTests
	{
		static TestApp _OpenWallet(string sTimeout)
		{
			TestApp aApp = new TestApp();
			// Written before Launch so the setting is already on disk when the app starts.
			aApp.WriteSettings("{\"Timeout\":\"" + sTimeout + "\"}");
			aApp.Launch();
			FingerprintTests.CreateWallet(aApp, "secret");
			return aApp;
		}

		static void _AssertClosed(TestApp aApp)
		{
			aApp.WaitFor("startactivity_walletlist");
			Assert.DoesNotContain("mainactivity_title", aApp.Device.Screen());
			Assert.Null(Main.Wallet);
		}

		[Fact]
		public void ScreenOffWithTimeoutZeroClosesTheWalletAtOnce()
		{
			using (TestApp aApp = _OpenWallet("0"))
			{
				aApp.Run("screen off");
				_AssertClosed(aApp);
			}
		}

		[Fact]
		public void ScreenOnWithinTheTimeoutKeepsTheWalletOpen()
		{
			using (TestApp aApp = _OpenWallet("2000"))
			{
				aApp.Run("screen off");
				aApp.Run("screen on");
				// The wait outlasts the 2000 timeout, so a still-open wallet shows that turning
				// the screen on cancelled the lock.
				Assert.Contains("mainactivity_title", aApp.Run("wait 3000"));
				Assert.NotNull(Main.Wallet);
			}
		}

		[Fact]
		public void ScreenOffClosesTheWalletWhenTheTimeoutIsUp()
		{
			using (TestApp aApp = _OpenWallet("2000"))
			{
				Assert.Contains("mainactivity_title", aApp.Run("screen off"));
				aApp.Run("wait 3000");
				_AssertClosed(aApp);
			}
		}
	}
}
