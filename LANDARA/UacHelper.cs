using System.Security.Principal;

namespace LANDARA
{
	public static class UacHelper
	{
		// True when the current process runs with the administrators' rights (elevated).
		public static bool IsProcessElevated
		{
			get
			{
				using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
				{
					return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
		}
	}
}
