/*
 * Runs one parser from the command line. It resolves the class named in args[0], fills a record
 * from the remaining arguments, parses it and prints the result. It exits with 0 on success, 1
 * when parsing throws and 2 on bad usage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using CommonLib;

/// <summary>
/// Does the downloader's part: creates the named parser, fills a MediaInfo with the page link,
/// proxy and sign-in values, calls ParseMediaInfo and prints the result.
/// </summary>
internal static class Program
{
	private static int Main(string[] args)
	{
		// The name must be a full type name in the assembly that declares MediaParserBase. An
		// unknown name gives null, which leads to the usage text.
		Type parserType = args.Length >= 2 ? typeof(MediaParserBase).Assembly.GetType(args[0]) : null;
		if (parserType == null || !typeof(MediaParserBase).IsAssignableFrom(parserType))
		{
			Console.WriteLine("usage: dotnet run --project example -- <parser class> <page url> [proxy url [proxy login proxy password]] [--login <user> <password>]");
			return 2;
		}

		MediaInfo mediaInfo = new MediaInfo();
		mediaInfo.PageUrl = args[1];
		mediaInfo.QualityInfos = new List<QualityInfo>();
		mediaInfo.Cookie = new CookieInfo();
		mediaInfo.Cookie.Cookies = new CookieContainer();
		List<string> rest = new List<string>(args).GetRange(2, args.Length - 2);
		// The login option may sit anywhere after the page URL and is removed first. So "p --login
		// u pw" leaves only "p", which becomes the proxy URL.
		int loginIndex = rest.IndexOf("--login");
		if (loginIndex >= 0 && loginIndex + 2 < rest.Count)
		{
			mediaInfo.Login.Login = rest[loginIndex + 1];
			mediaInfo.Login.Password = rest[loginIndex + 2];
			rest.RemoveRange(loginIndex, 3);
		}
		if (rest.Count >= 1)
			mediaInfo.Proxy.ProxyUrl = rest[0];
		if (rest.Count >= 3)
		{
			mediaInfo.Proxy.ProxyLogin = rest[1];
			mediaInfo.Proxy.ProxyPassword = rest[2];
		}

		// Passing true lets a non-public parameterless constructor be used.
		MediaParserBase parser = (MediaParserBase)Activator.CreateInstance(parserType, true);
		try
		{
			parser.ParseMediaInfo(ref mediaInfo);
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex.GetType().FullName + ": " + ex.Message);
			return 1;
		}

		Console.WriteLine("Title: " + mediaInfo.Title);
		Console.WriteLine("Duration: " + mediaInfo.Duration);
		Console.WriteLine("Thumbnail: " + mediaInfo.ThumbUrl);
		foreach (QualityInfo qualityInfo in mediaInfo.QualityInfos)
			Console.WriteLine(qualityInfo.QualityType + "\t" + qualityInfo.ContainetType + "\t" + qualityInfo.FileSize + "\t" + qualityInfo.MediaUrl);
		return 0;
	}
}
