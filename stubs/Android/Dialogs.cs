// Stand-in of the Xamarin.Android host: Android.App dialogs (Dialog, AlertDialog with its Builder, ProgressDialog).
using System;
using System.Text;
using Android.Content;
using Android.Graphics.Drawables;
using Android.StandIn;

namespace Android.App
{
	public partial class Dialog : Java.Lang.Object
	{
		internal Context m_aContext;
		internal Device m_aDevice = Device.Current;
		internal string m_sTitle;
		internal bool m_fCancelable = true;
		internal bool m_fShowing;

		public Dialog(Context context)
		{
			m_aContext = context;
		}

		public bool IsShowing { get { return m_fShowing; } }

		public virtual void Show()
		{
			m_aDevice.ShowDialog(this);
		}

		public virtual void Dismiss()
		{
			m_aDevice.DismissDialog(this);
		}

		public virtual void Cancel()
		{
			Dismiss();
		}

		public virtual void SetTitle(string title)
		{
			m_sTitle = title;
		}

		public virtual void SetCancelable(bool flag)
		{
			m_fCancelable = flag;
		}

		internal virtual void AppendScreen(StringBuilder sb)
		{
			sb.Append("-- dialog --\n");
			if (m_sTitle != null)
				sb.Append("title: " + m_sTitle + "\n");
		}
	}

	public partial class AlertDialog : Dialog
	{
		internal string m_sMessage;
		internal string[] m_vsItems;
		internal EventHandler<DialogClickEventArgs> m_fnItemClick;
		// index 0 positive (Which -1), 1 negative (-2), 2 neutral (-3)
		internal string[] m_vsButtons = new string[3];
		internal EventHandler<DialogClickEventArgs>[] m_vfnButtons = new EventHandler<DialogClickEventArgs>[3];

		protected internal AlertDialog(Context context) : base(context)
		{
		}

		public void SetMessage(string message)
		{
			m_sMessage = message;
		}

		public virtual void SetMessage(Java.Lang.ICharSequence message)
		{
			m_sMessage = (message == null) ? null : message.ToString();
		}

		// nWhich: a list position (0..), or -1/-2/-3 for the positive/negative/neutral button.
		internal void Click(int nWhich)
		{
			EventHandler<DialogClickEventArgs> fnHandler;
			if (nWhich >= 0)
			{
				if (m_vsItems == null || nWhich >= m_vsItems.Length)
					throw new ArgumentException("the dialog has no item " + nWhich);
				fnHandler = m_fnItemClick;
			}
			else
			{
				if (m_vsButtons[-1 - nWhich] == null)
					throw new ArgumentException("the dialog has no such button");
				fnHandler = m_vfnButtons[-1 - nWhich];
			}
			if (fnHandler != null)
				fnHandler(this, new DialogClickEventArgs(nWhich));
			Dismiss();
		}

		internal override void AppendScreen(StringBuilder sb)
		{
			base.AppendScreen(sb);
			if (m_sMessage != null)
				sb.Append("message: " + m_sMessage + "\n");
			if (m_vsItems != null)
				for (int i = 0; i < m_vsItems.Length; i++)
					sb.Append("  " + i + ". " + m_vsItems[i] + "\n");
			string[] vsNames = { "positive", "negative", "neutral" };
			string sButtons = "";
			for (int i = 0; i < 3; i++)
				if (m_vsButtons[i] != null)
					sButtons += "[" + vsNames[i] + ": " + m_vsButtons[i] + "] ";
			if (sButtons != "")
				sb.Append(sButtons.TrimEnd() + "\n");
		}

		public partial class Builder : Java.Lang.Object
		{
			private Context m_aContext;
			private AlertDialog m_aDialog;

			public Builder(Context context)
			{
				m_aContext = context;
				m_aDialog = new AlertDialog(context);
			}

			public Builder SetTitle(string title) { m_aDialog.m_sTitle = title; return this; }
			public virtual Builder SetTitle(int titleId) { return SetTitle(m_aContext.GetString(titleId)); }
			public Builder SetMessage(string message) { m_aDialog.m_sMessage = message; return this; }
			public virtual Builder SetMessage(int messageId) { return SetMessage(m_aContext.GetString(messageId)); }
			/// <summary>
			/// Both SetIcon overloads ignore the icon in this stub, so it never shows on the screen
			/// text, whereas Android displays it in the dialog title.
			/// </summary>
			public virtual Builder SetIcon(Drawable icon) { return this; }
			public virtual Builder SetIcon(int iconId) { return this; }
			public virtual Builder SetCancelable(bool cancelable) { m_aDialog.m_fCancelable = cancelable; return this; }

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				m_aDialog.m_vsItems = items;
				m_aDialog.m_fnItemClick = handler;
				return this;
			}

			private Builder _SetButton(int nIndex, string sText, EventHandler<DialogClickEventArgs> fnHandler)
			{
				m_aDialog.m_vsButtons[nIndex] = sText;
				m_aDialog.m_vfnButtons[nIndex] = fnHandler;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return _SetButton(0, text, handler); }
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) { return _SetButton(0, m_aContext.GetString(textId), handler); }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return _SetButton(1, text, handler); }
			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) { return _SetButton(1, m_aContext.GetString(textId), handler); }
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { return _SetButton(2, text, handler); }
			public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) { return _SetButton(2, m_aContext.GetString(textId), handler); }

			/// <summary>
			/// Create returns the same dialog object on every call in this stub, while Android's
			/// Builder builds a new AlertDialog each time.
			/// </summary>
			public virtual AlertDialog Create()
			{
				return m_aDialog;
			}

			public virtual AlertDialog Show()
			{
				m_aDialog.Show();
				return m_aDialog;
			}
		}
	}

	public partial class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context)
		{
		}

		public static ProgressDialog Show(Context context, string title, string message)
		{
			return Show(context, title, message, false, false);
		}

		/// <summary>
		/// The indeterminate argument is ignored in this stub, whereas Android applies it to the
		/// progress bar.
		/// </summary>
		public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
		{
			ProgressDialog aDialog = new ProgressDialog(context);
			aDialog.m_sTitle = title;
			aDialog.m_sMessage = message;
			aDialog.m_fCancelable = cancelable;
			aDialog.Show();
			return aDialog;
		}

		internal override void AppendScreen(StringBuilder sb)
		{
			base.AppendScreen(sb);
			sb.Append("(in progress)\n");
		}
	}
}
