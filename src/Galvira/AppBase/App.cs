using System;
using System.IO;
using Android.App;
using Galvira.Util;

namespace Galvira.AppBase
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The app's base: data and documents folders, manifest, settings and logging. StartActivity
	/// makes it on each create; the activity it is given is also the context of MsgBox and Text.
	/// </summary>
	public class App
	{
		private static App			s_aSingleton;

		private string				m_sAppDataPath;
		private AppManifest			m_aManifest;
		private AppSettings			m_aSettings;
		private AppLogging			m_aLogging;

		//---------------------------------------------------------------------
		private App(Activity aActivity)
		{
			m_sAppDataPath = aActivity.FilesDir.AbsolutePath;
			m_aManifest = new AppManifest(aActivity);
			m_aSettings = new AppSettings(Path.Combine(m_sAppDataPath, "Settings.json"));
			m_aLogging = new AppLogging(m_aManifest.AppBaseName);
		}

		//---------------------------------------------------------------------
		public static App CreateAppSingleton(Activity aActivity)
		{
			s_aSingleton = new App(aActivity);
			MsgBox.SetContext(aActivity);
			return s_aSingleton;
		}

		public static App Singleton { get { return s_aSingleton; } }

		public string AppDataPath { get { return m_sAppDataPath; } }

		/// <summary>
		/// The Documents folder on external storage, where wallets and keychains live; made when
		/// it is missing.
		/// </summary>
		public string MyDocumentsPath
		{
			get
			{
				string sPath = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Documents");
				Directory.CreateDirectory(sPath);
				return sPath;
			}
		}

		public AppManifest Manifest { get { return m_aManifest; } }
		public AppSettings Settings { get { return m_aSettings; } }
		public AppLogging Logging { get { return m_aLogging; } }
		public string AppBuild { get { return m_aManifest.AppBuild; } }
		public string Caption { get { return m_aManifest.AppFullName; } }
	}
}
