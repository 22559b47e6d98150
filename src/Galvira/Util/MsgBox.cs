using System;
using Android.App;
using Android.Content;
using Galvira.AppBase;

namespace Galvira.Util
{
	//---------------------------------------------------------------------
	/// <summary>
	/// Message boxes (an AlertDialog with an OK button) on the current context, which each
	/// activity sets when it resumes.
	/// </summary>
	public static class MsgBox
	{
		private static Activity		s_aContext;

		public static void SetContext(Activity aContext)
		{
			s_aContext = aContext;
		}

		internal static Activity CurrentContext { get { return s_aContext; } }

		//---------------------------------------------------------------------
		public static void ShowError(string sText)
		{
			_Show(s_aContext.GetString(Resource.String.msgbox_error_title), sText);
		}

		public static void ShowError(int nResID)
		{
			ShowError(s_aContext.GetString(nResID));
		}

		public static void ShowWarning(string sText, string sCaption)
		{
			_Show(sCaption, sText);
		}

		public static void ShowInfo(int nResID)
		{
			_Show(App.Singleton.Caption, s_aContext.GetString(nResID));
		}

		//---------------------------------------------------------------------
		private static void _Show(string sCaption, string sText)
		{
			Activity aContext = s_aContext;
			// Callers include cloud callbacks off the UI thread.
			aContext.RunOnUiThread(() =>
			{
				new AlertDialog.Builder(aContext)
					.SetTitle(sCaption)
					.SetMessage(sText)
					.SetPositiveButton(Android.Resource.String.Ok, (EventHandler<DialogClickEventArgs>)null)
					.Show();
			});
		}
	}
}
