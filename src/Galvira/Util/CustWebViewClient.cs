using System;
using System.ComponentModel;
using Android.Graphics;
using Android.Webkit;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Reports each page the WebView starts to load, the URL being the event's UserState.
	/// </summary>
	public class CustWebViewClient : WebViewClient
	{
		public event AsyncCompletedEventHandler PageStarted;

		public override void OnPageStarted(WebView aView, string sUrl, Bitmap aFavicon)
		{
			base.OnPageStarted(aView, sUrl, aFavicon);
			if (PageStarted != null)
				PageStarted(this, new AsyncCompletedEventArgs(null, false, sUrl));
		}
	}
}
