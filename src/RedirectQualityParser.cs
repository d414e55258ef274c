using System;
using System.Net;
using System.Collections.Generic;

using WebProcessor;
using CommonLib;



internal sealed class RedirectQualityParser : MediaParserBase
{
	public RedirectQualityParser()
	{
	}


	/// <summary>Parsing video page</summary>
	/// <param name="mediaInfo">MediaInfo object reference</param>
	public override void ParseMediaInfo(ref MediaInfo mediaInfo)
    {
        string resp = string.Empty;
        System.Net.CookieContainer _webCookie = mediaInfo.Cookie.Cookies;

		if (!WebProcessor.DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref _webCookie, ref resp))
			throw new ParsingException();


		mediaInfo.Cookie.Cookies = _webCookie;
		#region Get Title

		string title = string.Empty;
		    
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188313), StringDecryptor.cr(1915190277), ref title);
		mediaInfo.Title = title;
		#endregion


        #region Get Duration

        string durationValue = string.Empty;

        WebParser.getHtmlElement(resp, "duration=", "\"", ref durationValue);
		// A missing or non-numeric duration leaves Duration as it was.
		int duration;
		if (int.TryParse(durationValue, out duration)) mediaInfo.Duration = duration;

        #endregion


        #region Get Thumb

			string thumbUrl = string.Empty;
			WebParser.getHtmlElement(resp, "image=\"", StringDecryptor.cr(1915190277), ref thumbUrl);

			// Without this check, a null result would overwrite any thumbnail already set.
			if (thumbUrl != null) mediaInfo.ThumbUrl = thumbUrl;

        #endregion

		#region Get Video Params

		string hash = string.Empty;
		string id = string.Empty;
		string encoded_id = string.Empty;
		string flvRedirectUrl = string.Empty;

		// id is trimmed because the value is cut at the quote and may carry spaces.
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188462), "\"", ref id);
		id = id.Trim();
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188479), StringDecryptor.cr(1915190277), ref hash);
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188427), "\"", ref encoded_id);

		#endregion

        CommonLib.QualityInfo qualityInfoFirst = new CommonLib.QualityInfo();
        qualityInfoFirst.ContainetType = ContainerType.MP4;
        qualityInfoFirst.QualityType = StringDecryptor.cr(1915189878);
        // The template takes id, hash, encoded_id and a quality code as {0} to {3}. Both requests
        // differ only in that code.
        string flvTemplateUrl = StringDecryptor.cr(1915188390);

		// A quality is added only when getRedirect returns a URL, so the list can end up with
		// zero, one or two entries, in this order.
		if((flvRedirectUrl = DownloadProcessor.getRedirect(string.Format(flvTemplateUrl, id, hash, encoded_id, StringDecryptor.cr(1915189032)), mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, mediaInfo.Cookie.Cookies)) != null)
		{
			qualityInfoFirst.MediaUrl = flvRedirectUrl;
			mediaInfo.QualityInfos.Add(qualityInfoFirst);
		}

        CommonLib.QualityInfo qualityInfoSecond = new CommonLib.QualityInfo();
        qualityInfoSecond.ContainetType = ContainerType.MP4;
        qualityInfoSecond.QualityType = "high";
        flvTemplateUrl = StringDecryptor.cr(1915188390);
		if((flvRedirectUrl = DownloadProcessor.getRedirect(string.Format(flvTemplateUrl, id, hash, encoded_id, StringDecryptor.cr(1915189041)), mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, mediaInfo.Cookie.Cookies)) != null)
		{
			qualityInfoSecond.MediaUrl = flvRedirectUrl;
			mediaInfo.QualityInfos.Add(qualityInfoSecond);
		}

		// Calculate File Size
		foreach (CommonLib.QualityInfo qualityDetail in mediaInfo.QualityInfos.ToArray())
		{
		    if(string.IsNullOrEmpty(qualityDetail.MediaUrl))
		    {
				mediaInfo.QualityInfos.Remove(qualityDetail);
				continue;
		    }
		    
		    int mediaSize = 0;
		    if(DownloadProcessor.getMediaSize(qualityDetail.MediaUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, mediaInfo.Cookie.Cookies, ref mediaSize))
		    {
		        qualityDetail.FileSize = mediaSize;
		    }
		}
    }
}
