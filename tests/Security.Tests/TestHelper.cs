using System;
using System.IO;
using Android.StandIn;

namespace Security.Tests
{
	/// <summary>
	/// Starts the app on the stand-in device in a fresh temp home folder.
	/// </summary>
	public sealed class TestApp : IDisposable
	{
		public readonly string HomeDir;
		public readonly Device Device;

		public TestApp(string sHomeDir = null, bool fExternalStorageMounted = true)
		{
			HomeDir = sHomeDir ?? Path.Combine(Path.GetTempPath(), "security-test-" + Guid.NewGuid().ToString("N"));
			Device = new Device(HomeDir, fExternalStorageMounted);
		}

		/// <summary>The documents folder where the app keeps wallets and keychains.</summary>
		public string DocumentsDir
		{
			get
			{
				string sPath = Path.Combine(Device.ExternalDir, "Documents");
				Directory.CreateDirectory(sPath);
				return sPath;
			}
		}

		/// <summary>Writes Settings.json before the launch.</summary>
		public void WriteSettings(string sJson)
		{
			Directory.CreateDirectory(Device.DataDir);
			File.WriteAllText(Path.Combine(Device.DataDir, "Settings.json"), sJson);
		}

		public TestApp Launch()
		{
			Device.Launch(typeof(Galvira.StartActivity).Assembly);
			return this;
		}

		public string Run(string sCommand)
		{
			return Device.Run(sCommand);
		}

		public string WaitFor(string sText, int nTimeoutMs = 15000)
		{
			if (!Device.WaitFor(s => s.Contains(sText), nTimeoutMs))
				throw new Exception("Timed out waiting for '" + sText + "'. Screen:\n" + Device.Screen());
			return Device.Screen();
		}

		public void Dispose()
		{
			Device.Dispose();
		}
	}
}
