using System;
using System.Collections.Generic;
using System.Net;
using CommonLib;
using Xunit;

public class ParserTests : IDisposable
{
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
        parser.ParseMediaInfo(ref mediaInfo);
        return mediaInfo;
    }

    [Fact]
    public void BasicPageParser_ReadsTitleDurationThumbAndSizedStream()
    {
        server.Add("/media1915187412clip.mp4", new string('x', 1234));
        string page = server.Add("/watch", "<html><head><title>Basic clip</title></head>"
            + "<li class=\"time icon\"><i></i><span>12:34</span></li>"
            + "<div style=\"background-image: url(http://img.test/t.jpg/pc/x.jpg)\"></div>"
            + "<script>1915187445clip.mp4/pc/ 1915187397" + server.Root + "/media/pc/</script>");

        MediaInfo mediaInfo = parse(new BasicPageParser(), page);

        Assert.Equal("Basic clip", mediaInfo.Title);
        Assert.Equal(754, mediaInfo.Duration);
        Assert.Equal("http://img.test/t.jpg", mediaInfo.ThumbUrl);
        QualityInfo quality = Assert.Single(mediaInfo.QualityInfos);
        Assert.Equal(ContainerType.MP4, quality.ContainetType);
        Assert.Equal("Hoch", quality.QualityType);
        Assert.Equal(server.Root + "/media1915187412clip.mp4", quality.MediaUrl);
        Assert.Equal(1234, quality.FileSize);
    }
}
