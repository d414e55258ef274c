/*
 * Resolves a show page in two hops. A pattern on the page URL gives a domain and a video id, these
 * build an API address, and the API reply yields a player address. The player page either forwards
 * to another page, which MediaPageParser handles with a fresh record, or carries values that are
 * read into a ParsedPageData. From these, up to four entries (a default and three levels) are
 * built, either from explicit URLs on the page or by joining a show path, a padded episode, the
 * token and a level suffix. Each entry is then sized.
 */
using CommonLib;
using System;
using System.Net;
using System.Text.RegularExpressions;
using WebProcessor;
using ParserLib;
using System.Collections.Generic;

internal sealed class ShowPageParser : MediaParserBase
{
    /// <summary>
    /// Holder for the values ExtractElement cuts from the player page; ParsePlayerPage fills it and
    /// the URL builders only read it.
    /// </summary>
    public sealed class ParsedPageData
    {
        /// <summary>
        /// The numeric values (Default 0, Low 1, Medium 2, High 3) are compared with MaxQuality in
        /// GetQualityUrl, so reordering the members changes which levels are allowed.
        /// </summary>
        public enum QualityLevel
        {
            Default,
            Low,
            Medium,
            High
        }

        public string EpisodeNumber;
        public string ShowId;
        public string Token;
        public string AltToken;
        public string Signature;
        public string Host;
        public string OptionalTokenOne;
        public string OptionalTokenTwo;
        public string OptionalTokenThree;
        public string OptionalTokenFour;
        public string OptionalTokenFive;
        public string OptionalTokenSix;
        public string DirectUrl;
        public string SourceKind;
        public string Quality1Url;
        public string Quality2Url;
        public string Quality3Url;
        /// <summary>
        /// Kept as text; GetQualityUrl parses it as an integer ceiling for the level.
        /// </summary>
        public string MaxQuality;

        public ParsedPageData() { }
    }

    public ShowPageParser() { }

    public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        // Group 1 must hold the domain and group 2 the video id. Any other URL shape throws a
        // plain Exception rather than ParsingException.
        Match urlMatch = Regex.Match(mediaInfo.PageUrl, StringDecryptor.cr(1915188998));
        string domain = string.Empty;
        string videoId = string.Empty;
        if (urlMatch.Success)
        {
            domain = urlMatch.Groups[1].ToString();
            videoId = urlMatch.Groups[2].ToString();
        }
        else
            throw new Exception();

        string apiUrl = string.Format(StringDecryptor.cr(1915189230), domain, videoId);
        CookieContainer cookieContainer = mediaInfo.Cookie.Cookies;
        string apiBuf = string.Empty;
        if (!DownloadProcessor.requestSource(apiUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref apiBuf))
            throw new ParsingException();
        // The cookie jar is stored back after the first hop, and the player request below reuses
        // the same local container.
        mediaInfo.Cookie.Cookies = cookieContainer;

        string playerUrl = string.Empty;
        WebParser.getHtmlElement(apiBuf, StringDecryptor.cr(1915189155), StringDecryptor.cr(1915189179), ref playerUrl);
        if (string.IsNullOrEmpty(playerUrl))
            throw new Exception();
        // Every occurrence of a fixed substring is removed from the player address before it is
        // requested.
        playerUrl = playerUrl.Replace(StringDecryptor.cr(1915188328), string.Empty);

        apiBuf = string.Empty;
        if (!DownloadProcessor.requestSource(playerUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref apiBuf))
            throw new ParsingException();

