using System;

namespace Cytelin.CyveTroUnit
{
	/// <summary>
	/// Thrown when a request or advise transaction fails, e.g. for an item the server does not know.
	/// </summary>
	public class CyveTroRequestFailedException : CyveTroUnitException
	{
		public CyveTroRequestFailedException(String message) : base(message)
		{
		}
	}
}
