
/*
 * Transaction codes used in DdeClientTransaction calls and matched against the callback's uType.
 */
namespace Cytelin.CyveTroUnit
{
	/// <summary>
	/// DDEML transaction types.
	/// </summary>
	internal enum DDETransactionType : uint
	{
		XTYP_ADVDATA		= 0x4010,
		XTYP_ADVSTART		= 0x1030,
		XTYP_XACT_COMPLETE	= 0x8080,
		XTYP_REGISTER		= 0x80A2,
		XTYP_REQUEST		= 0x20B0,
		XTYP_DISCONNECT		= 0x80C2,
		XTYP_UNREGISTER		= 0x80D2,
	}
}
