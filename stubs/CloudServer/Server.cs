// Stand-in of the cloud services' servers (Google Drive, MagentaCLOUD, Dropbox, OneDrive): OAuth 2 and file calls on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	/// <summary>
	/// Routes by the first path segment (the original host): http://127.0.0.1:PORT/HOST/PATH?QUERY.
	/// Files live under DATADIR/SERVICE.
	/// </summary>
	public partial class Server : IDisposable
	{
		// ------------------------------------------------------------------------
		// The stand-in client ids and secrets this server accepts (the only ones).
		public const string GOOGLE_CLIENTID = "standin-google";
		public const string GOOGLE_CLIENTSECRET = "standin-google-secret";
		/// <summary>MagentaCLOUD signs in with this id at the Telekom login (no secret needed there) ...</summary>
		public const string MAGENTA_CLIENTID = "standin-magenta";
		/// <summary>... and redeems the storage token with this id and the secret.</summary>
		public const string MAGENTA_CLIENTIDRES = "standin-magenta-res";
		public const string MAGENTA_CLIENTSECRET = "standin-magenta-secret";
		/// <summary>Dropbox and OneDrive sign in as public clients (a code verifier, no secret).</summary>
		public const string DROPBOX_CLIENTID = "standin-dropbox";
		public const string MICROSOFT_CLIENTID = "standin-microsoft";

		private class Client
		{
			public string Service, Secret;
			public bool Public;     // may leave out the secret
		}

		private static readonly Dictionary<string, Client> s_vClients = new Dictionary<string, Client>
		{
			{ GOOGLE_CLIENTID, new Client { Service = "google", Secret = GOOGLE_CLIENTSECRET } },
			{ MAGENTA_CLIENTID, new Client { Service = "telekom", Secret = MAGENTA_CLIENTSECRET, Public = true } },
			{ MAGENTA_CLIENTIDRES, new Client { Service = "magenta", Secret = MAGENTA_CLIENTSECRET } },
			{ DROPBOX_CLIENTID, new Client { Service = "dropbox", Public = true } },
			{ MICROSOFT_CLIENTID, new Client { Service = "microsoft", Public = true } },
		};

		/// <summary>
		/// "HOST/PATH" of the OAuth endpoints: service and "authorize" or "token".
		/// </summary>
		private static readonly Dictionary<string, string[]> s_vEndpoints = new Dictionary<string, string[]>
		{
			{ "accounts.google.com/o/oauth2/auth", new[] { "google", "authorize" } },
			{ "accounts.google.com/o/oauth2/token", new[] { "google", "token" } },
			{ "accounts.login.idm.telekom.com/oauth2/auth", new[] { "telekom", "authorize" } },
			{ "accounts.login.idm.telekom.com/oauth2/tokens", new[] { "telekom", "token" } },
			{ "www.magentacloud.de/oauth2/token", new[] { "magenta", "token" } },
			{ "www.dropbox.com/oauth2/authorize", new[] { "dropbox", "authorize" } },
			{ "api.dropboxapi.com/oauth2/token", new[] { "dropbox", "token" } },
			{ "login.microsoftonline.com/common/oauth2/v2.0/authorize", new[] { "microsoft", "authorize" } },
			{ "login.microsoftonline.com/common/oauth2/v2.0/token", new[] { "microsoft", "token" } },
		};

		/// <summary>
		/// An issued code or token.
		/// </summary>
		private class Grant
		{
			public string Kind, Service, ClientId, RedirectUri, Challenge, ChallengeMethod, Scope;
			public DateTime Expires = DateTime.MaxValue;
		}

		/// <summary>
		/// One request: Host is the first path segment, Path the rest (still percent-encoded).
		/// </summary>
		private class Request
		{
			public HttpListenerContext Context;
			public string Method, Host, Path;
			public Dictionary<string, string> Query, Form;
			public byte[] Body;

			public string Param(string sKey)
			{
				string sValue;
				if (Form != null && Form.TryGetValue(sKey, out sValue))
					return sValue;
				return Query.TryGetValue(sKey, out sValue) ? sValue : null;
			}

			public string Header(string sName)
			{
				return Context.Request.Headers[sName];
			}
		}

		private int m_nPort;
		private string m_sDataDir;
		private HttpListener m_aListener;
		private object m_aLock = new object();
		private Dictionary<string, Grant> m_vGrants = new Dictionary<string, Grant>();

		// ------------------------------------------------------------------------
		/// <param name="nPort">0 takes a free loopback port</param>
		public Server(int nPort, string sDataDir)
		{
			if (nPort == 0)
			{
				TcpListener aProbe = new TcpListener(IPAddress.Loopback, 0);
				aProbe.Start();
				nPort = ((IPEndPoint)aProbe.LocalEndpoint).Port;
				aProbe.Stop();
			}
			m_nPort = nPort;
			m_sDataDir = Path.GetFullPath(sDataDir);
			AccessTokenLifetimeSeconds = 3600;
		}

		public string BaseUrl { get { return "http://127.0.0.1:" + m_nPort.ToString(); } }

		public int AccessTokenLifetimeSeconds { get; set; }

		public void Start()
		{
			Directory.CreateDirectory(m_sDataDir);
			m_aListener = new HttpListener();
			m_aListener.Prefixes.Add(BaseUrl + "/");
			m_aListener.Start();
			Thread aThread = new Thread(_Listen);
			aThread.IsBackground = true;
			aThread.Start();
		}

		public void Dispose()
		{
			if (m_aListener != null)
				m_aListener.Close();
			m_aListener = null;
		}

		private void _Listen()
		{
			HttpListener aListener = m_aListener;
			while (true)
			{
				HttpListenerContext aContext;
				try
				{
					aContext = aListener.GetContext();
				}
				catch (Exception)
				{
					return;     // closed
				}
				ThreadPool.QueueUserWorkItem(o => _Handle(aContext));
			}
		}

		// ------------------------------------------------------------------------
		private void _Handle(HttpListenerContext aContext)
		{
			Request r = new Request { Context = aContext, Method = aContext.Request.HttpMethod };
			try
			{
				string sUrl = aContext.Request.RawUrl;
				int nQuery = sUrl.IndexOf('?');
				r.Query = _ParseQuery(nQuery < 0 ? "" : sUrl.Substring(nQuery + 1));
				sUrl = (nQuery < 0 ? sUrl : sUrl.Substring(0, nQuery)).TrimStart('/');
				int nSlash = sUrl.IndexOf('/');
				r.Host = nSlash < 0 ? sUrl : sUrl.Substring(0, nSlash);
				r.Path = nSlash < 0 ? "/" : sUrl.Substring(nSlash);
				using (MemoryStream aBody = new MemoryStream())
				{
					aContext.Request.InputStream.CopyTo(aBody);
					r.Body = aBody.ToArray();
				}
				if ((aContext.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
					r.Form = _ParseQuery(Encoding.UTF8.GetString(r.Body));
				lock (m_aLock)
					_Dispatch(r);
			}
			catch (Exception ex)
			{
				try
				{
					_Error(r, 500, ex.Message);
				}
				catch (Exception)
				{
				}
			}
			Console.WriteLine(r.Method + " " + aContext.Request.RawUrl + " -> " + aContext.Response.StatusCode.ToString());
		}

		private void _Dispatch(Request r)
		{
			string[] vsEndpoint;
			if (s_vEndpoints.TryGetValue(r.Host + r.Path.TrimEnd('/'), out vsEndpoint))
			{
				if (vsEndpoint[1] == "authorize")
					_Authorize(r, vsEndpoint[0]);
				else if (r.Method == "POST")
					_Token(r, vsEndpoint[0]);
				else
					_Error(r, 405, "method_not_allowed");
				return;
			}
			switch (r.Host)
			{
				case "www.googleapis.com": _Google(r); break;
				case "api.magentacloud.de": _Magenta(r); break;
				default:
					if (!_DispatchMore(r))
						_Error(r, 404, "not_found");
					break;
			}
		}

		// ------------------------------------------------------------------------
		// OAuth 2

		/// <summary>
		/// The user agrees at once: back to redirect_uri with a fresh code (or token) and the state.
		/// </summary>
		private void _Authorize(Request r, string sService)
		{
			string sClientId = r.Param("client_id"), sRedirect = r.Param("redirect_uri"), sState = r.Param("state");
			Client aClient;
			if (sClientId == null || !s_vClients.TryGetValue(sClientId, out aClient) || aClient.Service != sService || string.IsNullOrEmpty(sRedirect))
			{
				_Error(r, 400, "invalid_client");
				return;
			}
			string sType = r.Param("response_type"), sReply;
			if (sType == "token")
				sReply = "#access_token=" + _Issue("access", sService, sClientId, r.Param("scope"), AccessTokenLifetimeSeconds) + "&token_type=bearer&expires_in=" + AccessTokenLifetimeSeconds.ToString();
			else if (sType == "code")
			{
				string sCode = _Issue("code", sService, sClientId, r.Param("scope"), 600);
				Grant aCode = m_vGrants[sCode];
				aCode.RedirectUri = sRedirect;
				aCode.Challenge = r.Param("code_challenge");
				aCode.ChallengeMethod = r.Param("code_challenge_method") ?? "plain";
				sReply = (sRedirect.Contains("?") ? "&" : "?") + "code=" + sCode;
			}
			else
				sReply = (sRedirect.Contains("?") ? "&" : "?") + "error=unsupported_response_type";
			if (sState != null)
				sReply += "&state=" + Uri.EscapeDataString(sState);
			r.Context.Response.Redirect(sRedirect + sReply);
			r.Context.Response.Close();
		}

		private void _Token(Request r, string sService)
		{
			string sClientId = r.Param("client_id"), sSecret = r.Param("client_secret");
			string sBasic = r.Header("Authorization");
			if (sBasic != null && sBasic.StartsWith("Basic "))
			{
				string[] vsPair = Encoding.UTF8.GetString(Convert.FromBase64String(sBasic.Substring(6))).Split(new[] { ':' }, 2);
				sClientId = Uri.UnescapeDataString(vsPair[0]);
				sSecret = Uri.UnescapeDataString(vsPair[1]);
			}
			Client aClient;
			if (sClientId == null || !s_vClients.TryGetValue(sClientId, out aClient) || aClient.Service != sService
				|| (sSecret == null ? !aClient.Public : sSecret != aClient.Secret))
			{
				_Error(r, 401, "invalid_client");
				return;
			}
			Grant aGrant;
			string sRefreshToken = null, sScope;
			switch (r.Param("grant_type"))
			{
				case "authorization_code":
					aGrant = _Find(r.Param("code"), "code", sService, sClientId);
					if (aGrant == null || (r.Param("redirect_uri") != null && r.Param("redirect_uri") != aGrant.RedirectUri) || !_CheckVerifier(aGrant, r.Param("code_verifier")))
					{
						_Error(r, 400, "invalid_grant");
						return;
					}
					m_vGrants.Remove(r.Param("code"));     // a code is good once
					// A refresh token is always issued here, while Google gives one only with
					// access_type=offline and Dropbox only with token_access_type=offline.
					sRefreshToken = _Issue("refresh", sService, sClientId, aGrant.Scope, -1);
					// The Telekom login first gives a user-info token; its refresh token then yields the storage one.
					sScope = sService == "telekom" ? "userinfo" : aGrant.Scope;
					break;
				case "refresh_token":
					// The same refresh token is sent back in the reply below, while Google and
					// Dropbox leave refresh_token out of their answers to a refresh.
					sRefreshToken = r.Param("refresh_token");
					aGrant = _Find(sRefreshToken, "refresh", sService, sClientId);
					if (aGrant == null)
					{
						_Error(r, 400, "invalid_grant");
						return;
					}
					sScope = sService == "telekom" ? (r.Param("scope") == "hidrive_auth" ? "hidrive_auth" : "userinfo") : aGrant.Scope;
					break;
				case "compact_token":
					// MagentaCLOUD trades the Telekom token of scope hidrive_auth for its storage token.
					aGrant = _Find(r.Param("compact_token"), "access", "telekom", null);
					if (sService != "magenta" || aGrant == null || aGrant.Scope != "hidrive_auth")
					{
						_Error(r, 400, "invalid_grant");
						return;
					}
					sScope = "rw";
					break;
				default:
					_Error(r, 400, "unsupported_grant_type");
					return;
			}
			JObject aReply = new JObject
			{
				{ "access_token", _Issue("access", sService, sClientId, sScope, AccessTokenLifetimeSeconds) },
				{ "token_type", "Bearer" },
				{ "expires_in", AccessTokenLifetimeSeconds },
				{ "scope", sScope ?? "" }
			};
			if (sRefreshToken != null)
				aReply["refresh_token"] = sRefreshToken;
			_Json(r, 200, aReply);
		}

		/// <summary>
		/// Issues a code or token; nSeconds &lt; 0 never expires.
		/// </summary>
		private string _Issue(string sKind, string sService, string sClientId, string sScope, int nSeconds)
		{
			string sToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
			m_vGrants[sToken] = new Grant { Kind = sKind, Service = sService, ClientId = sClientId, Scope = sScope,
				Expires = nSeconds < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(nSeconds) };
			return sToken;
		}

		/// <summary>
		/// The live grant of that kind and service (and client, when given), or null.
		/// </summary>
		private Grant _Find(string sToken, string sKind, string sService, string sClientId)
		{
			Grant aGrant;
			if (sToken == null || !m_vGrants.TryGetValue(sToken, out aGrant) || aGrant.Kind != sKind || aGrant.Service != sService
				|| (sClientId != null && aGrant.ClientId != sClientId) || aGrant.Expires < DateTime.UtcNow)
				return null;
			return aGrant;
		}

		private static bool _CheckVerifier(Grant aCode, string sVerifier)
		{
			if (aCode.Challenge == null)
				return true;
			if (sVerifier == null)
				return false;
			if (aCode.ChallengeMethod == "S256")
				sVerifier = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(sVerifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			return sVerifier == aCode.Challenge;
		}

		/// <summary>
		/// Checks "Authorization: Bearer TOKEN"; answers 401 when it fails.
		/// </summary>
		private bool _Authorized(Request r, string sService)
		{
			string sHeader = r.Header("Authorization"), sToken = null;
			if (sHeader != null && sHeader.StartsWith("Bearer "))
				sToken = sHeader.Substring(7).Trim();
			if (_Find(sToken, "access", sService, null) != null)
				return true;
			r.Context.Response.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\"");
			_Error(r, 401, "invalid_token");
			return false;
		}

		// ------------------------------------------------------------------------
		// Google Drive v2: drive/v2/files[/ID][?alt=media], upload/drive/v2/files[/ID]?uploadType=multipart

		private void _Google(Request r)
		{
			if (!_Authorized(r, "google"))
				return;
			// A listing always returns every file of the folder in one page and ignores query
			// parameters such as q and maxResults, while Google's files.list can filter and adds a
			// nextPageToken when there are more results.
			string sFolder = _Folder("google");
			string[] vsPath = r.Path.Trim('/').Split('/');
			int nBase = vsPath[0] == "upload" ? 1 : 0;
			if (vsPath.Length < nBase + 3 || vsPath.Length > nBase + 4 || string.Join("/", vsPath, nBase, 3) != "drive/v2/files")
			{
				_Error(r, 404, "not_found");
				return;
			}
			string sName = vsPath.Length == nBase + 4 ? _NameOfId(vsPath[nBase + 3]) : null;
			string sFile = sName == null ? null : _FilePath(sFolder, sName);
			if (vsPath.Length == nBase + 4 && (sFile == null || !File.Exists(sFile)))
			{
				_Error(r, 404, "file_not_found");
				return;
			}
			if (nBase == 1 && (r.Method == "POST" || r.Method == "PUT"))
			{
				// Only multipart uploads with exactly two parts are taken, so a body sent with
				// uploadType=media or resumable yields no parts here and gets 400, while the Drive
				// API accepts those upload types.
				List<byte[]> vParts = _MultipartParts(r);
				if (vParts.Count != 2)
				{
					_Error(r, 400, "multipart body expected");
					return;
				}
				JObject aMeta = JObject.Parse(Encoding.UTF8.GetString(vParts[0]));
				string sTitle = (string)aMeta["title"] ?? sName;
				string sNewFile = sTitle == null ? null : _FilePath(sFolder, sTitle);
				if (sNewFile == null)
				{
					_Error(r, 400, "invalid title");
					return;
				}
				DateTime dtModified = aMeta["modifiedDate"] != null ? ((DateTime)aMeta["modifiedDate"]).ToUniversalTime() : DateTime.UtcNow;
				// Since ids are derived from names, a new title here removes the old file and
				// gives a new id, whereas Google Drive keeps a file's id when it is renamed.
				if (sFile != null && sFile != sNewFile)
					File.Delete(sFile);
				_WriteFile(sNewFile, vParts[1], dtModified);
				_Json(r, 200, _GoogleFile(sNewFile));
			}
			else if (nBase == 0 && r.Method == "GET" && sFile == null)
				_Json(r, 200, new JObject { { "kind", "drive#fileList" }, { "items", new JArray(Directory.GetFiles(sFolder).Select(_GoogleFile)) } });
			else if (nBase == 0 && r.Method == "GET")
			{
				if (r.Param("alt") == "media")
					_Send(r, 200, "application/octet-stream", File.ReadAllBytes(sFile));
				else
					_Json(r, 200, _GoogleFile(sFile));
			}
			else if (nBase == 0 && r.Method == "DELETE" && sFile != null)
			{
				File.Delete(sFile);
				_Send(r, 204, null, new byte[0]);
			}
			else
				_Error(r, 405, "method_not_allowed");
		}

		private JObject _GoogleFile(string sFile)
		{
			FileInfo aInfo = new FileInfo(sFile);
			string sId = _Id(aInfo.Name);
			return new JObject
			{
				{ "kind", "drive#file" },
				{ "id", sId },
				{ "title", aInfo.Name },
				{ "fileSize", aInfo.Length.ToString() },
				{ "modifiedDate", aInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
				{ "webContentLink", "https://drive.google.com/uc?id=" + sId + "&export=download" }
			};
		}

		/// <summary>
		/// The contents of the parts of a multipart body (their headers left out).
		/// </summary>
		private static List<byte[]> _MultipartParts(Request r)
		{
			List<byte[]> vParts = new List<byte[]>();
			string sType = r.Context.Request.ContentType ?? "";
			int nBoundary = sType.IndexOf("boundary=");
			if (nBoundary < 0)
				return vParts;
			byte[] vDelimiter = Encoding.ASCII.GetBytes("--" + sType.Substring(nBoundary + 9).Split(';')[0].Trim().Trim('"'));
			ReadOnlySpan<byte> aBody = r.Body;
			int nPos = aBody.IndexOf(vDelimiter);
			while (nPos >= 0)
			{
				int nStart = nPos + vDelimiter.Length;
				int nNext = aBody.Slice(nStart).IndexOf(vDelimiter);
				if (nNext < 0)
					break;
				ReadOnlySpan<byte> aPart = aBody.Slice(nStart, nNext);
				int nHeaderEnd = aPart.IndexOf("\r\n\r\n"u8);
				if (nHeaderEnd >= 0)
				{
					aPart = aPart.Slice(nHeaderEnd + 4);
					vParts.Add(aPart.Slice(0, aPart.EndsWith("\r\n"u8) ? aPart.Length - 2 : aPart.Length).ToArray());
				}
				nPos = nStart + nNext;
			}
			return vParts;
		}

		// ------------------------------------------------------------------------
		// MagentaCLOUD 2.1: dir (POST create, GET list), file (PUT upload, GET, DELETE); the Bearer token is Base64-encoded

		private void _Magenta(Request r)
		{
			if (!_Authorized(r, "magenta"))
				return;
			string sRoot = _Folder("magenta"), sCall = r.Path.Trim('/');
			if (sCall == "2.1/dir")
			{
				string sDir = _SubPath(sRoot, r.Param("path"));
				if (sDir == null)
					_Error(r, 400, "invalid path");
				else if (r.Method == "POST")
				{
					if (Directory.Exists(sDir) || File.Exists(sDir))
					{
						_Error(r, 409, "already exists");
						return;
					}
					Directory.CreateDirectory(sDir);
					_Json(r, 201, new JObject { { "path", r.Param("path") }, { "type", "dir" } });
				}
				else if (r.Method == "GET" && Directory.Exists(sDir))
					_Json(r, 200, new JObject { { "path", r.Param("path") }, { "members", new JArray(Directory.GetFiles(sDir).Select(_MagentaFile)) } });
				else
					_Error(r, r.Method == "GET" ? 404 : 405, "not_found");
			}
			else if (sCall == "2.1/file" && r.Method == "PUT")
			{
				string sDir = _SubPath(sRoot, r.Param("dir")), sName = r.Param("name");
				string sFile = sDir == null || sName == null ? null : _FilePath(sDir, sName);
				long nMtime;
				if (sFile == null || !long.TryParse(r.Param("mtime") ?? "", out nMtime))
					_Error(r, 400, "invalid dir, name or mtime");
				else if (!Directory.Exists(sDir))
					_Error(r, 404, "dir not found");
				else
				{
					_WriteFile(sFile, r.Body, DateTimeOffset.FromUnixTimeSeconds(nMtime).UtcDateTime);
					_Json(r, 201, _MagentaFile(sFile));
				}
			}
			else if (sCall == "2.1/file" && (r.Method == "GET" || r.Method == "DELETE"))
			{
				string sFile = _SubPath(sRoot, r.Param("path"));
				if (sFile == null || !File.Exists(sFile))
					_Error(r, 404, "not_found");
				else if (r.Method == "GET")
					_Send(r, 200, "application/octet-stream", File.ReadAllBytes(sFile));
				else
				{
					File.Delete(sFile);
					_Send(r, 204, null, new byte[0]);
				}
			}
			else
				_Error(r, 404, "not_found");
		}

		/// <summary>
		/// Names are percent-encoded in MagentaCLOUD's answers; mtime is in Unix seconds.
		/// </summary>
		private JObject _MagentaFile(string sFile)
		{
			FileInfo aInfo = new FileInfo(sFile);
			return new JObject
			{
				{ "name", Uri.EscapeDataString(aInfo.Name) },
				{ "id", _Id(aInfo.Name) },
				{ "mtime", new DateTimeOffset(aInfo.LastWriteTimeUtc).ToUnixTimeSeconds() },
				{ "size", aInfo.Length }
			};
		}

		// ------------------------------------------------------------------------
		// Helpers

		private string _Folder(string sService)
		{
			string sFolder = Path.Combine(m_sDataDir, sService);
			Directory.CreateDirectory(sFolder);
			return sFolder;
		}

		/// <summary>
		/// The file sName in sFolder; null when sName is no plain file name.
		/// </summary>
		private static string _FilePath(string sFolder, string sName)
		{
			if (string.IsNullOrEmpty(sName) || sName == "." || sName == ".." || sName.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
				return null;
			return Path.Combine(sFolder, sName);
		}

		/// <summary>
		/// A path like "/Quatetec/a.wlt" below sRoot; null when it leaves sRoot.
		/// </summary>
		private static string _SubPath(string sRoot, string sPath)
		{
			if (sPath == null)
				return null;
			string sResult = sRoot;
			foreach (string sPart in sPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				sResult = _FilePath(sResult, sPart);
				if (sResult == null)
					return null;
			}
			return sResult;
		}

		private static void _WriteFile(string sFile, byte[] vData, DateTime dtModifiedUtc)
		{
			File.WriteAllBytes(sFile, vData);
			File.SetLastWriteTimeUtc(sFile, dtModifiedUtc);
		}

		/// <summary>
		/// A file's id: its name, Base64url-encoded.
		/// </summary>
		private static string _Id(string sName)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(sName)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		private static string _NameOfId(string sId)
		{
			try
			{
				string sBase64 = sId.Replace('-', '+').Replace('_', '/');
				return Encoding.UTF8.GetString(Convert.FromBase64String(sBase64 + new string('=', (4 - sBase64.Length % 4) % 4)));
			}
			catch (FormatException)
			{
				return null;
			}
		}

		private static Dictionary<string, string> _ParseQuery(string sQuery)
		{
			Dictionary<string, string> vValues = new Dictionary<string, string>();
			foreach (string sPair in sQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] vs = sPair.Split(new[] { '=' }, 2);
				vValues[Uri.UnescapeDataString(vs[0].Replace('+', ' '))] = vs.Length > 1 ? Uri.UnescapeDataString(vs[1].Replace('+', ' ')) : "";
			}
			return vValues;
		}

		private static void _Send(Request r, int nStatus, string sContentType, byte[] vData)
		{
			HttpListenerResponse aResponse = r.Context.Response;
			aResponse.StatusCode = nStatus;
			if (sContentType != null)
				aResponse.ContentType = sContentType;
			aResponse.ContentLength64 = vData.Length;
			aResponse.OutputStream.Write(vData, 0, vData.Length);
			aResponse.Close();
		}

		private static void _Json(Request r, int nStatus, JToken aJson)
		{
			_Send(r, nStatus, "application/json; charset=UTF-8", Encoding.UTF8.GetBytes(aJson.ToString(Newtonsoft.Json.Formatting.None)));
		}

		/// <summary>
		/// Google's and Microsoft Graph's file APIs send error as an object holding a code and a
		/// message, not the flat string used here. Only the OAuth token endpoints use a flat error
		/// string like this one.
		/// </summary>
		private static void _Error(Request r, int nStatus, string sError)
		{
			_Json(r, nStatus, new JObject { { "error", sError } });
		}
	}
}
