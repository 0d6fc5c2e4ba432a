using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HostDotNETManager
{
	internal class Module1
	{
		// Set once LoadAssemblies.Load has read the global assembly cache.
		public static bool gacLoaded;

		// The hosted control behind the GCHandle the host keeps in its native object.
		public static Control managedObject(IntPtr handle)
		{
			return (Control)GCHandle.FromIntPtr(handle).Target;
		}
	}
}
