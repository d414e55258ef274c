using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using WebProcessor;
using CommonLib;


internal sealed class XmlParser : MediaParserBase
{
	public XmlParser()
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

		// One cookie container carries over from the page request to the config request.
		mediaInfo.Cookie.Cookies = _webCookie;

		#region Get Title

		string title = string.Empty;
		    
		WebParser.getHtmlElement(resp, "<span id=\"infoTitle\">", StringDecryptor.cr(1915190277), ref title);
		mediaInfo.Title = title;
		#endregion

		#region Get Thumb

		string thumbUrl = string.Empty;
		WebParser.getHtmlElement(resp, "img_preview=\"", StringDecryptor.cr(1915190277), ref thumbUrl);
		mediaInfo.ThumbUrl = thumbUrl;
		#endregion
		
		string configUrl = string.Empty;

		#region Config XmlUrl

		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188676), StringDecryptor.cr(1915190277), ref configUrl);

		// resp is overwritten with the config response here, so title and thumbnail must be read
		// before this request.
		if (!WebProcessor.DownloadProcessor.requestSource(configUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref _webCookie, ref resp))
			throw new ParsingException();

		mediaInfo.Cookie.Cookies = _webCookie;

		#endregion
		
		XmlDocument XmlFile = new XmlDocument();
		// A null resolver stops LoadXml from fetching external DTDs or entities.
		XmlFile.XmlResolver = null;
		XmlFile.LoadXml(resp);

		List<string> parseTags = new List<string>();
		parseTags.Add("video_file");

		Hashtable tagTable = new Hashtable();
		WebParser.parseXmlValues(XmlFile, parseTags, ref tagTable);


		string videoUrl = string.Empty;

		// Exactly one video_file value is required; any other count throws a plain Exception, not
		// ParsingException.
		if (tagTable.Count == 1) videoUrl = (string)tagTable["video_file"];
		else {

			throw new Exception();

		}
		CommonLib.QualityInfo qualityInfo = new CommonLib.QualityInfo();
		qualityInfo.ContainetType = ContainerType.FLV;

		qualityInfo.QualityType = "high";
		qualityInfo.MediaUrl = videoUrl;

		mediaInfo.QualityInfos.Add(qualityInfo);

		// Calculate File Size
		foreach (CommonLib.QualityInfo qualityDetail in mediaInfo.QualityInfos)
		{
		    if(string.IsNullOrEmpty(qualityDetail.MediaUrl))
		    {
				mediaInfo.QualityInfos.Remove(qualityDetail);
				break;
		    }
		    
		    int mediaSize = 0;
		    if(DownloadProcessor.getMediaSize(qualityDetail.MediaUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, mediaInfo.Cookie.Cookies, ref mediaSize))
		    {
		        qualityDetail.FileSize = mediaSize;
		    }	
		}
    }
}
