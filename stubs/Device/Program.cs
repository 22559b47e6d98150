// Stand-in console device: starts the app's launcher activity on the stand-in device and runs typed commands.
using System;
using System.Reflection;
using Android.StandIn;

namespace DeviceConsole
{
	public static class Program
	{
		public static int Main(string[] vsArgs)
		{
			string sHome = "device";
			bool fSdCard = true;
			for (int i = 0; i < vsArgs.Length; i++)
			{
				if (vsArgs[i] == "--home" && i + 1 < vsArgs.Length)
					sHome = vsArgs[++i];
				else if (vsArgs[i] == "--no-sdcard")
					fSdCard = false;
				else
				{
					Console.WriteLine("usage: Device [--home DIR] [--no-sdcard]");
					return 2;
				}
			}
			using (Android.StandIn.Device aDevice = new Android.StandIn.Device(sHome, fSdCard))
			{
				aDevice.Launch(Assembly.Load("Security"));
				Console.Write(aDevice.Screen());
				string sLine;
				while ((sLine = Console.ReadLine()) != null)
				{
					sLine = sLine.Trim();
					if (sLine == "")
						continue;
					if (sLine == "quit")
						break;
					if (Console.IsInputRedirected)
						Console.WriteLine("> " + sLine);
					try
					{
						Console.Write(aDevice.Run(sLine));
					}
					catch (ArgumentException e)
					{
						Console.WriteLine(e.Message);
					}
					catch (Exception e)
					{
						Console.WriteLine("error: " + e);
					}
				}
			}
			return 0;
		}
	}
}
