/*
 * Stand-in for the MFC host's string table (LoadString on the host's resources), holding the texts
 * the host keeps for DotNETFrameworkComponentsForm. An id it lacks gives null.
 */
using System.Collections;

public static class HostStringTable
{
	private static Hashtable table = new Hashtable();

	static HostStringTable()
	{
		table[1001] = "Global Assembly Cache";
		table[1002] = "Select a .NET Framework Component";
		table[1003] = "Name";
		table[1004] = "Namespace";
		table[1005] = "Assembly Name";
		table[1006] = "Directory";
		table[1007] = "Browse...";
		table[1008] = "OK";
		table[1009] = "Cancel";
	}

	public static string LoadString(int id)
	{
		return (string)table[id];
	}
}
