/*
 * Stand-in for the MFC host's CPtrList (its list of hosted controls, handed to MyEventCallback as a
 * CPtrList*): a singly linked list of pointers in native memory, walked by POSITION as MFC does.
 */
using System;
using System.Runtime.InteropServices;

public struct CPtrList
{
	private IntPtr head;
	private IntPtr tail;

	// A node is two pointers: next node, data.
	public void AddTail(IntPtr data)
	{
		IntPtr node = Marshal.AllocHGlobal(2 * IntPtr.Size);
		Marshal.WriteIntPtr(node, IntPtr.Zero);
		Marshal.WriteIntPtr(node, IntPtr.Size, data);
		if (tail == IntPtr.Zero)
			head = node;
		else
			Marshal.WriteIntPtr(tail, node);
		tail = node;
	}

	public IntPtr GetHeadPosition()
	{
		return head;
	}

	public IntPtr GetNext(ref IntPtr position)
	{
		IntPtr data = Marshal.ReadIntPtr(position, IntPtr.Size);
		position = Marshal.ReadIntPtr(position);
		return data;
	}
}
