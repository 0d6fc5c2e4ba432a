/*
 * Shows a dialog whose property grid edits a copy of a hosted control. On load it reads the
 * control from native memory and creates a new component of the same type on a hidden design
 * surface. It then copies the control's property values into that component and hands the copy to
 * the grid. Saved state is loaded first, and the grid's selection and value-change handlers are
 * wired before the copy appears.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Runtime.InteropServices;
 
namespace HostDotNETManager
{
    public partial class ControlPropertiesForm: System.Windows.Forms.Form
    {
        /// <summary>
        /// control_ must point to native memory that holds, at byte offset 80, a pointer that
        /// OnLoad passes to Module1.managedObject to get the hosted control.
        /// </summary>
        public ControlPropertiesForm(IntPtr control_, string saveStateFile)
        {
            control = control_;
            checkSelectedItem = false;
            insidePropertyChange = false;

            InitializeComponent();
            this.saveStateFile = saveStateFile;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
 
        private void InitializeComponent()
        {
            propertyGrid1 = new System.Windows.Forms.PropertyGrid();
            button1 = new System.Windows.Forms.Button();
            panel1 = new System.Windows.Forms.Panel();
            SuspendLayout();
            // 
            // propertyGrid1
            // 
            propertyGrid1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            propertyGrid1.Location = new System.Drawing.Point(12, 12);
            propertyGrid1.Name = "propertyGrid1";
            propertyGrid1.Size = new System.Drawing.Size(298, 326);
            propertyGrid1.TabIndex = 0;
            propertyGrid1.SelectedGridItemChanged  += new SelectedGridItemChangedEventHandler(this.propertyGrid1_SelectedGridItemChanged);
            propertyGrid1.PropertyValueChanged +=new PropertyValueChangedEventHandler (this.OnPropertyValueChanged);


            // 
            // button1
            // 
            button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            button1.Location = new System.Drawing.Point(235, 344);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(75, 23);
            button1.TabIndex = 1;
            button1.Text = "Close";
            button1.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            panel1.Location = new System.Drawing.Point(12, 304);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(217, 62);
            panel1.TabIndex = 2;
            panel1.Visible = false;
            // 
            // ControlPropertiesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(322, 375);
            this.Controls.Add(panel1);
            this.Controls.Add(button1);
            this.Controls.Add(propertyGrid1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ControlPropertiesForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Property Pages";
            this.Load += new System.EventHandler(OnLoad);
            this.FormClosing +=new System.Windows.Forms.FormClosingEventHandler (this.OnFormClosing);
             
            ResumeLayout(false);
        }
        private void OnLoad(System.Object sender, System.EventArgs e)
        {
            LoadOldState();

            DesignSurface doc  = new DesignSurface();
            // Loading with Form as the root gives the surface a designer host and a view; the view
            // is parented into panel1, which stays invisible, so the designer itself is never
            // shown.
            doc.BeginLoad(typeof(System.Windows.Forms.Form));

            System.Windows.Forms.Control designer = (System.Windows.Forms.Control)doc.View;
            designer.Dock = DockStyle.Fill;
            designer.Parent = panel1;

            IDesignerHost host = (IDesignerHost) doc.GetService(typeof(IDesignerHost));
            IntPtr dataSite = Marshal.ReadIntPtr(control, 80);
            System.Windows.Forms.Control o_componentData = null;
            if (dataSite != IntPtr.Zero)
            {
                o_componentData = Module1.managedObject(dataSite);
            }
            if (o_componentData == null)
                return;
            // CreateComponent builds a fresh instance of the control's type, sited in the designer
            // host, so edits in the grid change this copy and not the live control.
            IComponent propertyComponent =host.CreateComponent(o_componentData.GetType());
            // This read uses the same offset as the one above, so o_component is the same control
            // as o_componentData.
            IntPtr componentSite = Marshal.ReadIntPtr(control, 80);
            System.Windows.Forms.Control o_component = null;
            if (componentSite != IntPtr.Zero)
            {
                o_component = Module1.managedObject(componentSite);
            }
            
            CopyProperties(o_component, propertyComponent);
            propertyGrid1.SelectedObject = propertyComponent;
            // Set only after the grid has its object, so it stays false while the grid is being
            // filled.
            checkSelectedItem = true;
        }
        /// <summary>
        /// Copies property values by name in two passes. The first collects every non-null value of
        /// a serializable property type except Visible; the second sets each target property with a
        /// matching name. A property that throws on get or set is traced and skipped, and false
        /// comes back only when enumeration itself fails. Example: a source Button with Text "OK"
        /// and Visible false gives the target Text "OK" and leaves its Visible unchanged.
        /// </summary>
        private bool CopyProperties(System.Object sourceObject, System.Object targetObject)
        {
            try
            {
                Hashtable storedValues = new Hashtable();
                foreach (PropertyDescriptor sp in TypeDescriptor.GetProperties(sourceObject))
                {
                    try
                    {
                        if (sp.PropertyType.IsSerializable)
                        {
                            if (sp.Name.CompareTo("Visible") != 0)
                            {
                                Object value = sp.GetValue(sourceObject);
                                if (value != null)
                                {
                                    storedValues.Add(sp.Name, value);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                    }
                }

                foreach (PropertyDescriptor tp in TypeDescriptor.GetProperties(targetObject))
                {
                    try
                    {
                        if (storedValues.Contains(tp.Name))
                        {
                            Object value = storedValues[tp.Name];
                            if (value != null)
                            {
                                tp.SetValue(targetObject, value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            return true;
        }
 
        // The state file holds the form's bounds and, on a second line, the label of the grid item
        // last selected.
        private void LoadOldState()
        {
            try
            {
                if (saveStateFile == null || !System.IO.File.Exists(saveStateFile))
                    return;
                string[] state = System.IO.File.ReadAllLines(saveStateFile);
                string[] bounds = state[0].Split(' ');
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(int.Parse(bounds[0]), int.Parse(bounds[1]), int.Parse(bounds[2]), int.Parse(bounds[3]));
                if (state.Length > 1 && state[1].Length > 0)
                    selectedItemLabel = state[1];
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
        }

        private void OnFormClosing(System.Object sender, FormClosingEventArgs e)
        {
            try
            {
                System.IO.File.WriteAllLines(saveStateFile, new string[] {
                    Bounds.X + " " + Bounds.Y + " " + Bounds.Width + " " + Bounds.Height, selectedItemLabel ?? "" });
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
        }

        // While the grid is being filled it selects an item of its own: the one kept in the state
        // file is selected instead. Later selections are the user's and are kept.
        private void propertyGrid1_SelectedGridItemChanged(System.Object sender, SelectedGridItemChangedEventArgs e)
        {
            if (e.NewSelection == null)
                return;
            if (checkSelectedItem)
            {
                selectedItemLabel = e.NewSelection.Label;
                return;
            }
            if (selectedItemLabel == null || e.NewSelection.Label == selectedItemLabel)
                return;
            GridItem root = e.NewSelection;
            while (root.Parent != null)
                root = root.Parent;
            foreach (GridItem category in root.GridItems)
                foreach (GridItem item in category.GridItems)
                    if (item.Label == selectedItemLabel)
                    {
                        item.Select();
                        return;
                    }
        }

        // An edit of the copy in the grid is handed to the live control: the top-level property
        // that holds the changed item is set on the control with the copy's new value.
        private void OnPropertyValueChanged(System.Object sender, PropertyValueChangedEventArgs e)
        {
            if (insidePropertyChange)
                return;
            insidePropertyChange = true;
            try
            {
                GridItem item = e.ChangedItem;
                while (item.Parent != null && item.Parent.GridItemType == GridItemType.Property)
                    item = item.Parent;
                IntPtr componentSite = Marshal.ReadIntPtr(control, 80);
                if (componentSite != IntPtr.Zero && item.PropertyDescriptor != null)
                {
                    System.Windows.Forms.Control o_component = Module1.managedObject(componentSite);
                    PropertyDescriptor property = TypeDescriptor.GetProperties(o_component)[item.PropertyDescriptor.Name];
                    if (property != null)
                        property.SetValue(o_component, item.PropertyDescriptor.GetValue(propertyGrid1.SelectedObject));
                }
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
            finally { insidePropertyChange = false; }
        }

        private PropertyGrid propertyGrid1;
        private Button button1;
        private IntPtr control;
        private String saveStateFile;
        private Panel panel1;

        private System.ComponentModel.Container components = null;
        private bool checkSelectedItem;
        private bool insidePropertyChange;
        private string selectedItemLabel;
    }
}
