using System;
using System.Net;
using System.Text.RegularExpressions;

using CommonLib;
using WebProcessor;



internal sealed class MultiQualityParser : MediaParserBase
{
	public MultiQualityParser()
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

		mediaInfo.Cookie.Cookies = myCookie;		

        #region Get media title

		string title = string.Empty;
		    
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915189936), StringDecryptor.cr(1915189906), ref title);
		mediaInfo.Title = title;

		// Fall back to the page's <title> when the first markers find nothing; title keeps
		// whichever value was found last.
		if(string.IsNullOrEmpty(mediaInfo.Title))
		    WebParser.getHtmlElement(resp, "<title>", "</title>", ref title);
		mediaInfo.Title = title;

		#endregion

        // parse media urls
		string mediaHtml = string.Empty;
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188582), StringDecryptor.cr(1915190277), ref mediaHtml);
		mediaHtml =  System.Uri.UnescapeDataString(mediaHtml);

		string firstUrl = string.Empty;
		string secondUrl = string.Empty;
		string thirdUrl = string.Empty;
		WebParser.getHtmlElement(mediaHtml, StringDecryptor.cr(1915188598), StringDecryptor.cr(1915189746), ref firstUrl);
		WebParser.getHtmlElement(mediaHtml, StringDecryptor.cr(1915188601), StringDecryptor.cr(1915189746), ref secondUrl);
		WebParser.getHtmlElement(mediaHtml, StringDecryptor.cr(1915188552), null, ref thirdUrl);

		Match thumbMatch = Regex.Match(resp, StringDecryptor.cr(1915188516), RegexOptions.Singleline);
		// If the regex does not match, Groups[1] is empty, so ThumbUrl becomes "" rather than
		// null.
		mediaInfo.ThumbUrl = thumbMatch.Groups[1].ToString();

        // Each branch creates a new QualityInfo, so reusing this variable never makes two list
        // entries share one object. Entries are added in first, second, third order and only for
        // URLs that are not empty.
        CommonLib.QualityInfo qualityInfo = null;
		if (!string.IsNullOrEmpty(firstUrl))
		{
			qualityInfo = new CommonLib.QualityInfo();
			qualityInfo.ContainetType = ContainerType.FLV;
			qualityInfo.QualityType = "high";
			qualityInfo.MediaUrl = firstUrl;
			mediaInfo.QualityInfos.Add(qualityInfo);
		}
		if (!string.IsNullOrEmpty(secondUrl))
		{
			qualityInfo = new CommonLib.QualityInfo();
			qualityInfo.ContainetType = ContainerType.MP4;
			qualityInfo.QualityType = StringDecryptor.cr(1915189878);
			qualityInfo.MediaUrl = secondUrl;
			mediaInfo.QualityInfos.Add(qualityInfo);
		}
		if (!string.IsNullOrEmpty(thirdUrl))
		{
			qualityInfo = new CommonLib.QualityInfo();
			qualityInfo.ContainetType = ContainerType.FLV;
			qualityInfo.QualityType = StringDecryptor.cr(1915188483);
			qualityInfo.MediaUrl = thirdUrl;
			mediaInfo.QualityInfos.Add(qualityInfo);
		}

		// Only the first entry with an empty URL is removed, and the loop ends there, since
		// changing a list while a foreach runs over it throws.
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
