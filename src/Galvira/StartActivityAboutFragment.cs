/*
 * Builds the about page from the manifest: the layout's text view gets a resource format string
 * filled with the full name as {0} and the build as {1}.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using Galvira.AppBase;
using Galvira.BotUtil;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The app's name and build, from the app manifest.
	/// </summary>
	public class StartActivityAboutFragment : BotFragment
	{
		public override View OnCreateView(LayoutInflater aInflater, ViewGroup aContainer, Bundle aBundle)
		{
			View aView = aInflater.Inflate(Resource.Layout.startactivity_about, aContainer, false);
			AppManifest aManifest = App.Singleton.Manifest;
			// string.Format throws a FormatException if the resource uses an index beyond {1}.
			aView.FindViewById<TextView>(Resource.Id.startactivity_about_text).Text = string.Format(
				GetString(Resource.String.startactivity_about_text), aManifest.AppFullName, aManifest.AppBuild);
			return aView;
		}
	}
}
