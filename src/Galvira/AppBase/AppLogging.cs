using System;

namespace Galvira.AppBase
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The app's log, written to Android's log under the app's name.
	/// </summary>
	public class AppLogging
	{
		private string				m_sTag;

		internal AppLogging(string sTag)
		{
			m_sTag = sTag;
		}

		public void Log(string sText)
		{
			Android.Util.Log.Debug(m_sTag, sText);
		}

		/// <summary>
		/// An important message is written as a warning, a debug one at debug level.
		/// </summary>
		public void Message(string sText, bool fImportant = false, bool fDebug = false)
		{
			if (fDebug)
				Android.Util.Log.Debug(m_sTag, sText);
			else if (fImportant)
				Android.Util.Log.Warn(m_sTag, sText);
			else
				Android.Util.Log.Info(m_sTag, sText);
		}

		public void Exception(Exception aException, string sText)
		{
			Android.Util.Log.Error(m_sTag, sText + ": " + aException);
		}
	}
}
