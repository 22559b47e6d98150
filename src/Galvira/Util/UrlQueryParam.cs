using System;

namespace Galvira.Util
{
	/// <summary>
	/// Percent-encoding of query and form parameters per RFC 3986: only the unreserved characters
	/// A-Z a-z 0-9 - . _ ~ stay as they are, everything else becomes %XX of its UTF-8 bytes.
	/// </summary>
	public static class UrlQueryParam
	{
		public static string PercentEncode(string sValue)
		{
			return sValue == null ? "" : Uri.EscapeDataString(sValue);
		}

		public static string PercentDecode(string sValue)
		{
			return sValue == null ? "" : Uri.UnescapeDataString(sValue);
		}
	}
}
