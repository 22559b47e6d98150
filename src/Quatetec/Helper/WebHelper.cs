/*
 * Groups JSON, query-string, date and URL helpers together with two HTTP clients. HttpPostRequest
 * sends a form-encoded body through HttpWebRequest and returns the response text even for HTTP
 * error statuses. DownloadString writes a hand-built HTTP/1.0 request over a TLS 1.2 socket and
 * returns everything after the response headers; its parameter overload only builds the query and
 * delegates. The query builders percent-encode both keys and values, while the parsers unescape
 * values only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;

using Newtonsoft.Json;

using Galvira.AppBase;

namespace Quatetec.Helper
{
    class WebHelper
    {
        public const String METHOD_POST = "POST";
        public const String METHOD_GET = "GET";
        public const String METHOD_PUT = "PUT";
        public const String METHOD_DELETE = "DELETE";

        /**
          * Deserialize JSON into a concrete object
          *
          * Sample usage: 
          *
          * Contact contact = WebHelper.FromJson<Contact>(json);
          */
        public static T FromJson<T>(string input)
        {
            return JsonConvert.DeserializeObject<T>(input);
        }

        public static DateTime FromJsonDate(string input)
        {
            // Wrapping the text in quotes makes it a JSON string literal, which the serializer
            // then reads as a DateTime.
            return JsonConvert.DeserializeObject<DateTime>("\"" + input + "\"");
        }

        /**
         * Serialize an object into a JSON string
         * 
         * Sample Usage:
         * 
         * string json = WebHelper.ToJson(contact);
         */
        public static String ToJson(object input)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

            return JsonConvert.SerializeObject(input, settings);
        }

        public static String JsonEscapeString(string sInput)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

            string sJSON = JsonConvert.SerializeObject(sInput, settings);

            // Serializing a string adds surrounding quotes; removing the first and last character
            // leaves only the escaped content, e.g. input a"b gives a\"b.
            return sJSON.Substring(1, sJSON.Length-2);
        }

        public static NameValueCollection ParseQueryString(Uri uri)
        {
            return ParseQueryString(uri.Query);
        }

        public static NameValueCollection ParseQueryString(String s)
        {
            NameValueCollection nvc = new NameValueCollection();

            // Everything up to and including the first '?' is dropped, so both a full URL and a
            // bare query are accepted.
            if (s.Contains("?"))
            {
                s = s.Substring(s.IndexOf('?') + 1);
            }

            foreach (string vp in Regex.Split(s, "&"))
            {
                // Splitting at most once keeps any later '=' in the value: t=a=b gives key t and
                // value a=b. Only values are unescaped, and '+' is not turned into a space.
                string[] singlePair = vp.Split(new char[] { '=' }, 2);
                if (singlePair.Length == 2)
                {
                    // NameValueCollection keeps repeated keys, so x=1&x=2 reads back as 1,2.
                    nvc.Add(singlePair[0], Uri.UnescapeDataString(singlePair[1]));
                }
                else
                {
                    // only one key with no value specified in query string
                    nvc.Add(singlePair[0], String.Empty);
                }
            }

            return nvc;
        }

        public static Dictionary<string, string> ParseQueryStringDictionary(String s)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            if (s.Contains("?"))
            {
                s = s.Substring(s.IndexOf('?') + 1);
            }

            foreach (string vp in Regex.Split(s, "&"))
            {
                string[] singlePair = vp.Split(new char[] { '=' }, 2);
                if (singlePair.Length == 2)
                {
                    // Unlike the NameValueCollection version, a repeated key keeps only its last
                    // value: x=1&x=2 gives 2.
                    dict[singlePair[0]] = Uri.UnescapeDataString(singlePair[1]);
                }
                else
                {
                    // only one key with no value specified in query string
                    dict[singlePair[0]] = string.Empty;
                }
            }

            return dict;
        }


        public static string DateTimeToString(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd");
        }

        public static DateTime StringToDateTime(string s)
        {
            // Throws FormatException unless the text is exactly four-digit year, month and day
            // separated by dashes.
            return DateTime.ParseExact(s, "yyyy-MM-dd", null);
        }


        public static string URLCombine(string baseUrl, string relativeUrl)
        {
            if (baseUrl.Length == 0)
                return relativeUrl;
            if (relativeUrl.Length == 0)
                return baseUrl;
            baseUrl = baseUrl.Replace('\\', '/');
            string ResultUrl = string.Format("{0}/{1}", baseUrl.TrimEnd(new char[] { '/', '\\' }), relativeUrl.TrimStart(new char[] { '/', '\\' }));
            if (!ResultUrl.StartsWith("file:///"))
                ResultUrl = "file:///" + ResultUrl;
            return ResultUrl;
        }


        public static String HttpPostRequest(String url, Dictionary<string, string> postParameters)
        {
            string postData = "";
            foreach (string key in postParameters.Keys)
            {
                // Every pair ends with '&', so two parameters give a=1&b=2& including the trailing
                // separator.
                postData += Galvira.Util.UrlQueryParam.PercentEncode(key) + "=" + Galvira.Util.UrlQueryParam.PercentEncode(postParameters[key]) + "&";
            }



            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = METHOD_POST;

            byte[] bytes = Encoding.ASCII.GetBytes(postData);

            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = bytes.Length;

            Stream os = webRequest.GetRequestStream();
            os.Write(bytes, 0, bytes.Length);
            os.Close();

            WebResponse webResponse;
            try
            {
                webResponse = webRequest.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                webResponse = e.Response;
            }

            Stream dataStream = webResponse.GetResponseStream();
            // Open the stream using a StreamReader for easy access.
            StreamReader reader = new StreamReader(dataStream, System.Text.Encoding.Default);

            // Read the content.
            string responseFromServer = reader.ReadToEnd();

            // Cleanup the streams and the response.
            reader.Close();
            dataStream.Close();
            webResponse.Close();

            return responseFromServer;
        }

        public static String GetQueryString(Dictionary<string, string> parameters)
        {
            string result = "";

            // Counts down the pairs still to be written so that '&' goes only between them: three
            // parameters give a=1&b=2&c=3, and none gives an empty string.
            int iLength = parameters.Count - 1;
            foreach (string key in parameters.Keys)
            {
                result += Galvira.Util.UrlQueryParam.PercentEncode(key) + "=" + Galvira.Util.UrlQueryParam.PercentEncode(parameters[key]);

                if (iLength > 0)
                    result += "&";

                --iLength;
            }

            return result;
        }

        public static String DownloadString(String sUri,
           Dictionary<String, String> parameters, String sRequesType = METHOD_GET)
        {
            string sParams = "";
            foreach (string key in parameters.Keys)
            {
                sParams += Galvira.Util.UrlQueryParam.PercentEncode(key) + "=" + Galvira.Util.UrlQueryParam.PercentEncode(parameters[key]) + "&";
            }
            
            // The query keeps a trailing '&', and an empty dictionary still adds '?', so a base
            // URL with {a:1} becomes base?a=1&.
            return DownloadString(sUri + "?" + sParams, sRequesType);
        }

        public static String DownloadString(String sUri, String sRequesType = METHOD_GET)
        {
            Uri uri = new Uri(sUri);

            WebHeaderCollection headers = new WebHeaderCollection();
            // The Host header includes the port, e.g. host:443, and Connection: close makes the
            // server end the stream after replying.
            headers[HttpRequestHeader.Host] = uri.Host + ":" + uri.Port;
            headers[HttpRequestHeader.Connection] = "close";
            headers[HttpRequestHeader.AcceptEncoding] = "identity";
            headers[HttpRequestHeader.CacheControl] = "max-age=0";
            headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;

            string response = null;
            string sContent = "";
            
            using (var client = new System.Net.Sockets.TcpClient(uri.Host, uri.Port))
            {
                client.SendTimeout = client.ReceiveTimeout = 10000;

                using (var s = new SslStream(client.GetStream(), true))
                {
                    // Only TLS 1.2 is offered, the URI host is the expected server name, and no
                    // client certificates are sent.
                    s.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, false);

                    // The request line is followed directly by the serialized headers, whose text
                    // must end with the blank line that closes the HTTP header block.
                    sContent = sRequesType + " " + (uri.PathAndQuery) + " HTTP/1.0\r\n" + headers;

                    Byte[] sendBytes = Encoding.ASCII.GetBytes(sContent);

                    s.Write(sendBytes, 0, sendBytes.Length);
                    s.Flush();

                    var data = new byte[2048];
                    StringBuilder messageData = new StringBuilder();

                    int bytes = -1;
                    // A single Decoder keeps state across reads, so a multi-byte UTF-8 character
                    // split between two 2048-byte chunks is still decoded correctly.
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    do
                    {
                        bytes = s.Read(data, 0, data.Length);
                        char[] chars = new char[decoder.GetCharCount(data, 0, bytes)];
                        decoder.GetChars(data, 0, bytes, chars, 0);
                        messageData.Append(chars);
                    } while (messageData.ToString().IndexOf("<EOF>") == -1 && bytes != 0);

                    response = messageData.ToString();

                    s.Close();
                    client.Close();
                }
            }

            // Everything after the first blank line is treated as the body; the status line and
            // headers are discarded without checking the status code.
            int iHeaderEnd = response.IndexOf("\r\n\r\n");
            return response.Substring(iHeaderEnd + 4);
        }
    }
}
