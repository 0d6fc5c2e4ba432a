/*
 * Tests drive the HostDotNETManager forms and the SpySharp event watcher with live WinForms
 * controls, reaching non-public parts through reflection. The picker test checks both the Global
 * Assembly Cache listing and components loaded from this test assembly. The property-page tests
 * check that the grid edits a copy of the hosted control and pushes edits back to the live
 * control, or shows nothing when the host block holds no control. The spy tests subscribe to
 * HostControl.EventFired, click buttons and check which events arrive before and after the watcher
 * is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HostDotNETManager;
using SpySharpLibrary;
using Xunit;

namespace HostDotNETManager.Tests
{
	/// <summary>
	/// A Control subclass in the test assembly, so AddAssembly on this assembly's file has exactly
	/// one component to return.
	/// </summary>
	public class Dial : Control
	{
	}

	public class HostDotNETManagerTests
	{
		/// <summary>
		/// A fresh temp path per form, so no test reads state saved by another.
		/// </summary>
		static string StateFile()
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		}

		[Fact]
		public void PickerListsTheGacAndAnAddedAssembly()
		{
			using (DotNETFrameworkComponentsForm picker = new DotNETFrameworkComponentsForm(StateFile(), false))
			{
				picker.Show();
				ListView list = (ListView)picker.Controls["listView1"];
				// The fourth column of a Global Assembly Cache entry must read "Global Assembly
				// Cache".
				Assert.Contains(list.Items.Cast<ListViewItem>(), item => item.Text == "Button" && item.SubItems[3].Text == "Global Assembly Cache");

				// The type is looked up by name and AddAssembly is invoked as a static method,
				// with the file path and a null second argument.
				Type loader = typeof(MyComponent).Assembly.GetType("HostDotNETManager.LoadAssemblies");
				object[] args = { typeof(Dial).Assembly.Location, null };
				ArrayList added = (ArrayList)loader.GetMethod("AddAssembly").Invoke(null, args);
				Assert.Equal(new[] { "Dial" }, added.Cast<MyComponent>().Select(component => component.GetName()));
			}
		}

		[Fact]
		public void PropertyPagesCopyTheControlAndHandEditsToIt()
		{
			using (Form host = new Form())
			using (ControlPropertiesForm pages = new ControlPropertiesForm(HostControl.Create(new Button { Text = "OK", Parent = host }), StateFile()))
			{
				Button live = (Button)host.Controls[0];
				pages.Show();
				PropertyGrid grid = (PropertyGrid)pages.Controls["propertyGrid1"];
				Button copy = (Button)grid.SelectedObject;
				Assert.NotSame(live, copy);
				Assert.Equal("OK", copy.Text);

				// Walks up to the root item so every category's entries can be searched.
				GridItem root = grid.SelectedGridItem;
				while (root.Parent != null)
					root = root.Parent;
				GridItem text = root.GridItems.Cast<GridItem>().SelectMany(category => category.GridItems.Cast<GridItem>()).First(item => item.Label == "Text");
				object[] args = { "Stop", null };
				// SetValue is called by reflection with "Stop"; the live button then changing
				// shows the edit reaches it and not only the copy.
				text.GetType().GetMethod("SetValue").Invoke(text, args);
				Assert.Equal("Stop", live.Text);
			}
		}

		[Fact]
		public void PropertyPagesOpenEmptyWhenTheHostHoldsNoControl()
		{
			IntPtr hostControl = HostControl.Create(new Button());
			// Zeroes the pointer-sized slot at ControlOffset, leaving the host block without a
			// control.
			Marshal.WriteIntPtr(hostControl, HostControl.ControlOffset, IntPtr.Zero);
			using (ControlPropertiesForm pages = new ControlPropertiesForm(hostControl, StateFile()))
			{
				pages.Show();
				Assert.Null(((PropertyGrid)pages.Controls["propertyGrid1"]).SelectedObject);
			}
		}

		[Fact]
		public unsafe void SpyReportsEventsToTheHostUntilDisposed()
		{
			List<string> reported = new List<string>();
			Action<IntPtr, string, object[]> report = (hostControl, name, parameters) => reported.Add(name);
			HostControl.EventFired += report;
			try
			{
				using (Form form = new Form())
				{
					Button button = new Button { Parent = form };
					form.Show();
					CPtrList controls = new CPtrList();
					controls.AddTail(HostControl.Create(button));
					// The callback holds the address of the local list, so that list must stay in
					// scope while the watcher runs.
					SpySharpEventWatcher watcher = new SpySharpEventWatcher("SpyTest", form, new MyEventCallback(&controls), new ArrayList { "Click" });
					button.PerformClick();
					Assert.Equal(new[] { "Click" }, reported);
					// After disposal a second click must add nothing, leaving the single earlier
					// entry.
					watcher.Dispose();
					button.PerformClick();
					Assert.Single(reported);
				}
			}
			finally
			{
				HostControl.EventFired -= report;
			}
		}

		[Fact]
		public unsafe void SpyReportsEventsOfTheChildrenOfEachSameTypedControl()
		{
			List<string> reported = new List<string>();
			// Records the sender's Name, telling which of the same-typed buttons fired.
			Action<IntPtr, string, object[]> report = (hostControl, name, parameters) => reported.Add(((Control)parameters[0]).Name);
			HostControl.EventFired += report;
			try
			{
				using (Form form = new Form())
				{
					// Each button sits in its own Panel, so the two same-typed controls have
					// different parents.
					Button first = new Button { Name = "first", Parent = new Panel { Parent = form } };
					Button second = new Button { Name = "second", Parent = new Panel { Parent = form } };
					form.Show();
					CPtrList controls = new CPtrList();
					controls.AddTail(HostControl.Create(first));
					controls.AddTail(HostControl.Create(second));
					SpySharpEventWatcher watcher = new SpySharpEventWatcher("SpySameTypes", form, new MyEventCallback(&controls), new ArrayList { "Click" });
					first.PerformClick();
					second.PerformClick();
					Assert.Equal(new[] { "first", "second" }, reported);
					watcher.Dispose();
					second.PerformClick();
					Assert.Equal(2, reported.Count);
				}
			}
			finally
			{
				HostControl.EventFired -= report;
			}
		}
	}
}
