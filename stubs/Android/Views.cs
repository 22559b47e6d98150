// Stand-in of the Xamarin.Android host: Android.Views, Android.Widget and Android.Webkit.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Views;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8
	}

	public partial class View : Java.Lang.Object
	{
		internal ViewGroup m_aParent;

		public View(Context context)
		{
			Context = context;
			Enabled = true;
		}

		public Context Context { get; private set; }
		/// <summary>
		/// Id starts at 0 in this stub, while an Android view without an id holds View.NO_ID (-1).
		/// </summary>
		public virtual int Id { get; set; }
		public virtual ViewStates Visibility { get; set; }
		public virtual bool Enabled { get; set; }
		public event EventHandler Click;

		public virtual bool PerformClick()
		{
			if (Click == null)
				return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		public virtual View FindViewById(int id)
		{
			// Android's findViewById returns null for View.NO_ID before comparing ids, but this
			// stub matches any view whose Id equals the argument, -1 included.
			return (Id == id) ? this : null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		// What the device's screen shows after the id and type (null: nothing).
		internal virtual string ScreenText { get { return null; } }
	}

	public partial class ViewGroup : View
	{
		internal List<View> m_vChildren = new List<View>();

		public ViewGroup(Context context) : base(context)
		{
		}

		public virtual void AddView(View child)
		{
			if (child.m_aParent != null)
				throw new InvalidOperationException("The specified child already has a parent.");
			child.m_aParent = this;
			m_vChildren.Add(child);
		}

		public virtual void RemoveView(View view)
		{
			if (m_vChildren.Remove(view))
				view.m_aParent = null;
		}

		public virtual void RemoveAllViews()
		{
			foreach (View aChild in m_vChildren)
				aChild.m_aParent = null;
			m_vChildren.Clear();
		}

		public override View FindViewById(int id)
		{
			if (Id == id)
				return this;
			foreach (View aChild in m_vChildren)
			{
				View aFound = aChild.FindViewById(id);
				if (aFound != null)
					return aFound;
			}
			return null;
		}
	}

	public partial class LayoutInflater : Java.Lang.Object
	{
		private Context m_aContext;

		internal LayoutInflater(Context aContext)
		{
			m_aContext = aContext;
		}

		public static LayoutInflater From(Context context)
		{
			return new LayoutInflater(context);
		}

		public virtual View Inflate(int resource, ViewGroup root)
		{
			return Inflate(resource, root, root != null);
		}

		public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			return Device.Current.Inflate(resource, root, attachToRoot, m_aContext);
		}
	}
}

namespace Android.Widget
{
	public partial class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
	}

	public partial class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
	}

	public partial class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
	}

	public partial class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
	}

	public partial class TextView : View
	{
		public TextView(Context context) : base(context)
		{
		}

		/// <summary>
		/// Text starts as null in this stub and keeps a null that is set, while Android's TextView
		/// holds an empty text in both cases.
		/// </summary>
		public string Text { get; set; }
		public string Hint { get; set; }

		internal override string ScreenText { get { return "\"" + Text + "\""; } }
	}

	public partial class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
	}

	public partial class Button : TextView
	{
		public Button(Context context) : base(context) { }
	}

	public partial class ImageView : View
	{
		internal Drawable m_aDrawable;

		public ImageView(Context context) : base(context) { }

		public virtual void SetImageDrawable(Drawable drawable)
		{
			m_aDrawable = drawable;
		}

		internal override string ScreenText { get { return (m_aDrawable == null) ? null : "<" + m_aDrawable.m_sName + ">"; } }
	}

	public partial class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
	}

	public partial class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
	}

	public partial interface IListAdapter
	{
		int Count { get; }
	}

	public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		public abstract int Count { get; }

		internal virtual string ItemText(int nPosition)
		{
			return "";
		}
	}

	public partial class ArrayAdapter<T> : BaseAdapter
	{
		private IList<T> m_vItems;

		/// <summary>
		/// context and textViewResourceId are ignored, so unlike Android's ArrayAdapter this stub
		/// builds no item views from the resource and only keeps the list.
		/// </summary>
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
		{
			m_vItems = objects;
		}

		public override int Count { get { return m_vItems.Count; } }

		internal override string ItemText(int nPosition)
		{
			T aItem = m_vItems[nPosition];
			return (aItem == null) ? "" : aItem.ToString();
		}
	}

	public partial class AdapterView : ViewGroup
	{
		public AdapterView(Context context) : base(context)
		{
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

		internal void PerformItemClick(int nPosition)
		{
			if (ItemClick != null)
				ItemClick(this, new ItemClickEventArgs(this, null, nPosition, nPosition));
		}

		internal void PerformItemLongClick(int nPosition)
		{
			if (ItemLongClick != null)
				ItemLongClick(this, new ItemLongClickEventArgs(true, this, null, nPosition, nPosition));
		}

		public partial class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; private set; }
			public View View { get; private set; }
			public int Position { get; private set; }
			public long Id { get; private set; }
		}

		public partial class ItemLongClickEventArgs : EventArgs
		{
			public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id)
			{
				Handled = handled;
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public bool Handled { get; set; }
			public AdapterView Parent { get; private set; }
			public View View { get; private set; }
			public int Position { get; private set; }
			public long Id { get; private set; }
		}
	}

	public partial class ListView : AdapterView
	{
		public ListView(Context context) : base(context)
		{
		}

		public IListAdapter Adapter { get; set; }

		internal int ItemCount { get { return (Adapter == null) ? 0 : Adapter.Count; } }

		internal string ItemText(int nPosition)
		{
			BaseAdapter aAdapter = Adapter as BaseAdapter;
			return (aAdapter == null) ? "" : aAdapter.ItemText(nPosition);
		}
	}
}

namespace Android.Webkit
{
	public partial class WebSettings : Java.Lang.Object
	{
		public virtual bool JavaScriptEnabled { get; set; }
		public virtual bool BuiltInZoomControls { get; set; }
		/// <summary>
		/// DisplayZoomControls starts false in this stub, while Android's WebSettings defaults it
		/// to true.
		/// </summary>
		public virtual bool DisplayZoomControls { get; set; }
	}

	public partial class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
		{
		}

		public virtual void OnPageFinished(WebView view, string url)
		{
		}
	}

	public partial class WebView : View
	{
		private WebSettings m_aSettings = new WebSettings();
		private CancellationTokenSource m_aLoad;
		internal WebViewClient m_aClient;

		public WebView(Context context) : base(context)
		{
		}

		public virtual WebSettings Settings { get { return m_aSettings; } }
		public string Url { get; internal set; }

		public virtual void SetWebViewClient(WebViewClient client)
		{
			m_aClient = client;
		}

		public virtual void LoadUrl(string url)
		{
			StopLoading();
			m_aLoad = new CancellationTokenSource();
			Device.Current.LoadInWebView(this, url, m_aLoad.Token);
		}

		public virtual void StopLoading()
		{
			if (m_aLoad != null)
				m_aLoad.Cancel();
		}

		internal override string ScreenText { get { return Url; } }
	}
}
