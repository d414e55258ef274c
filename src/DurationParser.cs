using System;
using System.Net;
using System.Collections.Generic;

using WebProcessor;
using CommonLib;

internal sealed class DurationParser : MediaParserBase
{
	public DurationParser()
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
		#region Get Title
        string title = string.Empty;

		WebParser.getHtmlElement(resp, "<title>", "</title>", ref title);
		mediaInfo.Title = title;
		#endregion

        #region Get Duration

        string durationValue = string.Empty;
        // The text between the markers goes to totalSeconds; its result is truncated to int.
        WebParser.getHtmlElement(resp, "Length:</span>", @"</div></div>", ref durationValue);
		mediaInfo.Duration = (int)WebParser.totalSeconds(durationValue);

        #endregion

        #region Get Thumb

		string thumbValue = string.Empty;
		WebParser.getHtmlElement(resp, "playerVideo.setPreviewImage('", StringDecryptor.cr(1915190277), ref thumbValue);
		if (thumbValue != null)
        {
            mediaInfo.ThumbUrl = System.Uri.UnescapeDataString(thumbValue);
            mediaInfo.ThumbUrl = mediaInfo.ThumbUrl.Replace("/thumbs/", string.Empty);
        }

        #endregion
       
		#region Get Quality Detail
		
		string unScrambledHtml = string.Empty;
		string cipherKey = string.Empty;

		// Both values are URL-unescaped before use. The two replacements must run on the scrambled
		// text before decryption.
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915188336), StringDecryptor.cr(1915190277), ref cipherKey);
		WebParser.getHtmlElement(resp, StringDecryptor.cr(1915189788), StringDecryptor.cr(1915190277), ref unScrambledHtml);

		cipherKey = System.Uri.UnescapeDataString(cipherKey);
		unScrambledHtml = System.Uri.UnescapeDataString(unScrambledHtml);

		unScrambledHtml = unScrambledHtml.Replace(StringDecryptor.cr(1915191103), StringDecryptor.cr(1915191044));
		unScrambledHtml = unScrambledHtml.Replace (@"EaWVwRLGrBYePpH", StringDecryptor.cr(1915191044));

		Aes.AesCrypto AesCrypt = new Aes.AesCrypto();
		// The result is decrypted with a 256-bit key; the page supplies both the key and the
		// scrambled text.
		unScrambledHtml = AesCrypt.decrypt(unScrambledHtml, cipherKey, 256);

		CommonLib.QualityInfo qualityInfo = new CommonLib.QualityInfo();

		// The container is MP4 whenever the decrypted text contains "mp4" anywhere, and FLV
		// otherwise.
		qualityInfo.ContainetType = unScrambledHtml.Contains("mp4") ? ContainerType.MP4 : ContainerType.FLV;
		qualityInfo.QualityType = "high";
		qualityInfo.MediaUrl = System.Uri.UnescapeDataString(unScrambledHtml);

		mediaInfo.QualityInfos.Add(qualityInfo);
		#endregion
		
		foreach (CommonLib.QualityInfo qualityDetail in mediaInfo.QualityInfos)
		{
		    // No Media Url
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
