/*
 * Reads a title, a duration, a thumbnail and a media address from one page. The title falls back
 * to the full title tag, and the thumbnail address is switched from its "/auto/" variant to
 * "/original/". The percent-decoded media address becomes a single MP4 entry labelled "Hoch", and
 * each entry is then sized with the record's proxy and cookies.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;
using System.Collections.Generic;

internal sealed class TitleMetaParser : MediaParserBase
{
    public TitleMetaParser() { }

    public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string buf = string.Empty;
        CookieContainer cookieContainer = mediaInfo.Cookie.Cookies;
        if (!DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref buf))
            throw new ParsingException();
        mediaInfo.Cookie.Cookies = cookieContainer;

        string titleInfo = string.Empty;
        WebParser.getHtmlElement(buf, @"<title>", StringDecryptor.cr(1915187416), ref titleInfo);
        // The record is written here so the emptiness check can read it. The write after the check
        // then keeps whichever cut produced the text.
        mediaInfo.Title = titleInfo;
        if (string.IsNullOrEmpty(mediaInfo.Title))
            WebParser.getHtmlElement(buf, @"<title>", @"</title>", ref titleInfo);
        mediaInfo.Title = titleInfo;

        string durationInfo = string.Empty;
        WebParser.getHtmlElement(buf, @"<div class=""duration"">", @"</div>", ref durationInfo);
        // Duration is set only when parseSec succeeds; otherwise the earlier value stays.
        if (WebParser.parseSec(ref durationInfo))
            mediaInfo.Duration = Convert.ToInt32(durationInfo);

        // titleInfo is reused as the buffer for the thumbnail address, since the title has already
        // been copied into the record.
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188087), StringDecryptor.cr(1915188768), ref titleInfo);
        mediaInfo.ThumbUrl = titleInfo;
        // Every "/auto/" is replaced, so ".../auto/x.jpg" becomes ".../original/x.jpg".
        if (mediaInfo.ThumbUrl.Contains(@"/auto/"))
            mediaInfo.ThumbUrl = mediaInfo.ThumbUrl.Replace(@"/auto/", @"/original/");

        string mediaUrl = string.Empty;
        WebParser.getHtmlElement(buf, StringDecryptor.cr(1915188598), StringDecryptor.cr(1915188768), ref mediaUrl);

        QualityInfo qualityInfo = new QualityInfo();
        qualityInfo.ContainetType = ContainerType.MP4;
        qualityInfo.QualityType = "Hoch";
        // The address is percent-decoded once before it is stored.
        qualityInfo.MediaUrl = Uri.UnescapeDataString(mediaUrl);
        mediaInfo.QualityInfos.Add(qualityInfo);

        // Only the first entry with an empty URL is removed before the loop stops, because a
        // foreach ends when its list changes; later entries get no size.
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
