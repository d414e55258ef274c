using CommonLib;
using WebProcessor;



/// <summary>
/// Adds nothing to MediaParserBase; any parsing comes only from the base class.
/// </summary>
internal sealed class StubParserThree : MediaParserBase
{
	public StubParserThree()
	{

		
	}
}
