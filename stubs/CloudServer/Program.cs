// Stand-in of the cloud services' servers: the command line, `dotnet run --project stubs/CloudServer -- --port P --data DIR`.
using System;

namespace CloudServer
{
	public static class Program
	{
		/// <summary>
		/// Prints the BaseUrl and serves until killed or standard input closes.
		/// </summary>
		public static void Main(string[] vsArgs)
		{
			int nPort = 0;
			string sDataDir = "cloud-data";
			for (int i = 0; i + 1 < vsArgs.Length; i += 2)
			{
				if (vsArgs[i] == "--port")
					nPort = int.Parse(vsArgs[i + 1]);
				else if (vsArgs[i] == "--data")
					sDataDir = vsArgs[i + 1];
			}
			using (Server aServer = new Server(nPort, sDataDir))
			{
				aServer.Start();
				Console.WriteLine(aServer.BaseUrl);
				Console.In.ReadToEnd();
			}
		}
	}
}
