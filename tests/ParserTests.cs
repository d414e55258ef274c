/*
 * Runs each parser against pages held by a local PageServer. Each test fills the record the way
 * the downloader does and calls the parser through MediaParserBase, then checks the title,
 * duration, thumbnail and quality records. The expected FileSize is the served body's length,
 * because HEAD answers carry the body's Content-Length. The long digit runs in page bodies are the
 * decimal text that StringDecryptor.cr returns for an id, and they are compared as opaque text.
 * xUnit builds a new instance for each test, so every test gets its own server and request log and
 * disposes them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CommonLib;
using Xunit;

public class ParserTests : IDisposable
{
    /// <summary>
    /// Each instance starts a server on a fresh port, so paths such as "/watch" can be reused
    /// across tests without clashing.
    /// </summary>
    private readonly PageServer server = new PageServer();

    public void Dispose()
    {
        server.Dispose();
    }

    /// <summary>Fills a record as the downloader does and calls the parser through the base.</summary>
    private static MediaInfo parse(MediaParserBase parser, string pageUrl)
    {
        MediaInfo mediaInfo = new MediaInfo();
        mediaInfo.PageUrl = pageUrl;
        mediaInfo.QualityInfos = new List<QualityInfo>();
        mediaInfo.Cookie = new CookieInfo();
        mediaInfo.Cookie.Cookies = new CookieContainer();
        // The record is passed by ref, so if the parser replaces it, the replacement is what this
        // method returns.
        parser.ParseMediaInfo(ref mediaInfo);
        return mediaInfo;
    }

    /// <summary>
    /// Compares all four fields of one quality record, with the container first and the size last.
    /// </summary>
    private static void assertQuality(QualityInfo quality, ContainerType container, string label, string url, int size)
    {
        Assert.Equal(container, quality.ContainetType);
        Assert.Equal(label, quality.QualityType);
        Assert.Equal(url, quality.MediaUrl);
        Assert.Equal(size, quality.FileSize);
    }

    /// <summary>
    /// Encrypts one 16-byte block with ECB and no padding, the same step AesCrypto uses to build
    /// its key stream.
    /// </summary>
    private static byte[] encryptBlock(byte[] key, byte[] block)
    {
        using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
        {
            aes.Key = key;
            return aes.EncryptEcb(block, PaddingMode.None);
        }
    }

    /// <summary>
    /// Encrypts as the pages do: AES-256 in counter mode, the key derived from the password, and
    /// the 8-byte nonce put before the blocks, all in Base64.
    /// </summary>
    private static string encrypt(string plainText, string password)
    {
        // The password's UTF-8 form must fit in 32 bytes, or CopyTo throws. A shorter password is
        // zero-padded, which matches decrypt when nBits is 256.
        byte[] passwordBytes = new byte[32];
        Encoding.UTF8.GetBytes(password).CopyTo(passwordBytes, 0);
        // The key block is the first 16 padded bytes encrypted under the full 32-byte padded
        // password.
        byte[] keyBlock = encryptBlock(passwordBytes, passwordBytes[..16]);
        byte[] key = new byte[32];
        // The key is that one block written twice. This matches decrypt, which copies keyBlock
        // into both 16-byte halves when nBytes is 32.
        keyBlock.CopyTo(key, 0);
        keyBlock.CopyTo(key, 16);
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] data = new byte[8 + plain.Length];
        // The nonce is fixed at 9 down to 2, so the same inputs always give the same ciphertext.
        // Bytes 8 to 15 hold the block number.
        byte[] counter = { 9, 8, 7, 6, 5, 4, 3, 2, 0, 0, 0, 0, 0, 0, 0, 0 };
        Array.Copy(counter, data, 8);
        for (int index = 0; index < plain.Length; index++)
        {
            // Only the lowest counter byte is set. It agrees with decrypt's big-endian block
            // number only while the plaintext is under 4096 bytes (256 blocks). For example, index
            // 20 gives block 1 and counter[15] = 1.
            counter[15] = (byte)(index / 16);
            // Each plaintext byte is XORed with byte index % 16 of its block's key stream, so
            // index 20 uses byte 4 of block 1.
            data[8 + index] = (byte)(plain[index] ^ encryptBlock(key, counter)[index % 16]);
        }
        // The output is the 8-byte nonce followed by the ciphertext, all in Base64, which is the
        // layout decrypt reads.
        return Convert.ToBase64String(data);
    }

    [Fact]
    public void BasicPageParser_ReadsTitleDurationThumbAndSizedStream()
    {
        // 1234 ASCII characters make a 1234-byte body, and that is the FileSize asserted below.
        server.Add("/media1915187412clip.mp4", new string('x', 1234));
        string page = server.Add("/watch", "<html><head><title>Basic clip</title></head>"
            + "<li class=\"time icon\"><i></i><span>12:34</span></li>"
            + "<div style=\"background-image: url(" + server.Root + "/t.jpg/pc/x.jpg)\"></div>"
            + "<script>1915187445clip.mp4/pc/ 1915187397" + server.Root + "/media/pc/</script>");

        MediaInfo mediaInfo = parse(new BasicPageParser(), page);

        Assert.Equal("Basic clip", mediaInfo.Title);
        // 12:34 read as minutes and seconds is 12 * 60 + 34 = 754.
        Assert.Equal(754, mediaInfo.Duration);
        Assert.Equal(server.Root + "/t.jpg", mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.MP4, "Hoch", server.Root + "/media1915187412clip.mp4", 1234);
    }

    [Fact]
    public void FailedPageRequest_ThrowsParsingException()
    {
        // "/missing" was never added, so the server answers it with 404.
        Assert.Throws<ParsingException>(() => parse(new BasicPageParser(), server.Root + "/missing"));
    }

    [Fact]
    public void DurationParser_DecryptsStreamLink()
    {
        string mediaUrl = server.Add("/video.mp4", new string('v', 4321));
        // The page holds the key as "page%20key", while encrypt uses "page key". The Base64 link
        // is escaped because it may contain '+', '/' or '='.
        string page = server.Add("/clip", "<title>Duration clip</title>"
            + "<div><span>Length:</span> 1:02:03 </div></div>"
            + "playerVideo.setPreviewImage('" + Uri.EscapeDataString(server.Root + "/p/thumbs/a.jpg") + "1915190277');"
            + "1915188336page%20key1915190277"
            + "1915189788" + Uri.EscapeDataString(encrypt(mediaUrl, "page key")) + "1915190277");

        MediaInfo mediaInfo = parse(new DurationParser(), page);

        Assert.Equal("Duration clip", mediaInfo.Title);
        // 1:02:03 is 3600 + 2 * 60 + 3 = 3723 seconds.
        Assert.Equal(3723, mediaInfo.Duration);
        // The expected thumbnail path is not the one written in the page, "/p/thumbs/a.jpg".
        Assert.Equal(server.Root + "/pa.jpg", mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.MP4, "high", mediaUrl, 4321);
    }

    [Fact]
    public void EncryptedPageParser_DecryptsWithPageIdAndFallsBackToTitleTag()
    {
        string mediaUrl = server.Add("/live.m3u8", "#EXTM3U");
        // The page id "k3y%21" is the escaped form of "k3y!", the password the link is encrypted
        // with.
        string page = server.Add("/enc", "<title>Encrypted clip</title>1915187714" + server.Root + "/e.jpg1915187940"
            + "<script>var id =k3y%21;var s = \"x\" + \"y\" + \"" + encrypt(mediaUrl, "k3y!") + "\";</script>");

        MediaInfo mediaInfo = parse(new EncryptedPageParser(), page);

        Assert.Equal("Encrypted clip", mediaInfo.Title);
        Assert.Equal(server.Root + "/e.jpg", mediaInfo.ThumbUrl);
        // The expected size is 7, the length of "#EXTM3U".
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.M3U8, "Hoch", mediaUrl, 7);
    }

    [Fact]
    public void IndexedPageParser_ReadsTitleDurationAndStream()
    {
        string mediaUrl = server.Add("/indexed.mp4", "0123456789");
        string page = server.Add("/indexed", "<title>Indexed clip</title><span class=\"source_duration\">1:05</span>"
            + "1915188156" + mediaUrl + "; 1915188115abc1915187809");

        MediaInfo mediaInfo = parse(new IndexedPageParser(), page);

        Assert.Equal("Indexed clip", mediaInfo.Title);
        // 1:05 is 60 + 5 = 65 seconds.
        Assert.Equal(65, mediaInfo.Duration);
        // The thumbnail probes format a hidden template, which the stand-in leaves unusable.
        Assert.Null(mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.MP4, "Hoch", mediaUrl, 10);
    }

    [Fact]
    public void MultiQualityParser_AddsThreeLinksInOrderAndFallsBackToTitleTag()
    {
        string first = server.Add("/low.flv", "1");
        string second = server.Add("/mid.mp4", "22");
        string third = server.Add("/high.flv", "333");
        // The three links are joined with their markers, and the whole string is escaped once on
        // the next line.
        string links = "1915188598" + first + "1915189746" + "1915188601" + second + "1915189746" + "1915188552" + third;
        string page = server.Add("/multi", "<title>Multi clip</title>1915188582" + Uri.EscapeDataString(links) + "1915190277");

        MediaInfo mediaInfo = parse(new MultiQualityParser(), page);

        Assert.Equal("Multi clip", mediaInfo.Title);
        // The thumbnail is expected to be an empty string, not null.
        Assert.Equal("", mediaInfo.ThumbUrl);
        Assert.Equal(3, mediaInfo.QualityInfos.Count);
        assertQuality(mediaInfo.QualityInfos[0], ContainerType.FLV, "high", first, 1);
        // The second and third labels are expected to be the digit tokens themselves, while the
        // first is "high".
        assertQuality(mediaInfo.QualityInfos[1], ContainerType.MP4, "1915189878", second, 2);
        assertQuality(mediaInfo.QualityInfos[2], ContainerType.FLV, "1915188483", third, 3);
    }

    [Fact]
    public void RedirectQualityParser_ReadsTitleDurationAndImageAndSkipsMissingDuration()
    {
        string page = server.Add("/redirect", "1915188313Redirect clip1915190277 duration=95\" image=\"" + server.Root + "/r.jpg1915190277");

        MediaInfo mediaInfo = parse(new RedirectQualityParser(), page);

        Assert.Equal("Redirect clip", mediaInfo.Title);
        Assert.Equal(95, mediaInfo.Duration);
        Assert.Equal(server.Root + "/r.jpg", mediaInfo.ThumbUrl);
        // The qualities come from a hidden redirect template, which the stand-in leaves unusable.
        Assert.Empty(mediaInfo.QualityInfos);

        // This page has no "duration=" part, so Duration keeps its default of 0 while the title
        // and image are still read.
        MediaInfo noDuration = parse(new RedirectQualityParser(), server.Add("/no-duration", "1915188313Redirect clip1915190277 image=\"" + server.Root + "/r.jpg1915190277"));

        Assert.Equal("Redirect clip", noDuration.Title);
        Assert.Equal(0, noDuration.Duration);
        Assert.Equal(server.Root + "/r.jpg", noDuration.ThumbUrl);
    }

    [Fact]
    public void SplitPathParser_BuildsThumbFromLinkPieces()
    {
        string mediaUrl = server.Add("/a.b/x/p/q/r.flv", "flv-data");
        string page = server.Add("/split", "1915189812Split clip1915189774 1915189788" + Uri.EscapeDataString(mediaUrl) + "1915190277");

        MediaInfo mediaInfo = parse(new SplitPathParser(), page);

        Assert.Equal("Split clip", mediaInfo.Title);
        // Only the end of the thumbnail URL is checked, and it is built from the "p/q/r" part of
        // the link.
        Assert.EndsWith("/content_image/p/q/r0.jpg", mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.FLV, "high", mediaUrl, 8);
    }

    [Fact]
    public void SplitPathParser_ShortLinkClearsThumbAndEmptyLinkLeavesNoQuality()
    {
        string shortUrl = server.Add("/v.flv", "12345");
        // The short link is one path segment, and the empty link has nothing between its two
        // markers.
        MediaInfo shortInfo = parse(new SplitPathParser(), server.Add("/short", "1915189788" + shortUrl + "1915190277"));
        MediaInfo emptyInfo = parse(new SplitPathParser(), server.Add("/empty", "19151897881915190277"));

        Assert.Null(shortInfo.ThumbUrl);
        assertQuality(Assert.Single(shortInfo.QualityInfos), ContainerType.FLV, "high", shortUrl, 5);
        Assert.Null(emptyInfo.ThumbUrl);
        Assert.Empty(emptyInfo.QualityInfos);
    }

    /// <summary>
    /// Serves a media file and a page that links to it through og:image and an escaped link, with
    /// the media body chosen by each test.
    /// </summary>
    private string thumbFallbackPage(string mediaBody)
    {
        string mediaUrl = server.Add("/fallback.mp4", mediaBody);
        return server.Add("/fallback", "<title>Fallback clip</title>"
            + "<meta content=\"" + server.Root + "/og.jpg\" property=\"og:image\" />"
            + "1915188598" + Uri.EscapeDataString(mediaUrl) + "1915188768");
    }

    [Fact]
    public void ThumbFallbackParser_UsesOgImageAndFullTitle()
    {
        MediaInfo mediaInfo = parse(new ThumbFallbackParser(), thumbFallbackPage("123456"));

        Assert.Equal("Fallback clip", mediaInfo.Title);
        Assert.Equal(server.Root + "/og.jpg", mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.MP4, "Hoch", server.Root + "/fallback.mp4", 6);
        // Assert.Single with a value requires exactly one matching entry, so a nonzero size must
        // take a single HEAD request.
        Assert.Single(server.Requests, "HEAD /fallback.mp4");
    }

    [Fact]
    public void ThumbFallbackParser_RetriesZeroSizeAndLeavesFileSizeUnset()
    {
        // An empty body makes the HEAD answer report Content-Length 0.
        MediaInfo mediaInfo = parse(new ThumbFallbackParser(), thumbFallbackPage(""));

        Assert.Equal(0, Assert.Single(mediaInfo.QualityInfos).FileSize);
        // With a size of 0 every try is used up, so there are RESTART_COUNT (3) HEAD requests in
        // the log.
        Assert.Equal(Constants.RESTART_COUNT, server.Requests.FindAll(request => request == "HEAD /fallback.mp4").Count);
    }

    [Fact]
    public void TitleMetaParser_ReadsDurationOriginalThumbAndUnescapesLinkOnce()
    {
        // The path is added in raw form because the server matches RawUrl without decoding it. The
        // page link "%2Fv%2520x.mp4" unescaped once gives this path, but unescaped twice it would
        // give "/v x.mp4" and a 404.
        server.Add("/v%20x.mp4", "abcd");
        string page = server.Add("/meta", "<title>Meta clip</title><div class=\"duration\">3:21</div>"
            + "1915188087" + server.Root + "/auto/t.jpg1915188768"
            + "1915188598" + server.Root + "%2Fv%2520x.mp41915188768");

        MediaInfo mediaInfo = parse(new TitleMetaParser(), page);

        Assert.Equal("Meta clip", mediaInfo.Title);
        // 3:21 is 3 * 60 + 21 = 201 seconds.
        Assert.Equal(201, mediaInfo.Duration);
        // The page gives "/auto/t.jpg", but the expected thumbnail has "/original/" in its place.
        Assert.Equal(server.Root + "/original/t.jpg", mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.MP4, "Hoch", server.Root + "/v%20x.mp4", 4);
    }

    private string xmlPage(string config)
    {
        // The config is served as its own page, and the main page links to it after a marker.
        string configUrl = server.Add("/config.xml", config);
        return server.Add("/xml", "<span id=\"infoTitle\">Xml clip1915190277 img_preview=\"" + server.Root + "/x.jpg1915190277"
            + "1915188676" + configUrl + "1915190277");
    }

    [Fact]
    public void XmlParser_TakesVideoFileFromConfig()
    {
        string mediaUrl = server.Add("/xml.flv", "xmlflv");

        MediaInfo mediaInfo = parse(new XmlParser(), xmlPage("<config><video_file>" + mediaUrl + "</video_file></config>"));

        Assert.Equal("Xml clip", mediaInfo.Title);
        Assert.Equal(server.Root + "/x.jpg", mediaInfo.ThumbUrl);
        assertQuality(Assert.Single(mediaInfo.QualityInfos), ContainerType.FLV, "high", mediaUrl, 6);
    }

    [Fact]
    public void XmlParser_ConfigWithoutVideoFileThrowsPlainException()
    {
        // Assert.Throws matches the exact type, so this passes only for a plain Exception, not a
        // subclass such as ParsingException.
        Assert.Throws<Exception>(() => parse(new XmlParser(), xmlPage("<config><image>a.jpg</image></config>")));
    }

    [Fact]
    public void ShowPageParser_LinkNotMatchingHiddenPatternThrows()
    {
        // The exact type Exception is required here as well.
        Assert.Throws<Exception>(() => parse(new ShowPageParser(), server.Add("/show", "<title>Show</title>")));
    }

    [Fact]
    public void MediaPageParser_LinkWithoutIdThrowsParsingException()
    {
        Assert.Throws<ParsingException>(() => parse(new ParserLib.MediaPageParser(), server.Add("/watch", "<title>Watch</title>")));
    }

    [Fact]
    public void ParsersWithoutOwnParsing_ThrowNotImplemented()
    {
        // Each of these parsers is expected to reach the base ParseMediaInfo, which throws
        // NotImplementedException.
        foreach (MediaParserBase parser in new MediaParserBase[] { new StubParserOne(), new StubParserTwo(), new StubParserThree(), new NotImplementedParser() })
            Assert.Throws<NotImplementedException>(() => parse(parser, server.Root + "/any"));
    }
}
