/*
 * A dialog that lists the control types found by LoadAssemblies and lets the user pick one, which
 * the caller reads through GetSelectedComponent after the dialog closes. On Load it applies texts
 * from the host string table, restores the saved bounds and column widths, shows itself, and then
 * fills the list from the shared component list while the progress bar runs. Browsing for an
 * assembly adds its controls to that shared list and to the view. Closing the form writes the
 * window and column layout back to the state file.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace HostDotNETManager
{
	public partial class DotNETFrameworkComponentsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.ColumnHeader name;
		private System.Windows.Forms.ColumnHeader namespace_;
		/// <summary>
		/// Path of the two-line layout file; when null, nothing is restored, and saving on close
		/// throws and is only traced.
		/// </summary>
		private string saveStateFile;
		private bool disableEventChecked;
		private System.Windows.Forms.ColumnHeader assemblyName;
		private System.Windows.Forms.ColumnHeader directory;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ProgressBar progressBar1;
		/// <summary>
		/// Set only by the OK button, so it stays null after Cancel or when no row is selected;
		/// OnLoad resets it.
		/// </summary>
		private MyComponent selectedComponent;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Text shown in the directory column for components from the global assembly cache, in
		/// place of a folder.
		/// </summary>
		private string textGlobalAssemblyCache;

		public DotNETFrameworkComponentsForm(string saveStateFile, bool disableEventChecked)
		{
			InitializeComponent();
			this.saveStateFile = saveStateFile;
			this.disableEventChecked = disableEventChecked;
			textGlobalAssemblyCache = HostStringTable.LoadString(1001);
		}

		// Texts kept in the host's string table replace those of the resources.
		private void UpdateResourceTexts(Component component, int id)
		{
			string text = HostStringTable.LoadString(id);
			if (text != null)
				TypeDescriptor.GetProperties(component)["Text"].SetValue(component, text);
		}

		// The state file holds the form's bounds and, on a second line, the column widths.
		private void LoadOldState()
		{
			// A missing second line or a bad number throws after the bounds are already set, so
			// the window keeps the restored size while some columns keep their default widths.
			try
			{
				if (saveStateFile == null || !System.IO.File.Exists(saveStateFile))
					return;
				string[] state = System.IO.File.ReadAllLines(saveStateFile);
				string[] bounds = state[0].Split(' ');
				StartPosition = FormStartPosition.Manual;
				Bounds = new Rectangle(int.Parse(bounds[0]), int.Parse(bounds[1]), int.Parse(bounds[2]), int.Parse(bounds[3]));
				string[] widths = state[1].Split(' ');
				// Extra widths, or a file with fewer widths than columns, are tolerated; only the
				// overlapping columns change.
				for (int iter = 0; iter < widths.Length && iter < listView1.Columns.Count; iter++)
					listView1.Columns[iter].Width = int.Parse(widths[iter]);
			}
			catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
		}

		private void OnFormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				string widths = "";
				foreach (ColumnHeader column in listView1.Columns)
					widths += column.Width + " ";
				// Produces, for example, "10 20 640 480" then "120 150 200 300", the format
				// LoadOldState reads back.
				System.IO.File.WriteAllLines(saveStateFile, new string[] {
					Bounds.X + " " + Bounds.Y + " " + Bounds.Width + " " + Bounds.Height, widths.Trim() });
			}
			catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
		}

		private void button3_Click(object sender, EventArgs e)
		{
			if (openFileDialog1.ShowDialog(this) != DialogResult.OK)
				return;

			string errorMessage;
			// A null result means loading failed and carries a message; an empty list means an
			// assembly with the same CodeBase was already loaded.
			ArrayList newComponents = LoadAssemblies.AddAssembly(openFileDialog1.FileName, out errorMessage);
			if (newComponents == null)
			{
				MessageBox.Show(this, errorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			ListViewItem item = null;
			foreach (MyComponent component in newComponents)
			{
				// Rows match on name and namespace only, so a control already listed from another
				// assembly is not added twice.
				item = GetListViewItem(component);
				if (item == null)
					item = AddComponentsInListView(component);
			}
			listView1.Focus();
			// Selects the row of the last component in the list, whether it was newly added or
			// already present.
			if (item != null)
			{
				item.Selected = true;
				item.EnsureVisible();
			}
		}

		private MyComponent GetSelectedComponent(ListViewItem item)
		{
			foreach (MyComponent component in LoadAssemblies.GetComponents())
			{
				if (item.Text != component.GetName())
					continue;
				if (item.SubItems[1].Text != component.GetNamespace())
					continue;
				// Must use the same "Name (Version)" format as AddComponentsInListView, or no
				// component matches and the selection is null.
				if (item.SubItems[2].Text != component.GetAssemblyName().Name + " (" + component.GetAssemblyName().Version.ToString() + ")")
					continue;
				return component;
			}
			return null;
		}

		public MyComponent GetSelectedComponent()
		{
			return selectedComponent;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DotNETFrameworkComponentsForm));
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.listView1 = new System.Windows.Forms.ListView();
			this.name = new System.Windows.Forms.ColumnHeader();
			this.namespace_ = new System.Windows.Forms.ColumnHeader();
			this.assemblyName = new System.Windows.Forms.ColumnHeader();
			this.directory = new System.Windows.Forms.ColumnHeader();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.button3 = new System.Windows.Forms.Button();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// button1
			// 
			resources.ApplyResources(this.button1, "button1");
			this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button1.Name = "button1";
			this.button1.UseVisualStyleBackColor = true;
			// 
			// button2
			// 
			resources.ApplyResources(this.button2, "button2");
			this.button2.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button2.Name = "button2";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// listView1
			// 
			this.listView1.AllowColumnReorder = true;
			resources.ApplyResources(this.listView1, "listView1");
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.name,
            this.namespace_,
            this.assemblyName,
            this.directory});
			this.listView1.FullRowSelect = true;
			this.listView1.HideSelection = false;
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.ShowItemToolTips = true;
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.OnMouseDoubleClick);
			this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.OnColumnClick);
			// 
			// name
			// 
			resources.ApplyResources(this.name, "name");
			// 
			// namespace_
			// 
			resources.ApplyResources(this.namespace_, "namespace_");
			// 
			// assemblyName
			// 
			resources.ApplyResources(this.assemblyName, "assemblyName");
			// 
			// directory
			// 
			resources.ApplyResources(this.directory, "directory");
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "NoBitmap.bmp");
			// 
			// button3
			// 
			resources.ApplyResources(this.button3, "button3");
			this.button3.Name = "button3";
			this.button3.UseVisualStyleBackColor = true;
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// openFileDialog1
			// 
			resources.ApplyResources(this.openFileDialog1, "openFileDialog1");
			this.openFileDialog1.ShowReadOnly = true;
			// 
			// progressBar1
			// 
			resources.ApplyResources(this.progressBar1, "progressBar1");
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Step = 1;
			// 
			// DotNETFrameworkComponentsForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DotNETFrameworkComponentsForm";
			this.ShowIcon = false;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
		}

		private void OnColumnClick(object sender, ColumnClickEventArgs e)
		{
			// Assigning a new sorter re-sorts at once; each click sorts ascending by that column's
			// text.
			listView1.ListViewItemSorter = new ListViewItemComparer(e.Column);
		}

		private void OnDispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
		}

		private ListViewItem AddComponentsInListView(MyComponent component)
		{
			int bitmapIndex = 0;
			if (component.GetToolboxImage() != null)
				bitmapIndex = imageList1.Images.Add(component.GetToolboxImage(), Color.White);

			ListViewItem item = listView1.Items.Add(component.GetName(), bitmapIndex);

			item.SubItems.Add(component.GetNamespace());

			item.SubItems.Add(component.GetAssemblyName().Name + " (" + component.GetAssemblyName().Version.ToString() + ")");

			if (component.IsFromGAC())
			{
				item.SubItems.Add(textGlobalAssemblyCache);
			}
			else
			{
				string directory = component.GetAssemblyName().CodeBase;
				if (directory == null)
					directory = component.GetAssemblyName().Name;

				if (directory.StartsWith("file://"))
					directory = directory.Remove(0, 8);

				int pos = directory.LastIndexOf('/');
				if (pos >= 0)
					directory = directory.Remove(pos, directory.Length - pos);

				directory = directory.Replace('/', '\\');

				item.SubItems.Add(directory);
			}

			return item;
		}

		private ListViewItem GetListViewItem(MyComponent component)
		{
			foreach (ListViewItem item in listView1.Items)
			{
				if (item.Text != component.GetName())
					continue;
				if (item.SubItems[1].Text != component.GetNamespace())
					continue;

				return item;
			}
			return null;
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			// button2 carries DialogResult.OK, so the dialog closes after this handler has stored
			// the choice.
			if (listView1.SelectedItems.Count > 0)
			{
				selectedComponent = GetSelectedComponent(listView1.SelectedItems[0]);
			}
		}

		private void OnMouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// A double click takes the same path as pressing OK, storing the selection and closing
			// the dialog.
			InvokeOnClick(button2, e);
		}

		private void OnLoad(object sender, EventArgs e)
		{
			// Change the text of components.
			UpdateResourceTexts(name,		   1003);
			UpdateResourceTexts(namespace_,    1004);
			UpdateResourceTexts(assemblyName,  1005);
			UpdateResourceTexts(directory,	   1006);
			UpdateResourceTexts(button3,	   1007);
			UpdateResourceTexts(button2,	   1008);
			UpdateResourceTexts(button1,	   1009);
			UpdateResourceTexts(this,		   1002);

			LoadOldState();

			// Showing and repainting before the long, blocking scan lets the window and progress
			// bar appear while assemblies load on this thread.
			Show();

			Update();

			UseWaitCursor = true;

			selectedComponent = null;
			// Only the first call in the process scans the cache, so later dialogs reuse the
			// components already collected.
			LoadAssemblies.Load(progressBar1);

			ArrayList arrayComponents = LoadAssemblies.GetComponents();
			if (arrayComponents != null)
				for (int iter = 0; iter < arrayComponents.Count; iter++)
					AddComponentsInListView((MyComponent)arrayComponents[iter]);

			UseWaitCursor = false;

			progressBar1.Visible = false;

			listView1.Focus();
			if (listView1.Items.Count > 0 && listView1.Items[0] != null)
			{
				listView1.Items[0].Selected = true;
				listView1.Items[0].EnsureVisible();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// base.Dispose runs in finally, so it still runs if releasing the owned
					// components throws.
					OnDispose(disposing);
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
			else
			{
				base.Dispose(disposing);
			}
		}
	}
}
