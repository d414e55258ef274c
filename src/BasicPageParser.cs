/*
 * Fills a MediaInfo record from one fetched page. It downloads the page through the record's proxy
 * and cookie jar, then cuts a title, a duration and a thumbnail address out of the HTML, plus two
 * URL pieces that are joined into a single MP4 entry labelled "Hoch". A final pass asks the server
 * for the size of each entry. Proxy, Cookie and QualityInfos must already be set on the record,
 * because each is dereferenced without a check.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;
using System.Collections.Generic;

internal sealed class BasicPageParser : MediaParserBase
{
    public BasicPageParser() { }

    public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string buf = string.Empty;
        CookieContainer cookieContainer = mediaInfo.Cookie.Cookies;
        // The cookie jar is passed by ref and stored back right after, so cookies set by this page
        // are used by the size requests. A failed download throws before any field of the record
        // is written.
        if (!DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref buf))
            throw new ParsingException();

        mediaInfo.Cookie.Cookies = cookieContainer;

        string titleInfo = string.Empty;
        WebParser.getHtmlElement(buf, @"<title>", @"</title>", ref titleInfo);
        mediaInfo.Title = titleInfo;

        string durationInfo = string.Empty;
        WebParser.getHtmlElement(buf, @"<li class=""time icon"">", @"</li>", ref durationInfo);
        // The second call searches the first call's result and writes into the same variable,
        // narrowing the list item to the text after its span tag, with no end marker.
        WebParser.getHtmlElement(durationInfo, @"<span>", null, ref durationInfo);
        // Duration is assigned only when parseSec reports success; otherwise the record keeps
        // whatever value it had.
        if (WebParser.parseSec(ref durationInfo))
            mediaInfo.Duration = Convert.ToInt32(durationInfo);

        string thumbUrl = string.Empty;
        WebParser.getHtmlElement(buf, @"background-image: url(", @"/pc/", ref thumbUrl);
        mediaInfo.ThumbUrl = thumbUrl;

        string mediaPath = string.Empty;
        string mediaHost = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915187445), @"/pc/", ref mediaPath);
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915187397), @"/pc/", ref mediaHost);

        QualityInfo qualityInfo = new QualityInfo();
        qualityInfo.ContainetType = ContainerType.MP4;
        qualityInfo.QualityType = "Hoch";
        qualityInfo.MediaUrl = mediaHost + StringDecryptor.cr(1915187412) + mediaPath;
        mediaInfo.QualityInfos.Add(qualityInfo);

        // Only the first entry with an empty URL is removed, and the loop stops there because
        // changing the list ends a foreach; entries after it are not sized. A failed size lookup
        // leaves FileSize unchanged.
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
}
