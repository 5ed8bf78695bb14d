using System;
using System.Resources;

namespace Cytelin.CyveTroUnit
{
	/// <summary>
	/// Reads the library's messages from the embedded CyveTroUnitResource.resx.
	/// </summary>
	internal sealed class CyveTroUnitResource
	{
		static ResourceManager _Manager = new ResourceManager(typeof(CyveTroUnitResource));

		internal static String GetString(String name)
		{
			return _Manager.GetString(name);
		}
	}
}
