using System.IO;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The start screen: the wallet list built from the documents folder, the about screen and
	/// the error screen without external storage.
	/// </summary>
	public class StartScreenTests
	{
		[Fact]
		public void ListsWalletsAndKeychainsAndShowsAbout()
		{
			using (TestApp aApp = new TestApp())
			{
				// Listing reads no file, so empty files do; other files are not listed.
				File.WriteAllText(Path.Combine(aApp.DocumentsDir, "Zeta.wlt"), "");
				File.WriteAllText(Path.Combine(aApp.DocumentsDir, "Home.wlt"), "");
				File.WriteAllText(Path.Combine(aApp.DocumentsDir, "Bank.spm"), "");
				File.WriteAllText(Path.Combine(aApp.DocumentsDir, "notes.txt"), "");
				aApp.Launch();

				string sScreen = aApp.WaitFor("startactivity_walletlist");
				Assert.Contains("  0. Bank (LocalOnly)\n  1. Home (LocalOnly)\n  2. Zeta (LocalOnly)\n", sScreen);
				Assert.DoesNotContain("notes", sScreen);

				sScreen = aApp.Run("tap startactivity_about");
				Assert.Contains("startactivity_about_text TextView \"Security, build 1.0.0\"", sScreen);
				Assert.DoesNotContain("startactivity_walletlist", sScreen);

				sScreen = aApp.Run("back");
				Assert.Contains("  2. Zeta (LocalOnly)", sScreen);
				Assert.DoesNotContain("startactivity_about_text", sScreen);
			}
		}

		[Fact]
		public void ShowsErrorWithoutExternalStorage()
		{
			using (TestApp aApp = new TestApp(null, false))
			{
				aApp.Launch();
				string sScreen = aApp.Device.Screen();
				Assert.Contains("startactivity_error_text TextView \"The external storage is not available", sScreen);
				Assert.DoesNotContain("startactivity_walletlist", sScreen);
			}
		}
	}
}
