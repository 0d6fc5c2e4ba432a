/*
 * Receives event notifications from SpySharpLibrary and passes each one to every host control in
 * the native list whose stored managed object is the event's first parameter.
 */
using System.Windows.Forms;
using System.Security.Policy;
using System.Security;
using SpySharpLibrary;

namespace HostDotNETManager
{
	public partial class MyEventCallback: ISpySharpCallback
	{
		unsafe private CPtrList* listControls;

		unsafe public MyEventCallback(CPtrList* listControls_)
		{
		    listControls = listControls_;
		}

		// Hands an event to the host's object for the control that sent it (parameters[0]).
		unsafe public void EventCallback(string name, object[] parameters)
		{
			if (parameters == null || parameters.Length == 0)
				return;
			System.IntPtr position = listControls->GetHeadPosition();
			// The whole list is walked, so every host control tied to that object gets the event.
			while (position != System.IntPtr.Zero)
			{
				System.IntPtr hostControl = listControls->GetNext(ref position);
				System.IntPtr site = System.Runtime.InteropServices.Marshal.ReadIntPtr(hostControl, 80);
				if (site != System.IntPtr.Zero && Module1.managedObject(site) == parameters[0])
					HostControl.FireEvent(hostControl, name, parameters);
			}
		}
	}
}