        // The forward marker is checked first. When it is present, player-page parsing is skipped
        // and the forwarded page alone decides the result.
        if (apiBuf.Contains(StringDecryptor.cr(1915190626)))
        {
            ParseRedirect(ref mediaInfo, apiBuf);
            return;
        }
        ParsePlayerPage(ref mediaInfo, apiBuf);
    }

    /// <summary>
    /// Takes the forward target up to the first ';' and parses it with MediaPageParser. The
    /// reassignment through ref drops the caller's record; only its proxy is carried over, and the
    /// new record starts with an empty cookie jar.
    /// </summary>
    private void ParseRedirect(ref MediaInfo mediaInfo, string buf)
    {
        string redirectUrl = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915189121), @";", ref redirectUrl);
        if (string.IsNullOrEmpty(redirectUrl))
            throw new Exception();

        // The proxy must be read before the record is replaced on the next line, or it would be
        // lost.
        ProxyInfo proxy = mediaInfo.Proxy;
        mediaInfo = new MediaInfo();
        mediaInfo.Proxy = proxy;
        mediaInfo.PageUrl = redirectUrl;
        // The parsers in this code read QualityInfos and Cookie.Cookies without null checks, so
        // both are created before the hand-off.
        mediaInfo.QualityInfos = new List<QualityInfo>();
        mediaInfo.Cookie = new CookieInfo();
        mediaInfo.Cookie.Cookies = new CookieContainer();

        MediaPageParser mediaPageParser = new MediaPageParser();
        mediaPageParser.ParseMediaInfo(ref mediaInfo);
    }

    /// <summary>
    /// Reads thumbnail, title and stream values from the player page and turns them into entries.
    /// Thumbnail and title overwrite the record only when found, so a miss keeps the earlier
    /// values.
    /// </summary>
    private void ParsePlayerPage(ref MediaInfo mediaInfo, string buf)
    {
        string thumbUrl = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915189138), StringDecryptor.cr(1915188840), ref thumbUrl);
        if (!string.IsNullOrEmpty(thumbUrl))
            mediaInfo.ThumbUrl = thumbUrl;

        string title = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188862), StringDecryptor.cr(1915188820), ref title);
        if (!string.IsNullOrEmpty(title))
        {
            // After decoding, '+' is turned into a space, the form-encoding convention for spaces.
            title = DecodeValue(title);
            title = title.Replace('+', ' ');
            mediaInfo.Title = title;
        }

        ParsedPageData pageData = new ParsedPageData();
        // Every value is cut up to the same end marker, each one searched from the start of the
        // whole page.
        pageData.EpisodeNumber = ExtractElement(buf, StringDecryptor.cr(1915188829), StringDecryptor.cr(1915188768));
        pageData.ShowId = ExtractElement(buf, StringDecryptor.cr(1915188788), StringDecryptor.cr(1915188768));
        pageData.Token = ExtractElement(buf, StringDecryptor.cr(1915188792), StringDecryptor.cr(1915188768));
        pageData.Signature = ExtractElement(buf, StringDecryptor.cr(1915188748), StringDecryptor.cr(1915188768));
        pageData.Host = ExtractElement(buf, StringDecryptor.cr(1915188752), StringDecryptor.cr(1915188768));
        pageData.DirectUrl = ExtractElement(buf, StringDecryptor.cr(1915188965), StringDecryptor.cr(1915188768));
        pageData.SourceKind = ExtractElement(buf, StringDecryptor.cr(1915188980), StringDecryptor.cr(1915188768));
        pageData.Quality1Url = ExtractElement(buf, StringDecryptor.cr(1915188934), StringDecryptor.cr(1915188768));
        pageData.Quality2Url = ExtractElement(buf, StringDecryptor.cr(1915188948), StringDecryptor.cr(1915188768));
        pageData.Quality3Url = ExtractElement(buf, StringDecryptor.cr(1915188898), StringDecryptor.cr(1915188768));
        pageData.MaxQuality = ExtractElement(buf, StringDecryptor.cr(1915188912), StringDecryptor.cr(1915188768));

        // Entries are added in the order default, Low, Medium, High, and only when the builder
        // returns a non-empty URL; a level that is disallowed returns null and is skipped.
        QualityInfo qualityInfo = null;
        string mediaUrl = string.Empty;
        if (!string.IsNullOrEmpty(mediaUrl = GetDefaultUrl(pageData)))
        {
            qualityInfo = new QualityInfo();
            // ".m3u8" anywhere in the address selects M3U8; any other address is treated as MP4.
            qualityInfo.ContainetType = mediaUrl.Contains(".m3u8") ? ContainerType.M3U8 : ContainerType.MP4;
            qualityInfo.QualityType = StringDecryptor.cr(1915188871);
            qualityInfo.MediaUrl = mediaUrl;
            mediaInfo.QualityInfos.Add(qualityInfo);
        }
        if (!string.IsNullOrEmpty(mediaUrl = GetQualityUrl(pageData, ParsedPageData.QualityLevel.Low)))
        {
            qualityInfo = new QualityInfo();
            qualityInfo.ContainetType = mediaUrl.Contains(".m3u8") ? ContainerType.M3U8 : ContainerType.MP4;
            qualityInfo.QualityType = StringDecryptor.cr(1915187552);
            qualityInfo.MediaUrl = mediaUrl;
            mediaInfo.QualityInfos.Add(qualityInfo);
        }
        if (!string.IsNullOrEmpty(mediaUrl = GetQualityUrl(pageData, ParsedPageData.QualityLevel.Medium)))
        {
            qualityInfo = new QualityInfo();
            qualityInfo.ContainetType = mediaUrl.Contains(".m3u8") ? ContainerType.M3U8 : ContainerType.MP4;
            qualityInfo.QualityType = StringDecryptor.cr(1915187531);
            qualityInfo.MediaUrl = mediaUrl;
            mediaInfo.QualityInfos.Add(qualityInfo);
        }
        if (!string.IsNullOrEmpty(mediaUrl = GetQualityUrl(pageData, ParsedPageData.QualityLevel.High)))
        {
            qualityInfo = new QualityInfo();
            qualityInfo.ContainetType = mediaUrl.Contains(".m3u8") ? ContainerType.M3U8 : ContainerType.MP4;
            qualityInfo.QualityType = StringDecryptor.cr(1915187506);
            qualityInfo.MediaUrl = mediaUrl;
            mediaInfo.QualityInfos.Add(qualityInfo);
        }

        // Only the first entry with an empty URL is removed, then the loop stops because the list
        // changed; later entries are not sized.
        foreach (QualityInfo qualityInfo2 in mediaInfo.QualityInfos)
        {
            if (string.IsNullOrEmpty(qualityInfo2.MediaUrl))
            {
                mediaInfo.QualityInfos.Remove(qualityInfo2);
                break;
            }

            int fileSize = 0;
            if
                (
                    DownloadProcessor.getMediaSize(
                        qualityInfo2.MediaUrl,
                        mediaInfo.Proxy.ProxyUrl,
                        mediaInfo.Proxy.ProxyLogin,
                        mediaInfo.Proxy.ProxyPassword,
                        mediaInfo.Cookie.Cookies,
                        ref fileSize
                    )
                )
            {
                qualityInfo2.FileSize = fileSize;
            }
        }
    }

    /// <summary>
    /// Prepends a fixed string until the length reaches 5. For example, with a one-character
    /// prefix, "42" gets three prefixes; an episode that is already five or more characters long
    /// comes back unchanged. EpisodeNumber must not be null.
    /// </summary>
    private string GetPaddedEpisode(ParsedPageData pageData)
    {
        string episode = pageData.EpisodeNumber;
        while (episode.Length < 5)
            episode = StringDecryptor.cr(1915187479) + episode;
        return episode;
    }

    /// <summary>
    /// An exact, case-sensitive match of Host against a fixed value picks one suffix; any other
    /// host, including an empty one, gets the other.
    /// </summary>
    private string GetServerSuffix(ParsedPageData pageData)
    {
        if (!pageData.Host.Equals(StringDecryptor.cr(1915187487)))
            return StringDecryptor.cr(1915187687);
        return StringDecryptor.cr(1915187699);
    }

    /// <summary>
    /// A ShowId containing a fixed marker is taken as a complete path and returned as is. Otherwise
    /// the path is built from a prefix, the id, a separator and the server suffix.
    /// </summary>
    private string GetShowPath(ParsedPageData pageData)
    {
        if (pageData.ShowId.Contains(StringDecryptor.cr(1915187653)))
            return pageData.ShowId;
        return StringDecryptor.cr(1915187656) + pageData.ShowId + StringDecryptor.cr(1915187672) + GetServerSuffix(pageData);
    }

    /// <summary>
    /// Choices are tried in a fixed order: a matching SourceKind gives the Default-level built URL,
    /// then a DirectUrl, then a token and signature URL for episodes of 0 or below, and otherwise
    /// an episode URL. int.Parse throws on an empty or non-numeric EpisodeNumber, unlike the
    /// TryParse in GetQualityUrl.
    /// </summary>
    private string GetDefaultUrl(ParsedPageData pageData)
    {
        if (pageData.SourceKind.Equals(StringDecryptor.cr(1915187487)))
            return GetQualityUrl(pageData, ParsedPageData.QualityLevel.Default);

        if (!string.IsNullOrEmpty(pageData.DirectUrl))
            return pageData.DirectUrl;

        if (int.Parse(pageData.EpisodeNumber) <= 0)
        {
            // Signature is appended directly after Token, with no separator between them.
            return string.Concat(
                StringDecryptor.cr(1915187616),
                pageData.ShowId,
                StringDecryptor.cr(1915187634),
                pageData.Token,
                pageData.Signature,
                StringDecryptor.cr(1915187596));
        }

        // Uses the same path, padded episode and token as GetQualityUrl, but without a level
        // suffix.
        return string.Concat(
            GetShowPath(pageData),
            StringDecryptor.cr(1915187614),
            GetPaddedEpisode(pageData),
            StringDecryptor.cr(1915187302),
            pageData.Token,
            StringDecryptor.cr(1915187304));
    }

    /// <summary>
    /// Explicit per-level URLs win. Otherwise a URL is built only for a positive episode and a
    /// level no higher than MaxQuality. For example, MaxQuality "2" allows Default, Low and Medium
    /// but returns null for High. A missing or non-numeric episode or MaxQuality returns null.
    /// </summary>
    private string GetQualityUrl(ParsedPageData pageData, ParsedPageData.QualityLevel level)
    {
        // Default has no explicit URL field, so it always goes through the built path below. The
        // explicit fields apply even when the episode or MaxQuality is missing.
        if (!string.IsNullOrEmpty(pageData.Quality1Url) && level == ParsedPageData.QualityLevel.Low)
            return pageData.Quality1Url;
        if (!string.IsNullOrEmpty(pageData.Quality2Url) && level == ParsedPageData.QualityLevel.Medium)
            return pageData.Quality2Url;
        if (!string.IsNullOrEmpty(pageData.Quality3Url) && level == ParsedPageData.QualityLevel.High)
            return pageData.Quality3Url;

        int episode, maxQuality;
        if (!int.TryParse(pageData.EpisodeNumber, out episode) || episode <= 0 || !int.TryParse(pageData.MaxQuality, out maxQuality) || (int)level > maxQuality)
            return null;

        // The Default level keeps this starting suffix; the switch replaces it only for Low,
        // Medium and High.
        string qualitySuffix = StringDecryptor.cr(1915187327);
        switch (level)
        {
            case ParsedPageData.QualityLevel.Low:
                qualitySuffix = StringDecryptor.cr(1915187269);
                break;
            case ParsedPageData.QualityLevel.Medium:
                qualitySuffix = StringDecryptor.cr(1915187275);
                break;
            case ParsedPageData.QualityLevel.High:
                qualitySuffix = StringDecryptor.cr(1915187281);
                break;
        }

        return string.Concat(
            GetShowPath(pageData),
            StringDecryptor.cr(1915187614),
            GetPaddedEpisode(pageData),
            StringDecryptor.cr(1915187302),
            pageData.Token,
            StringDecryptor.cr(1915187672),
            qualitySuffix,
            StringDecryptor.cr(1915187239));
    }

    /// <summary>
    /// Replaces a fixed substring, then percent-decodes twice. The two UnescapeDataString calls
    /// turn "%2520" into "%20" and then into a space.
    /// </summary>
    private string DecodeValue(string value)
    {
        string decoded = value.Replace(StringDecryptor.cr(1915189252), StringDecryptor.cr(1915189259));
        decoded = Uri.UnescapeDataString(decoded);
        decoded = Uri.UnescapeDataString(decoded);
        return decoded;
    }

    /// <summary>
    /// Returns the text found between the markers, starting from an empty string.
    /// </summary>
    private string ExtractElement(string buf, string start, string end)
    {
        string element = string.Empty;
        WebParser.getHtmlElement(buf, start, end, ref element);
        return element;
    }
}
