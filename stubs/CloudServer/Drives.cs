// Stand-in of the cloud services' servers: Dropbox API v2 and OneDrive (Microsoft Graph) app folder calls.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public partial class Server
	{
		private bool _DispatchMore(Request r)
		{
			switch (r.Host)
			{
				case "api.dropboxapi.com":
				case "content.dropboxapi.com": _Dropbox(r); return true;
				case "graph.microsoft.com": _Graph(r); return true;
			}
			return false;
		}

		// ------------------------------------------------------------------------
		// Dropbox API v2, app folder: 2/files/list_folder, delete_v2 (JSON body), upload, download (Dropbox-API-Arg)

		private void _Dropbox(Request r)
		{
			if (!_Authorized(r, "dropbox"))
				return;
			string sRoot = _Folder("dropbox"), sCall = r.Host + r.Path;
			string sArg = sCall.StartsWith("content.") ? (r.Header("Dropbox-API-Arg") ?? r.Param("arg")) : Encoding.UTF8.GetString(r.Body);
			JObject aArg;
			try
			{
				aArg = JsonConvert.DeserializeObject<JObject>(sArg ?? "", new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
			}
			catch (JsonException)
			{
				aArg = null;
			}
			string sPath = aArg == null ? null : _SubPath(sRoot, (string)aArg["path"]);
			if (sPath == null)
			{
				_Send(r, 400, "text/plain", Encoding.UTF8.GetBytes("Error in call: missing or invalid path"));
				return;
			}
			if (sCall == "api.dropboxapi.com/2/files/list_folder" && r.Method == "POST")
			{
				// Only files are listed here and never folder entries, and the whole folder comes
				// back in one answer with an empty cursor and has_more false, while Dropbox also
				// returns folder metadata and may split a listing across calls.
				if (!Directory.Exists(sPath))
					_DropboxError(r, "path/not_found/");
				else
					_Json(r, 200, new JObject { { "entries", new JArray(Directory.GetFiles(sPath).Select(s => _DropboxFile(sRoot, s))) }, { "cursor", "" }, { "has_more", false } });
			}
			else if (sCall == "content.dropboxapi.com/2/files/upload" && r.Method == "POST")
			{
				DateTime dtModified = DateTime.UtcNow;
				if (aArg["client_modified"] != null && !DateTime.TryParseExact((string)aArg["client_modified"], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal, out dtModified))
					_Send(r, 400, "text/plain", Encoding.UTF8.GetBytes("Error in call: client_modified"));
				else if (File.Exists(sPath) && (string)aArg["mode"] != "overwrite")
					_DropboxError(r, "path/conflict/file/");
				else if (Directory.Exists(sPath) || !Directory.Exists(Path.GetDirectoryName(sPath)))
					_DropboxError(r, "path/conflict/folder/");
				else
				{
					_WriteFile(sPath, r.Body, dtModified);
					_Json(r, 200, _DropboxFile(sRoot, sPath));
				}
			}
			else if (!File.Exists(sPath))
				_DropboxError(r, "path_lookup/not_found/");
			else if (sCall == "content.dropboxapi.com/2/files/download")
			{
				r.Context.Response.AddHeader("Dropbox-API-Result", JsonConvert.SerializeObject(_DropboxFile(sRoot, sPath), new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
				_Send(r, 200, "application/octet-stream", File.ReadAllBytes(sPath));
			}
			else if (sCall == "api.dropboxapi.com/2/files/delete_v2" && r.Method == "POST")
			{
				// Only existing files reach this branch, so a folder path gets
				// path_lookup/not_found instead of being deleted as Dropbox's delete_v2 would do.
				JObject aFile = _DropboxFile(sRoot, sPath);
				File.Delete(sPath);
				_Json(r, 200, new JObject { { "metadata", aFile } });
			}
			else
				_Error(r, 404, "not_found");
		}

		private JObject _DropboxFile(string sRoot, string sFile)
		{
			FileInfo aInfo = new FileInfo(sFile);
			string sPath = aInfo.FullName.Substring(sRoot.Length).Replace('\\', '/');
			// Dropbox file metadata also carries a content_hash, which this stub leaves out.
			return new JObject
			{
				{ ".tag", "file" },
				{ "name", aInfo.Name },
				{ "id", "id:" + _Id(sPath) },
				{ "client_modified", aInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
				{ "server_modified", aInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
				{ "rev", aInfo.LastWriteTimeUtc.Ticks.ToString("x") },
				{ "size", aInfo.Length },
				{ "path_lower", sPath.ToLowerInvariant() },
				{ "path_display", sPath }
			};
		}

		/// <summary>
		/// Dropbox answers a failed call on an existing route with 409 and the error's summary.
		/// </summary>
		private static void _DropboxError(Request r, string sSummary)
		{
			string[] vsTags = sSummary.TrimEnd('/').Split('/');
			_Json(r, 409, new JObject { { "error_summary", sSummary }, { "error", new JObject { { ".tag", vsTags[0] } } } });
		}

		// ------------------------------------------------------------------------
		// Microsoft Graph v1.0, OneDrive app folder: me/drive/special/approot/children, me/drive/special/approot:/NAME[:/content],
		// me/drive/items/ID[/content]

		private void _Graph(Request r)
		{
			if (!_Authorized(r, "microsoft"))
				return;
			string sFolder = _Folder("microsoft"), sCall = r.Path, sName = null, sAction = "";
			const string PREFIX = "/v1.0/me/drive/";
			sCall = sCall.StartsWith(PREFIX) ? sCall.Substring(PREFIX.Length) : "";
			if (sCall == "special/approot/children" && r.Method == "GET")
			{
				// Lists files only and all in one answer, without folders or an @odata.nextLink,
				// both of which Microsoft Graph may send.
				_Json(r, 200, new JObject { { "value", new JArray(Directory.GetFiles(sFolder).Select(_GraphItem)) } });
				return;
			}
			if (sCall.StartsWith("special/approot:/"))
			{
				string[] vsParts = sCall.Substring(17).Split(':', 2);
				sName = Uri.UnescapeDataString(vsParts[0]);
				sAction = vsParts.Length > 1 ? vsParts[1].Trim('/') : "";
			}
			else if (sCall.StartsWith("items/"))
			{
				string[] vsParts = sCall.Substring(6).Split('/', 2);
				sName = _NameOfId(vsParts[0]);
				sAction = vsParts.Length > 1 ? vsParts[1] : "";
			}
			string sFile = sName == null ? null : _FilePath(sFolder, sName);
			if (sFile == null || (sAction != "" && sAction != "content"))
				_Error(r, 400, "invalidRequest");
			else if (sAction == "content" && r.Method == "PUT")
			{
				bool fNew = !File.Exists(sFile);
				_WriteFile(sFile, r.Body, DateTime.UtcNow);
				_Json(r, fNew ? 201 : 200, _GraphItem(sFile));
			}
			else if (!File.Exists(sFile))
				_Error(r, 404, "itemNotFound");
			else if (sAction == "content" && r.Method == "GET")
				_Send(r, 200, "application/octet-stream", File.ReadAllBytes(sFile));
			else if (sAction == "" && r.Method == "GET")
				_Json(r, 200, _GraphItem(sFile));
			else if (sAction == "" && r.Method == "DELETE")
			{
				File.Delete(sFile);
				_Send(r, 204, null, new byte[0]);
			}
			else if (sAction == "" && r.Method == "PATCH")
			{
				// Sets the client's modified time: {"fileSystemInfo": {"lastModifiedDateTime": "..."}}
				JToken aTime = JObject.Parse(Encoding.UTF8.GetString(r.Body)).SelectToken("fileSystemInfo.lastModifiedDateTime");
				// Only the modified time in the body is applied here; other fields that Microsoft
				// Graph's item update accepts, such as a new name, are ignored.
				if (aTime != null)
					File.SetLastWriteTimeUtc(sFile, ((DateTime)aTime).ToUniversalTime());
				_Json(r, 200, _GraphItem(sFile));
			}
			else
				_Error(r, 405, "methodNotAllowed");
		}

		private JObject _GraphItem(string sFile)
		{
			FileInfo aInfo = new FileInfo(sFile);
			string sTime = aInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
			return new JObject
			{
				{ "id", _Id(aInfo.Name) },
				{ "name", aInfo.Name },
				{ "size", aInfo.Length },
				{ "lastModifiedDateTime", sTime },
				{ "fileSystemInfo", new JObject { { "lastModifiedDateTime", sTime } } },
				{ "file", new JObject { { "mimeType", "application/octet-stream" } } }
			};
		}
	}
}
