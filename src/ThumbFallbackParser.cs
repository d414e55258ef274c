/*
 * Reads a title, a thumbnail and a media address from one page, with a fallback source for both
 * the title and the thumbnail. The percent-decoded address becomes a single MP4 entry labelled
 * "Hoch". Each entry's size is then requested several times, stopping at the first positive
 * answer.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;
using System.Collections.Generic;

internal sealed class ThumbFallbackParser : MediaParserBase
{
    public ThumbFallbackParser() { }

    public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string buf = string.Empty;
        CookieContainer cookieContainer = mediaInfo.Cookie.Cookies;
        if (!DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref buf))
            throw new ParsingException();
        mediaInfo.Cookie.Cookies = cookieContainer;

        string titleInfo = string.Empty;
        // The narrower end marker is tried first. The full title tag range is read only when
        // getHtmlElement reports failure.
        if (!WebParser.getHtmlElement(buf, @"<title>", StringDecryptor.cr(1915188004), ref titleInfo))
            WebParser.getHtmlElement(buf, @"<title>", @"</title>", ref titleInfo);
        mediaInfo.Title = titleInfo;

        string thumbUrl = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188017), StringDecryptor.cr(1915187985), ref thumbUrl);
        if (!string.IsNullOrEmpty(thumbUrl))
        {
            // The second search runs inside the first match and writes back into thumbUrl, keeping
            // the text after a fixed marker up to ';'.
            WebParser.getHtmlElement(thumbUrl, StringDecryptor.cr(1915188200), @";", ref thumbUrl);
            mediaInfo.ThumbUrl = thumbUrl;
        }
        // This tests the record, not the local variable, so the og:image fallback also runs when
        // the first search found nothing. The meta tag must match exactly, with content before
        // property and ending in " />".
        if (string.IsNullOrEmpty(mediaInfo.ThumbUrl))
        {
            WebParser.getHtmlElement(buf, @"<meta content=""", @""" property=""og:image"" />", ref thumbUrl);
            mediaInfo.ThumbUrl = thumbUrl;
        }

        string mediaUrl = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188598), StringDecryptor.cr(1915188768), ref mediaUrl);

        QualityInfo qualityInfo = new QualityInfo();
        qualityInfo.ContainetType = ContainerType.MP4;
        qualityInfo.QualityType = "Hoch";
        // The address is percent-decoded once before it is stored.
        qualityInfo.MediaUrl = Uri.UnescapeDataString(mediaUrl);
        mediaInfo.QualityInfos.Add(qualityInfo);

        foreach (QualityInfo qualityInfo2 in mediaInfo.QualityInfos)
        {
            if (string.IsNullOrEmpty(qualityInfo2.MediaUrl))
            {
                mediaInfo.QualityInfos.Remove(qualityInfo2);
                break;
            }

            int fileSize = 0;
            // Up to Constants.RESTART_COUNT attempts are made. An attempt counts only if the call
            // succeeds and the size is positive. If every attempt fails, or the count is zero or
            // less, FileSize keeps its earlier value.
            for (int attempt = 0; attempt < Constants.RESTART_COUNT; attempt++)
            {
                if
                    (
                        DownloadProcessor.getMediaSize(
                            qualityInfo2.MediaUrl,
                            mediaInfo.Proxy.ProxyUrl,
                            mediaInfo.Proxy.ProxyLogin,
                            mediaInfo.Proxy.ProxyPassword,
                            mediaInfo.Cookie.Cookies,
                            ref fileSize
                        ) && fileSize > 0
                    )
                {
                    qualityInfo2.FileSize = fileSize;
                    break;
                }
            }
        }
    }
}
