/*
 * Builds a diagnostic tree of the server's live state from four snapshot lists: TCP clients,
 * function-style connections, cursors, and object-style database connections with their command
 * histories. PopulateTree fetches each list on its own, then creates the top-level groups and
 * re-parents nodes so cursors sit under their owning connection and connections under their owning
 * client, matching nodes by the integer ID kept in Tag. The tree is filled on the first activation
 * and again on Refresh. The expand button toggles between expanding and collapsing, using a flag
 * that Refresh resets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.ADO;

namespace Studio.ADOServer
{
	/// <summary>
	/// Window showing the server's clients, connections and cursors.
	/// </summary>
	public class StConnections : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnGC;
		private System.Windows.Forms.Button ExpandAll;
		private System.Windows.Forms.TreeView tvwConnections;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public StConnections()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StConnections));
			this.tvwConnections = new System.Windows.Forms.TreeView();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnGC = new System.Windows.Forms.Button();
			this.ExpandAll = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// tvwConnections
			// 
			this.tvwConnections.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.tvwConnections.Location = new System.Drawing.Point(0, 0);
			this.tvwConnections.Name = "tvwConnections";
			this.tvwConnections.Size = new System.Drawing.Size(296, 232);
			this.tvwConnections.TabIndex = 0;
			this.tvwConnections.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeViewCopyAndPast);
			
			// 
			// btnRefresh
			// 
			this.btnRefresh.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnRefresh.Location = new System.Drawing.Point(153, 240);
			this.btnRefresh.Name = "Refresh";
			this.btnRefresh.Size = new System.Drawing.Size(64, 24);
			this.btnRefresh.TabIndex = 1;
			this.btnRefresh.Text = "Refresh";
			this.btnRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
			// 
			// btnClose
			// 
			this.btnClose.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnClose.Location = new System.Drawing.Point(224, 240);
			this.btnClose.Name = "Close";
			this.btnClose.Size = new System.Drawing.Size(64, 24);
			this.btnClose.TabIndex = 2;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// btnGC
			// 
			this.btnGC.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnGC.Location = new System.Drawing.Point(8, 240);
			this.btnGC.Name = "GC";
			this.btnGC.Size = new System.Drawing.Size(32, 24);
			this.btnGC.TabIndex = 3;
			this.btnGC.Text = "GC";
			this.btnGC.Click += new System.EventHandler(this.buttonGC_Click);
			// 
			// ExpandAll
			// 
			this.ExpandAll.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.ExpandAll.Location = new System.Drawing.Point(69, 240);
			this.ExpandAll.Name = "ExpandAll";
			this.ExpandAll.Size = new System.Drawing.Size(77, 24);
			this.ExpandAll.TabIndex = 4;
			this.ExpandAll.Text = "Expand All";
			this.ExpandAll.Click += new EventHandler(this.ExpandAll_Click);
			
			// 
			// StConnections
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(296, 269);
			this.Controls.Add(this.ExpandAll);
			this.Controls.Add(this.btnGC);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.btnRefresh);
			this.Controls.Add(this.tvwConnections);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.Name = "StConnections";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Database Connections";
			this.Activated += new System.EventHandler(this.StConnections_Activated);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Each list stays null if its fetch threw; the failure is logged, that section is skipped,
		/// and the rest of the tree is still built.
		/// </summary>
		private void PopulateTree()
		{
			InfoConnection[] connections = null;
			InfoConnectionADO[] dbConnections = null;
			InfoQuery[] queries = null;
			InfoTcpClient[] clients = null;

			try
			{
				connections = StDBConnectionManager.GetConnectionList();
			}
			catch(Exception oEx)
			{
				Logger.Log(LogType.error,0,0,"Connection list failure.", oEx.ToString());

			}
			try
			{
				dbConnections = StDB.GetConnectionList();
			}
			catch(Exception oEx)
			{
				Logger.Log(LogType.error,0,0,"Object Connection list failure.", oEx.ToString());

			}
			try
			{
				queries = StDBQueryManager.GetQueryList();
			}
			catch(Exception oEx)
			{
				Logger.Log(LogType.error,0,0,"Query list failure.", oEx.ToString());
			}
			try
			{
				clients = StTcpServer.GetList();
			}
			catch(Exception oEx)
			{
				Logger.Log(LogType.error,0,0,"Client list failure.", oEx.ToString());
			}

			// init nodes' tree
			tvwConnections.BeginUpdate();
			// The tree is rebuilt from scratch on every call, so entries for clients or cursors
			// that have gone away disappear.
			tvwConnections.Nodes.Clear();

			TreeNode tcpClientsNode = tvwConnections.Nodes.Add("Tcp Clients");
			TreeNode connectionsNode = tvwConnections.Nodes.Add("Connections");
			TreeNode cursorsNode = tvwConnections.Nodes.Add("Cursors");
			TreeNode dbConnectionsNode = tvwConnections.Nodes.Add("DBConnections");

			// connections ADO
			if (dbConnections != null)
			{
				for (int i=0; i < dbConnections.Length; i++)
				{
					TreeNode dbConnectionNode = dbConnectionsNode.Nodes.Add("Connection [" + dbConnections[i].ID.ToString() + "]");
					// The re-parenting loops below cast Tag to int, so every node directly under
					// these groups must carry an int ID here.
					dbConnectionNode.Tag = dbConnections[i].ID;
					dbConnectionNode.Nodes.Add("Database: " + dbConnections[i].ConnectionString);
					dbConnectionNode.Nodes.Add("Table: " + dbConnections[i].Table);
					dbConnectionNode.Nodes.Add("Rows: " + dbConnections[i].RowCount.ToString());
					dbConnectionNode.Nodes.Add("Columns: " + dbConnections[i].ColumnCount.ToString());

					TreeNode commandsNodeADO = dbConnectionNode.Nodes.Add("Commands");
					TreeNode newNodeADO;
					newNodeADO = commandsNodeADO.Nodes.Add("QueryCommands");
					populateCommandsNode(dbConnections[i].queryCommands, newNodeADO);

					newNodeADO = commandsNodeADO.Nodes.Add("AddRegisterCommands");
					populateCommandsNode(dbConnections[i].addRegisterCommands, newNodeADO);

					newNodeADO = commandsNodeADO.Nodes.Add("UpdateCommands");
					populateCommandsNode(dbConnections[i].updateCommands, newNodeADO);

					newNodeADO = commandsNodeADO.Nodes.Add("DeleteCommands");
					populateCommandsNode(dbConnections[i].deleteCommands, newNodeADO);
				}
			}
			
			// queries
			if (queries != null)
			{
				for (int i=0; i < queries.Length; i++)
				{
					// Cursor IDs are shown in hex, for example ID 255 appears as "Cursor [0xFF]".
					TreeNode cursorNode = cursorsNode.Nodes.Add("Cursor [0x" + queries[i].ID.ToString("X") + "]");
					cursorNode.Tag = queries[i].ID;
					cursorNode.Nodes.Add("Command: " + queries[i].SQL);
					cursorNode.Nodes.Add(String.Format("Last Activity: [{0:G}]",queries[i].LastActivity));
					cursorNode.Nodes.Add("Rows: " + queries[i].RowCount.ToString());
					cursorNode.Nodes.Add("Columns: " + queries[i].ColCount.ToString());
				}
			}

			// connections
			if (connections != null)
			{
				for (int i=0; i < connections.Length; i++)
				{
					TreeNode connectionNode;
					if (connections[i].AzureIoTHubConnection)
					{
						connectionNode = connectionsNode.Nodes.Add("IoT hub Connection [0x" + connections[i].ID.ToString("X") + "]");
					}
					else
					{
						connectionNode = connectionsNode.Nodes.Add("DB Connection [0x" + connections[i].ID.ToString("X") + "]");
					}
						
					connectionNode.Tag = connections[i].ID;
					// A TimeOpen equal to DateTime.MinValue is treated as not set, and no Open
					// line is added.
					if(connections[i].TimeOpen > DateTime.MinValue)
					{
						connectionNode.Nodes.Add(String.Format("Open: [{0:G}]",connections[i].TimeOpen));
					}
					
					// For each query ID the connection owns, the matching cursor node moves from
					// Cursors to this connection. Cursors with no owner stay under Cursors, and
					// IDs with no matching cursor are ignored. The break is required because
					// changing a node collection while a foreach enumerates it would throw on the
					// next step.
					for (int j=0; j < connections[i].QueryIDs.Length; j++)
					{
						foreach (TreeNode cursorNode in cursorsNode.Nodes)
						{
							if ((int)cursorNode.Tag == connections[i].QueryIDs[j])
							{
								cursorsNode.Nodes.Remove(cursorNode);
								connectionNode.Nodes.Add(cursorNode);
								break;
							}
						}
					}
				}
			}

			// tcpclients
			if (clients != null)
			{
				for (int i=0; i < clients.Length; i++)
				{
					TreeNode clientNode;
					// A client with an empty remote endpoint is labelled without its ID.
					if(clients[i].RemoteEndPoint != "")
					{
						clientNode = tcpClientsNode.Nodes.Add("Client [" + clients[i].ID.ToString() + "]");
					}
					else
					{
						clientNode = tcpClientsNode.Nodes.Add("Client");
					}
					
                    if (clients[i].Type == StConnectionType.StDB)
                    {
                        clientNode.Nodes.Add("Type: Function");
                    }
                    if (clients[i].Type == StConnectionType.StudioADO)
                    {
                        clientNode.Nodes.Add("Type: Object");
                    }
					clientNode.Nodes.Add(string.Format("Status:{0}",clients[i].Status));
					if(clients[i].RemoteEndPoint != "")
					{
						clientNode.Nodes.Add("Remote Address: " + clients[i].RemoteEndPoint);
					}
					if(clients[i].LocalEndPoint != "")
					{
						clientNode.Nodes.Add("Local Address: " + clients[i].LocalEndPoint);
					}
					if(clients[i].guestID.ToString() != "")
                    {
						clientNode.Nodes.Add("Identity: " + clients[i].guestID.ToString());
                    }
					clientNode.Nodes.Add(String.Format("Open: [{0:G}]",clients[i].TimeOpen));
					clientNode.Nodes.Add(String.Format("Last: [{0:G}]",clients[i].TimeLast));

                    // An StDB client takes its node from Connections and a StudioADO client from
                    // DBConnections, matched on DBConnection. Clients of other types get no
                    // connection child.
                    switch (clients[i].Type)
                    {
                        case StConnectionType.StDB:
                            foreach (TreeNode connectionNode in connectionsNode.Nodes)
                            {
                                if ((int)connectionNode.Tag == clients[i].DBConnection)
                                {
									connectionsNode.Nodes.Remove(connectionNode);
                                    clientNode.Nodes.Add(connectionNode);
                                    break;
                                }
                            }
                            break;
                        case StConnectionType.StudioADO:
                            foreach (TreeNode connectionNode in dbConnectionsNode.Nodes)
                            {
                                if ((int)connectionNode.Tag == clients[i].DBConnection)
                                {
                                    dbConnectionsNode.Nodes.Remove(connectionNode);
                                    clientNode.Nodes.Add(connectionNode);
                                    break;
                                }
                            }
                            break;
                    }
				}
			}

			// expand all
			tcpClientsNode.Expand();
			connectionsNode.Expand();
			cursorsNode.Expand();
			dbConnectionsNode.Expand();

			// remove any empty
			if (cursorsNode.Nodes.Count == 0)
			{ 
				// A group emptied by re-parenting, or one that never had entries, is dropped. Tcp
				// Clients is always kept, even when it is empty.
				tvwConnections.Nodes.Remove(cursorsNode);
			}

			if (connectionsNode.Nodes.Count == 0)
			{
				tvwConnections.Nodes.Remove(connectionsNode);
			}

			if (dbConnectionsNode.Nodes.Count == 0)
			{
				tvwConnections.Nodes.Remove(dbConnectionsNode);
			}

			// done
			tvwConnections.EndUpdate();
		}


		/// <summary>
		/// Each command becomes a node titled with its text, with children for the executed time
		/// and the affected rows. An error child, coloured red, is added only when errorMsg is
		/// non-empty, so errorMsg must not be null.
		/// </summary>
		private void populateCommandsNode(System.Collections.Generic.List<cmdInfoItem> commands, TreeNode parentNode)
		{
			foreach (cmdInfoItem cmd in commands)
            {
				var cmdNode = parentNode.Nodes.Add(cmd.text);
				cmdNode.Nodes.Add(cmd.executedTime.dateTimeToStringWithMiliseconds());
				cmdNode.Nodes.Add(cmd.affectedRows.ToString());
				if (cmd.errorMsg.Length > 0)
				{
					var errorMsgNode = cmdNode.Nodes.Add(cmd.errorMsg);
					errorMsgNode.ForeColor = Color.Red;
				}
			}
		}

		private void buttonRefresh_Click(object sender, System.EventArgs e)
		{
			PopulateTree();
			// The rebuilt tree has only its top groups expanded, so the flag is reset and the next
			// Expand All click expands again.
			isTreeViewExpanded = false;
		}

		/// <summary>
		/// Activated fires every time the window regains focus; this flag limits the automatic fill
		/// to the first time.
		/// </summary>
		private bool m_bFirstActivated = true;
		private bool isTreeViewExpanded;

		private void StConnections_Activated(object sender, EventArgs e)
		{
			if ( m_bFirstActivated )
			{
				m_bFirstActivated = false;
				PopulateTree();
			}
		}

		private void buttonGC_Click(object sender, System.EventArgs e)
		{
			// Forwards the button press to StTcpServer.DoGC.
			StTcpServer.DoGC(true);
		}

		private void treeViewCopyAndPast(object sender,KeyEventArgs e)
		{
			// Only an exact Ctrl+C is handled, and the key press is suppressed even when no node
			// is selected.
			if (e.KeyData == (Keys.Control | Keys.C))
			{
				if (tvwConnections.SelectedNode != null)
				{
					Clipboard.SetText(tvwConnections.SelectedNode.ToString());
				}
				e.SuppressKeyPress = true;
			}	
		}

		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		void ExpandAll_Click(object sender, EventArgs e)
		{
			// The button label and the flag change together, so the next click does the opposite.
			if (!isTreeViewExpanded)
			{
				tvwConnections.ExpandAll();
				ExpandAll.Text = "Colapse All";
				isTreeViewExpanded = true;
			}
			else
			{
				tvwConnections.CollapseAll();
				ExpandAll.Text = "Expand All";
				isTreeViewExpanded = false;
			}
			tvwConnections.EndUpdate();
		}
	}
}
