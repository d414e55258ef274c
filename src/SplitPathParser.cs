using System;
using System.Net;

using CommonLib;
using WebProcessor;



internal sealed class SplitPathParser : MediaParserBase
{
	public SplitPathParser()
	{
		
	}


	/// <summary>Parsing video page</summary>
	/// <param name="mediaInfo">MediaInfo object reference</param>
	public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string resp = string.Empty;
        System.Net.CookieContainer myCookie = mediaInfo.Cookie.Cookies;

		if (!WebProcessor.DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref myCookie, ref resp))
			throw new ParsingException();

		// Write the cookies back so the size checks below send the same session.
		mediaInfo.Cookie.Cookies = myCookie;		

        #region Get media title

		string title = string.Empty;
		    
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915189812), StringDecryptor.cr(1915189774), ref title);
		mediaInfo.Title = title;

		#endregion
        
        // parse media url
		string mediaHtml = string.Empty;
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915189788), StringDecryptor.cr(1915190277), ref mediaHtml);
		mediaHtml =  System.Uri.UnescapeDataString(mediaHtml);

		string[] relThumb;
		try
		{
			// The thumbnail path comes from the decoded media URL: split on '.', take piece 4,
			// split it on '/' and use pieces 2 to 4. For "a.b.c.d.x/y/p/q/r.flv" this gives p, q
			// and "r0.jpg" on the fixed image host. A short URL throws IndexOutOfRange, and the
			// catch then clears ThumbUrl.
			relThumb = mediaHtml.Split('.');
			string[] rels = relThumb[4].Split('/');
			mediaInfo.ThumbUrl = string.Format("http://rs-static.youporn.com/content_image/{0}/{1}/{2}0.jpg", rels[2], rels[3], rels[4]);
		}
		catch { mediaInfo.ThumbUrl = null; }

        // This entry is added even when mediaHtml is empty; the loop below then removes it.
        CommonLib.QualityInfo qualityInfo = new CommonLib.QualityInfo();
            qualityInfo.ContainetType =ContainerType.FLV;
            qualityInfo.QualityType = "high";
            qualityInfo.MediaUrl = mediaHtml;
        mediaInfo.QualityInfos.Add(qualityInfo);

		// The loop must stop right after Remove, because a foreach over a list that changed throws
		// on the next step. So only the first entry with an empty URL is dropped.
		foreach (CommonLib.QualityInfo qualityDetail in mediaInfo.QualityInfos)
        {
            if (string.IsNullOrEmpty(qualityDetail.MediaUrl))
            {
                mediaInfo.QualityInfos.Remove(qualityDetail);
				break;
            }
            int mediaSize = 0;
            if (DownloadProcessor.getMediaSize(qualityDetail.MediaUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, mediaInfo.Cookie.Cookies, ref mediaSize))
            {
                qualityDetail.FileSize = mediaSize;
            }
			
        }
   }
}
