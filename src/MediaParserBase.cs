using System;
using CommonLib;

/// <summary>
/// The base the downloader holds every parser by. A parser that does not override ParseMediaInfo
/// has no parsing of its own.
/// </summary>
public abstract class MediaParserBase
{
	public virtual void ParseMediaInfo(ref MediaInfo mediaInfo)
	{
		throw new NotImplementedException();
	}
}
