/// <summary>
/// The entry is built by the static initializer on first use of this type, so a throw from
/// StringDecryptor.cr surfaces as a TypeInitializationException.
/// </summary>
internal static class StringTable
{
	private static string[] entries = new string[]{StringDecryptor.cr(1915190607)};
}
