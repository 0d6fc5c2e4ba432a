/*
 * Plays the MFC host's part for HostDotNETManager (run under xvfb-run, see README): opens the
 * component picker, adds this program's assembly through Browse... and prints the chosen
 * component; opens the property pages of a live control and edits its Text there; attaches the
 * event spy to a form and prints the events it hands to the host's controls. The user's clicks
 * and typing are played by a timer.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using HostDotNETManager;
using SpySharpLibrary;
using Example;

namespace Example
{
	// A control this program offers to the picker as an added assembly.
	public class Gauge : Control
	{
	}
}

static class HostExample
{
	static Control Find(Form form, string name)
	{
		return form.Controls.Find(name, true)[0];
	}

	// Plays the user: each step runs once, on the first tick at which it finds its window ready.
	static void Play(Func<bool>[] steps)
	{
		int next = 0;
		Timer timer = new Timer();
		timer.Interval = 500;
		timer.Tick += delegate { if (next < steps.Length && steps[next]()) next++; };
		timer.Start();
	}

	unsafe static void Main()
	{
		string state = Path.Combine(Path.GetTempPath(), "HostExample");

		// 1. The component picker.
		DotNETFrameworkComponentsForm picker = new DotNETFrameworkComponentsForm(state + ".components", false);
		ListView list = (ListView)Find(picker, "listView1");
		Play(new Func<bool>[] {
			delegate {
				int fromGAC = 0;
				foreach (ListViewItem item in list.Items)
					if (item.SubItems[3].Text == "Global Assembly Cache") fromGAC++;
				Console.WriteLine("picker lists " + list.Items.Count + " components, " + fromGAC + " from the GAC");
				picker.BeginInvoke((MethodInvoker)delegate { ((Button)Find(picker, "button3")).PerformClick(); });
				return true; },
			delegate {
				// The file dialog: type the path into its file name box and press Open.
				if (Application.OpenForms.Count < 2) return false;
				Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
				foreach (Control control in dialog.Controls)
					if (control is ComboBox && ((ComboBox)control).DropDownStyle == ComboBoxStyle.DropDown)
						control.Text = typeof(Gauge).Assembly.Location;
				foreach (Control control in dialog.Controls)
					if (control is Button && control.Text == "Open")
						((Button)control).PerformClick();
				return true; },
			delegate {
				if (Application.OpenForms.Count > 1) return false;
				Console.WriteLine("after Browse... the picker lists " + list.Items.Count + " components");
				((Button)Find(picker, "button2")).PerformClick();
				return true; } });
		if (picker.ShowDialog() == DialogResult.OK && picker.GetSelectedComponent() != null)
		{
			MyComponent chosen = picker.GetSelectedComponent();
			Console.WriteLine("chosen: " + chosen.GetNamespace() + "." + chosen.GetName() + " from " + chosen.GetAssemblyName().Name);
		}

		// 2. The property pages of a live control.
		Form hostWindow = new Form();
		Button live = new Button();
		live.Name = "live";
		live.Text = "Start";
		TextBox textBox = new TextBox();
		textBox.Top = 40;
		hostWindow.Controls.Add(live);
		hostWindow.Controls.Add(textBox);
		hostWindow.Show();
		IntPtr liveObject = HostControl.Create(live);
		IntPtr textBoxObject = HostControl.Create(textBox);

		ControlPropertiesForm pages = new ControlPropertiesForm(liveObject, state + ".properties");
		PropertyGrid grid = (PropertyGrid)Find(pages, "propertyGrid1");
		Play(new Func<bool>[] {
			delegate {
				if (grid.SelectedGridItem == null) return false;
				GridItem root = grid.SelectedGridItem;
				while (root.Parent != null) root = root.Parent;
				foreach (GridItem category in root.GridItems)
					foreach (GridItem item in category.GridItems)
						if (item.Label == "Text")
						{
							// The grid's own entry takes the typed value, as the editor does.
							object[] args = { "Stop", null };
							item.GetType().GetMethod("SetValue", BindingFlags.Public | BindingFlags.Instance).Invoke(item, args);
						}
				Console.WriteLine("property pages: Text edited to \"Stop\", the live button now says \"" + live.Text + "\"");
				pages.Close();
				return true; } });
		pages.ShowDialog(hostWindow);

		// 3. The event spy on the host's window.
		CPtrList controls = new CPtrList();
		controls.AddTail(liveObject);
		controls.AddTail(textBoxObject);
		HostControl.EventFired += delegate (IntPtr hostControl, string name, object[] parameters) {
			Console.WriteLine("event spy: " + ((Control)parameters[0]).GetType().Name + "." + name);
		};
		SpySharpEventWatcher watcher = new SpySharpEventWatcher("HostWindow", hostWindow, new MyEventCallback(&controls), new ArrayList(new string[] { "Click", "TextChanged" }));
		live.PerformClick();
		textBox.Text = "typed";
		watcher.Dispose();
		Console.WriteLine("event spy detached");
		live.PerformClick();
		hostWindow.Close();
	}
}
