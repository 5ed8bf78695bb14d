/*
 * Declares the user32.dll DDEML entry points that the client code reaches through platform invoke.
 * An instance is opened with DdeInitialize, and string handles are made for service, topic and
 * item names. Conversations are opened with DdeConnect and transactions run with
 * DdeClientTransaction, whose data handles are read with DdeGetData and released with
 * DdeFreeDataHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cytelin.CyveTroUnit
{
	/// <summary>
	/// DDEML declarations of user32.dll.
	/// </summary>
	internal sealed class CyveTroUnit
	{
		/// <summary>
		/// The delegate passed to DdeInitialize must stay reachable from managed code while the
		/// instance lives, or the garbage collector can free it while DDEML still calls it.
		/// </summary>
		internal delegate IntPtr DdeDelegate(uint uType, uint uFmt, IntPtr hConv, IntPtr hsz1, IntPtr hsz2, IntPtr hData, uint dwData1, uint dwData2);

		[DllImport("user32.dll", CharSet=CharSet.Ansi)]
		internal static extern uint DdeInitialize(ref uint pidInst, DdeDelegate pfnCallback, uint afCmd, uint ulRes);

		[DllImport("user32.dll")]
		internal static extern bool DdeUninitialize(uint idInst);

		[DllImport("user32.dll")]
		internal static extern IntPtr DdeConnect(uint idInst, IntPtr hszService, IntPtr hszTopic, IntPtr pCC);

		[DllImport("user32.dll")]
		internal static extern bool DdeDisconnect(IntPtr hConv);

		[DllImport("user32.dll", CharSet=CharSet.Ansi)]
		internal static extern IntPtr DdeCreateStringHandle(uint idInst, String psz, int iCodePage);

		[DllImport("user32.dll")]
		internal static extern bool DdeFreeStringHandle(uint idInst, IntPtr hsz);

		[DllImport("user32.dll", CharSet=CharSet.Ansi)]
		internal static extern uint DdeQueryString(uint idInst, IntPtr hsz, StringBuilder psz, uint cchMax, int iCodePage);

		[DllImport("user32.dll")]
		internal static extern IntPtr DdeCreateDataHandle(uint idInst, byte[] pSrc, uint cb, uint cbOff, IntPtr hszItem, uint wFmt, uint afCmd);

		[DllImport("user32.dll")]
		internal static extern uint DdeGetData(IntPtr hData, byte[] pDst, uint cbMax, uint cbOff);

		[DllImport("user32.dll")]
		internal static extern bool DdeFreeDataHandle(IntPtr hData);

		[DllImport("user32.dll")]
		internal static extern IntPtr DdeClientTransaction(byte[] pData, uint cbData, IntPtr hConv, IntPtr hszItem, uint wFmt, uint wType, uint dwTimeout, ref uint pdwResult);
	}
}
