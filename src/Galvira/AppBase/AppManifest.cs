/*
 * Reads the app's fixed identity and parameters from the packaged asset AppManifest.json when App
 * is built; Json.NET writes straight into this instance, so this constructor is the only place any
 * property is set.
 */
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Newtonsoft.Json;

namespace Galvira.AppBase
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The app manifest, read from the asset AppManifest.json.
	/// </summary>
	public class AppManifest
	{
		/// <summary>
		/// JsonProperty lets Json.NET use the private setters; a key missing from the JSON leaves
		/// its property null.
		/// </summary>
		[JsonProperty] public string AppProductID { get; private set; }
		[JsonProperty] public string AppFullName { get; private set; }
		[JsonProperty] public string AppBaseName { get; private set; }
		[JsonProperty] public string AppInstallationGUID { get; private set; }
		[JsonProperty] public string LanguageId { get; private set; }
		[JsonProperty] public string AppBuild { get; private set; }

		/// <summary>
		/// Named app values, such as the encrypted client ids "WalletManager_<service>".
		/// </summary>
		[JsonProperty] public IDictionary<string, string> AppParameters { get; private set; }

		//---------------------------------------------------------------------
		internal AppManifest(Context aContext)
		{
			using (StreamReader aReader = new StreamReader(aContext.Assets.Open("AppManifest.json")))
				JsonConvert.PopulateObject(aReader.ReadToEnd(), this);
			// An absent AppParameters becomes an empty table, so callers can look names up without
			// a null check.
			if (AppParameters == null)
				AppParameters = new Dictionary<string, string>();
		}
	}
}
