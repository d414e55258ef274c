/*
 * Reads a title, a duration and a media address from one page, then looks for a thumbnail by
 * probing numbered addresses built from an id found on the page. The first probe that downloads
 * gives the thumbnail address. The media address becomes a single MP4 entry labelled "Hoch", and
 * each entry is then sized using the record's proxy and cookies.
 */
using CommonLib;
using System.Net;
using WebProcessor;
using System.Collections.Generic;

internal sealed class IndexedPageParser : MediaParserBase
{
    public IndexedPageParser() { }

    public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string buf = string.Empty;
        CookieContainer cookieContainer = mediaInfo.Cookie.Cookies;
        if (!DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref buf))
            throw new ParsingException();
        mediaInfo.Cookie.Cookies = cookieContainer;

        string titleInfo = string.Empty;
        WebParser.getHtmlElement(buf, @"<title>", @"</title>", ref titleInfo);
        mediaInfo.Title = titleInfo;

        string durationInfo = string.Empty;
        WebParser.getHtmlElement(buf, @"<span class=""source_duration"">", @"</span>", ref durationInfo);
        // Unlike the other parsers, there is no success check here: Duration is always overwritten
        // with the value totalSeconds gives for the cut text.
        mediaInfo.Duration = (int)WebParser.totalSeconds(durationInfo);

        string mediaUrl = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188156), @";", ref mediaUrl);

        string thumbId = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188115), StringDecryptor.cr(1915187809), ref thumbId);
        // Indexes 0 through 99 are tried in order and the loop stops at the first success. If none
        // succeeds, ThumbUrl keeps its earlier value. Each probe overwrites buf, which is no
        // longer read after this point.
        for (int index = 0; index < 100; index++)
        {
            if (DownloadProcessor.requestSource(string.Format(StringDecryptor.cr(1915187817), index, thumbId), mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref buf))
            {
                // The address is formatted again from the same index and id, so the stored URL is
                // exactly the one that downloaded.
                mediaInfo.ThumbUrl = string.Format(StringDecryptor.cr(1915187817), index, thumbId);
                break;
            }
        }

        QualityInfo qualityInfo = new QualityInfo();
        qualityInfo.ContainetType = ContainerType.MP4;
        qualityInfo.QualityType = "Hoch";
        qualityInfo.MediaUrl = mediaUrl;
        mediaInfo.QualityInfos.Add(qualityInfo);

        // Only the first entry with an empty URL is removed, and the loop exits there because
        // changing the list ends the foreach. Entries after it get no size.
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
