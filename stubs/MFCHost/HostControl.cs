/*
 * Stand-in for the MFC host's native object that wraps a hosted .NET control (the object whose
 * address ControlPropertiesForm gets and MyEventCallback finds in the host's CPtrList). It holds,
 * at byte offset 80, a GCHandle to the control, and takes the events the event spy hands it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class HostControl
{
	public const int ControlOffset = 80;

	// The host's reaction to an event of one of its controls.
	public static event Action<IntPtr, string, object[]> EventFired;

	public static IntPtr Create(Control control)
	{
		IntPtr self = Marshal.AllocHGlobal(ControlOffset + IntPtr.Size);
		for (int offset = 0; offset < ControlOffset; offset += 4)
			Marshal.WriteInt32(self, offset, 0);
		Marshal.WriteIntPtr(self, ControlOffset, GCHandle.ToIntPtr(GCHandle.Alloc(control)));
		return self;
	}

	public static void FireEvent(IntPtr self, string name, object[] parameters)
	{
		Action<IntPtr, string, object[]> handler = EventFired;
		if (handler != null)
			handler(self, name, parameters);
	}
}
