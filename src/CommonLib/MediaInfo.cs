using System.Collections.Generic;
using System.Net;

namespace CommonLib
{
    /// <summary>
    /// The record a parser fills. Proxy and Login are structs, so a new record has them empty and
    /// never null; QualityInfos and Cookie start null and are set by the caller.
    /// </summary>
    public class MediaInfo
    {
        public string PageUrl;
        public string Title;
        public string ThumbUrl;
        public int Duration;
        public List<QualityInfo> QualityInfos;
        public CookieInfo Cookie;
        public ProxyInfo Proxy;
        public LoginInfo Login;
    }

    public struct ProxyInfo
    {
        public string ProxyUrl;
        public string ProxyLogin;
        public string ProxyPassword;
    }

    public struct LoginInfo
    {
        public string Login;
        public string Password;
    }

    public class CookieInfo
    {
        public CookieContainer Cookies;
    }

    public enum ContainerType
    {
        FLV,
        MP4,
        WEBM,
        M3U8
    }

    public class QualityInfo
    {
        public ContainerType ContainetType;
        public string QualityType;
        public string MediaUrl;
        public int FileSize;
    }
}
