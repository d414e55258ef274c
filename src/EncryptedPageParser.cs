/*
 * Fetches a page, reads its title and thumbnail, and recovers the media address by AES-decrypting
 * a value taken from the page with a key also taken from the page. The decrypted text becomes the
 * only new entry, typed M3U8 when it contains ".m3u8" and MP4 otherwise. Each entry is then sized
 * over the same proxy and cookies.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;
using System.Collections.Generic;
using Aes;

internal sealed class EncryptedPageParser : MediaParserBase
{
    public EncryptedPageParser() { }

    public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string requestBuffer = string.Empty;
        CookieContainer cookieContainer = mediaInfo.Cookie.Cookies;
        if (!DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookieContainer, ref requestBuffer))
            throw new ParsingException();
        mediaInfo.Cookie.Cookies = cookieContainer;

        string title = string.Empty;
        WebParser.getHtmlElement(requestBuffer, StringDecryptor.cr(1915187747), @";", ref title);
        // The marker-based title is preferred; the plain title tag is read only when the first
        // search leaves the title empty.
        if (string.IsNullOrEmpty(title))
            WebParser.getHtmlElement(requestBuffer, @"<title>", @"</title>", ref title);
        mediaInfo.Title = title;

        string thumbUrl = string.Empty;
        WebParser.getHtmlElement(requestBuffer, StringDecryptor.cr(1915187714), StringDecryptor.cr(1915187940), ref thumbUrl);
        mediaInfo.ThumbUrl = thumbUrl;

        string src = string.Empty;
        string id = string.Empty;
        WebParser.getHtmlElement(requestBuffer, @"var id =", @";", ref id);
        WebParser.getHtmlElement(requestBuffer, @""" + ""y"" + """, @""";", ref src);
        // Both the key and the encrypted text are percent-decoded before decrypt, so escaped
        // characters on the page reach it in literal form.
        id = Uri.UnescapeDataString(id);
        src = Uri.UnescapeDataString(src);

        AesCrypto aes = new AesCrypto();
        // 256 is the key size passed to decrypt.
        src = aes.decrypt(src, id, 256);

        QualityInfo qualityInfo = new QualityInfo();
        // The container is chosen by substring, so ".m3u8" anywhere in the address, including the
        // query, selects M3U8.
        qualityInfo.ContainetType = src.Contains(".m3u8") ? ContainerType.M3U8 : ContainerType.MP4;
        qualityInfo.QualityType = "Hoch";
        qualityInfo.MediaUrl = src;
        mediaInfo.QualityInfos.Add(qualityInfo);

        // Only the first entry with an empty URL is removed before the loop stops, because a
        // foreach ends once its list changes. Any later entries get no size, and failed lookups
        // leave FileSize as it was.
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
