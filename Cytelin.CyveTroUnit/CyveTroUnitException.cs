/*
 * Base exception for this library; a failed connect throws it directly.
 */
using System;

namespace Cytelin.CyveTroUnit
{
	public class CyveTroUnitException : Exception
	{
		public CyveTroUnitException(String message) : base(message)
		{
		}
	}
}
