
/*
 * Numeric DDEML values: an initialise flag, an error code, the ANSI code page, a transaction flag
 * and the acknowledge bit.
 */
namespace Cytelin.CyveTroUnit
{
	/// <summary>
	/// DDEML constants.
	/// </summary>
	internal sealed class DDEDefine
	{
		internal const uint APPCMD_CLIENTONLY = 0x00000010;
		internal const uint DMLERR_NO_ERROR = 0;
		internal const int CP_WINANSI = 1004;
		internal const uint XTYPF_NODATA = 0x0004;
		internal const uint DDE_FACK = 0x8000;
	}
}
