/// <summary>
/// Stand-in for the string decryptor that the obfuscation added. It decodes nothing: each id is
/// handed back as an opaque token, its decimal text, so pages served in tests carry these tokens
/// where a parser reads a hidden marker (see README.md).
/// </summary>
internal static class StringDecryptor
{
	internal static string cr(int id)
	{
		return id.ToString();
	}
}
