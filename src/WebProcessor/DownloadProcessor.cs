using System;
using System.IO;
using System.Net;

namespace WebProcessor
{
    /// <summary>
    /// The HTTP requests the parsers make. Each returns a failure value instead of throwing.
    /// </summary>
    public static class DownloadProcessor
    {
        /// <summary>
        /// GETs url and writes the body to source. The cookie container is sent and written back, a
        /// new one when null. A bad URL, a network error or a non-2xx answer returns false and leaves
        /// source as it was.
        /// </summary>
        public static bool requestSource(string url, string proxyUrl, string proxyLogin, string proxyPassword, string referer, ref CookieContainer cookies, ref string source)
        {
            if (cookies == null)
                cookies = new CookieContainer();
            try
            {
                HttpWebRequest webRequest = createRequest(url, proxyUrl, proxyLogin, proxyPassword, cookies);
                if (!string.IsNullOrEmpty(referer))
                    webRequest.Referer = referer;
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    source = reader.ReadToEnd();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends HEAD to url and writes the answer's Content-Length to size.
        /// </summary>
        public static bool getMediaSize(string url, string proxyUrl, string proxyLogin, string proxyPassword, CookieContainer cookies, ref int size)
        {
            try
            {
                HttpWebRequest webRequest = createRequest(url, proxyUrl, proxyLogin, proxyPassword, cookies);
                webRequest.Method = "HEAD";
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    size = (int)webResponse.ContentLength;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requests url without following redirects and returns the Location of a 3xx answer, else
        /// null.
        /// </summary>
        public static string getRedirect(string url, string proxyUrl, string proxyLogin, string proxyPassword, CookieContainer cookies)
        {
            try
            {
                HttpWebRequest webRequest = createRequest(url, proxyUrl, proxyLogin, proxyPassword, cookies);
                webRequest.AllowAutoRedirect = false;
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    int status = (int)webResponse.StatusCode;
                    if (status >= 300 && status < 400)
                        return webResponse.Headers[HttpResponseHeader.Location];
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// An empty proxy URL sets Proxy to null, which bypasses the system default proxy.
        /// Credentials are attached only when both login and password are present.
        /// </summary>
        private static HttpWebRequest createRequest(string url, string proxyUrl, string proxyLogin, string proxyPassword, CookieContainer cookies)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            if (!string.IsNullOrEmpty(proxyUrl))
            {
                webRequest.Proxy = new WebProxy(proxyUrl);
                if (!string.IsNullOrEmpty(proxyLogin) && !string.IsNullOrEmpty(proxyPassword))
                    webRequest.Proxy.Credentials = new NetworkCredential(proxyLogin, proxyPassword);
            }
            else
            {
                webRequest.Proxy = null;
            }
            if (cookies != null)
                webRequest.CookieContainer = cookies;
            return webRequest;
        }
    }
}
