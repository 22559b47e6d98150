using Android.Content;
using Galvira.Util;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// Strings looked up by their resource name in the current context (the one MsgBox shows on).
	/// </summary>
	public static class Text
	{
		/// <summary>
		/// The string resource named sName, or sDefault when there is none.
		/// </summary>
		public static string GetStringByName(string sName, string sDefault)
		{
			Context aContext = MsgBox.CurrentContext;
			int nResID = aContext.Resources.GetIdentifier(sName, "string", aContext.PackageName);
			return (nResID == 0) ? sDefault : aContext.GetString(nResID);
		}

		public static string Format(string sName, params object[] vArgs)
		{
			return string.Format(GetStringByName(sName, sName), vArgs);
		}
	}
}
