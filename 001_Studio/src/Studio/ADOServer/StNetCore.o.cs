/*
 * Shows a live snapshot of the server's clients, database connections, cursors and commands in a
 * Windows Forms tree, and pools shared database connections by reference count. The form gathers
 * four lists from the server managers, builds one flat group for each, and then moves each cursor
 * under its connection and each connection under its client, matching on the IDs kept in the node
 * tags. The pool keys connections by upper-cased connection string. Callers reuse an open pooled
 * connection or create one through the pool user. Every Open must be balanced by a Close. Protocol
 * errors are raised as an exception that carries a numeric code and a localized message.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.DB;

namespace Studio.ADOServer
{
	public class StConnections :	System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnGC;
		private System.Windows.Forms.Button ExpandAll;
		private System.Windows.Forms.TreeView tvwConnections;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Holds which action the toggle button does next: false means the next click expands every
        /// node, true means it collapses them.
        /// </summary>
        private bool isTreeViewExpanded;

		public StConnections()
		{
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
			this.ExpandAll.Click += new System.EventHandler(this.ExpandAll_Click);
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
			this.ShowInTaskbar = false;
			this.Text = "Database Connections";
			this.Activated += new System.EventHandler(this.StConnections_Activated);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Each list is fetched in its own try block. If one fetch fails, only that array stays
		/// null and only its group is skipped, while the rest of the tree is still drawn. The build
		/// order matters: cursor nodes must exist before connection nodes can take them over, and
		/// connection nodes must exist before clients can take them over.
		/// </summary>
		private void PopulateTree()
		{
			/* get connection list */
			InfoConnection[] infoConnections = null;

			InfoConnectionADO[] infoConnectionsADO = null;
			try 
			{
				infoConnections = StDBConnectionManager.GetConnectionList();
			}
			catch(Exception ex)
			{
				Logger.Log(LogType.error, 0, 0, "Connection list failure.", ex.ToString());
			}

			try 
			{
				infoConnectionsADO = ADO.StDB.GetConnectionList();
			}
			catch(Exception ex)
			{
				Logger.Log(LogType.error, 0, 0, "Object Connection list failure.", ex.ToString());
			}

			/* get query list */
			InfoQuery[]  infoQueries = null;
			try 
			{
				infoQueries = StDBQueryManager.GetQueryList();
			}
			catch(Exception ex)
			{
				Logger.Log(LogType.error, 0, 0, "Query list failure.", ex.ToString());
			}

			/* get client list */
			InfoTcpClient[] infoTcpClients = null;
			try 
			{
				infoTcpClients = StTcpServer.GetList();
			}
			catch(Exception ex)
			{
				Logger.Log(LogType.error, 0, 0, "Client list failure.", ex.ToString());
			}

			/* update tree view : add nodes */
			tvwConnections.BeginUpdate();
			// The tree is rebuilt from scratch on every call, so the expansion state and selection
			// from the last snapshot are lost.
			tvwConnections.Nodes.Clear();

			/*
			 * Node level 1
			 */
			TreeNode nodeTcpClients = tvwConnections.Nodes.Add("Tcp Clients");
			TreeNode nodeConnections = tvwConnections.Nodes.Add("Connections");
			TreeNode nodeCursors = tvwConnections.Nodes.Add("Cursors");
			TreeNode nodeDBConnections = tvwConnections.Nodes.Add("DBConnections");

			/*
			 * DB Connections
			 */
			if(infoConnectionsADO != null)
			{
				for(int i=0; i<infoConnectionsADO.Length; i++)
				{
					// The Tag holds the numeric ID so that a client node can find this node later
					// by its DBConnection value.
					TreeNode node = nodeDBConnections.Nodes.Add("Connection [" + infoConnectionsADO[i].ID.ToString() + "]");	// level 2
					node.Tag =  infoConnectionsADO[i].ID;
					node.Nodes.Add("Database: " + infoConnectionsADO[i].ConnectionString);					// level 3
					node.Nodes.Add("Table: " + infoConnectionsADO[i].Table);								// level 3
					node.Nodes.Add("Rows: " + infoConnectionsADO[i].RowCount.ToString());					// level 3
					node.Nodes.Add("Columns: " + infoConnectionsADO[i].ColumnCount.ToString());				// level 3

					TreeNode commandsNode = node.Nodes.Add("Commands");
					TreeNode queryCmdsNode = commandsNode.Nodes.Add("QueryCommands");
					populateCommandsNode(infoConnectionsADO[i].queryCommands, queryCmdsNode);//insert query commands into tree

					TreeNode addRegCmdsNode = commandsNode.Nodes.Add("AddRegisterCommands");
					populateCommandsNode(infoConnectionsADO[i].addRegisterCommands, addRegCmdsNode);//insert add register commands into tree

					TreeNode updateCmdsNode = commandsNode.Nodes.Add("UpdateCommands");
					populateCommandsNode(infoConnectionsADO[i].updateCommands, updateCmdsNode);//insert update commands into tree

					TreeNode deleteCmdsNode = commandsNode.Nodes.Add("DeleteCommands");
					populateCommandsNode(infoConnectionsADO[i].deleteCommands, deleteCmdsNode);//insert delete commands into tree
				}
			}

			/*
			 * Cursors
			 */
			if(infoQueries != null)
			{
				for(int i=0; i<infoQueries.Length; i++)
				{
					// The ID is shown in hexadecimal, so for example ID 255 gives the label
					// "Cursor [0xFF]".
					TreeNode node = nodeCursors.Nodes.Add("Cursor [0x" + infoQueries[i].ID.ToString("X") + "]");	// level 2
					node.Tag =  infoQueries[i].ID;
					node.Nodes.Add("Command: " + infoQueries[i].SQL);									// level 3
					node.Nodes.Add(string.Format("Last Activity: [{0:G}]", infoQueries[i].LastActivity));				// level 3
					node.Nodes.Add("Rows: " + infoQueries[i].RowCount.ToString());						// level 3
					node.Nodes.Add("Columns: " + infoQueries[i].ColCount.ToString());					// level 3
				}
			}

			/*
			 * DB Connections
			 */
			if(infoConnections != null)
			{
				for(int i=0; i<infoConnections.Length; i++)
				{
					TreeNode node = nodeConnections.Nodes.Add("DB Connection [0x" + infoConnections[i].ID.ToString("X") + "]");	// level 2
					node.Tag =  infoConnections[i].ID;
					// The open time is listed only when it has been set, that is when it is later
					// than DateTime.MinValue.
					if(infoConnections[i].TimeOpen > DateTime.MinValue)
						node.Nodes.Add(string.Format("Open: [{0:G}]", infoConnections[i].TimeOpen));		// level 3

					// move query node from cursor tree to connection tree
					for(int j=0; j<infoConnections[i].QueryIDs.Length; j++)
					{
						// The loop breaks right after the Remove, because the node collection
						// changes during the enumeration and must not be walked any further. A
						// cursor ID with no matching node is skipped, and its cursor stays nowhere
						// but under this connection's list of IDs.
						foreach(TreeNode node2 in nodeCursors.Nodes)
						{
							if((int)node2.Tag == infoConnections[i].QueryIDs[j])
							{
								nodeCursors.Nodes.Remove(node2);
								node.Nodes.Add(node2);
								break;
							}
						}
					}
				}
			}

			/*
			 * Tcp Clients
			 */
			if(infoTcpClients != null)
			{
				for(int i=0; i<infoTcpClients.Length; i++)
				{
					TreeNode nodeClient;
					// The client ID appears in the label only when the client has a remote
					// endpoint; otherwise the node is just called "Client".
					if(infoTcpClients[i].RemoteEndPoint != "")
						nodeClient = nodeTcpClients.Nodes.Add("Client [" + infoTcpClients[i].ID + "]");
					else
						nodeClient = nodeTcpClients.Nodes.Add("Client");

					if(infoTcpClients[i].Type == StConnectionType.StDB)
						nodeClient.Nodes.Add("Type: Function");
					if(infoTcpClients[i].Type == StConnectionType.StudioADO)
						nodeClient.Nodes.Add("Type: Object");

					nodeClient.Nodes.Add(string.Format("Status:{0}", infoTcpClients[i].Status));						// level 3
					if(infoTcpClients[i].RemoteEndPoint != "")
						nodeClient.Nodes.Add("Remote Address: " + infoTcpClients[i].RemoteEndPoint);	// level 3
					if(infoTcpClients[i].LocalEndPoint != "")
						nodeClient.Nodes.Add("Local Address: " + infoTcpClients[i].LocalEndPoint);		// level 3
					nodeClient.Nodes.Add(string.Format("Open: [{0:G}]", infoTcpClients[i].TimeOpen));					// level 3
					nodeClient.Nodes.Add(string.Format("Last: [{0:G}]", infoTcpClients[i].TimeLast));					// level 3

					 // move connection node from connection tree to client tree
					switch(infoTcpClients[i].Type)
					{
						case StConnectionType.StDB: 
							{
								foreach(TreeNode node in nodeConnections.Nodes)
								{
									if((int)node.Tag == infoTcpClients[i].DBConnection)
									{
										nodeConnections.Nodes.Remove(node);
										nodeClient.Nodes.Add(node);
										break;
									}
								}
								break;
							}
						case StConnectionType.StudioADO:
							{
								foreach(TreeNode node in nodeDBConnections.Nodes)
								{
									if((int)node.Tag == infoTcpClients[i].DBConnection)
									{
										nodeConnections.Nodes.Remove(node);
										nodeClient.Nodes.Add(node);
										break;
									}
								}
								break;
							}
					}
				}
			}

			nodeTcpClients.Expand();
			nodeConnections.Expand();
			nodeCursors.Expand();
			nodeDBConnections.Expand();

			// Groups left empty, either because their list was empty or because every child was
			// moved under a client, are removed. "Tcp Clients" is always kept.
			if(nodeCursors.Nodes.Count == 0)
				tvwConnections.Nodes.Remove(nodeCursors);
			if(nodeConnections.Nodes.Count == 0)
				tvwConnections.Nodes.Remove(nodeConnections);
			if(nodeDBConnections.Nodes.Count == 0)
				tvwConnections.Nodes.Remove(nodeDBConnections);

			tvwConnections.EndUpdate();
		}

		/// <summary>
		/// Each command becomes a node whose children are its execution time with milliseconds and
		/// its affected row count. A third child, drawn in red, is added only when the error
		/// message is not empty.
		/// </summary>
		private void populateCommandsNode(System.Collections.Generic.List<cmdInfoItem> commands, TreeNode parentNode)
		{
			foreach (cmdInfoItem commandInfo in commands)
			{
				TreeNode cmdNode = parentNode.Nodes.Add(commandInfo.text);
				cmdNode.Nodes.Add(commandInfo.executedTime.dateTimeToStringWithMiliseconds());
				cmdNode.Nodes.Add(commandInfo.affectedRows.ToString());
				if (commandInfo.errorMsg.Length > 0)
				{
					TreeNode errNode = cmdNode.Nodes.Add(commandInfo.errorMsg);
					errNode.ForeColor = System.Drawing.Color.Red;
				}

			}
		}

		private void buttonRefresh_Click(object sender, System.EventArgs e)
		{
			PopulateTree();
            // The rebuilt tree has only its top-level groups expanded, so the flag is reset and
            // the next toggle click expands everything.
            isTreeViewExpanded = false;
		}

		private bool m_bFirstActivated = true;
		/// <summary>
		/// Activated fires every time the window gets focus. The flag makes only the first
		/// activation fill the tree, and later updates come only from the Refresh button.
		/// </summary>
		private void StConnections_Activated(object sender, System.EventArgs e)
		{
			if (m_bFirstActivated)
			{
				m_bFirstActivated = false;
				PopulateTree();
			}
		}

		private void buttonGC_Click(object sender, System.EventArgs e)
		{
			StTcpServer.DoGC(true);
		}

		private void treeViewCopyAndPast(object sender, KeyEventArgs e)
		{
			// Only the exact Ctrl+C combination is handled. The keystroke is suppressed even when
			// nothing is selected.
			if (e.KeyData == (Keys.C | Keys.Control))
			{
				if (tvwConnections.SelectedNode != null)
                    Clipboard.SetText(tvwConnections.SelectedNode.Text);
				e.SuppressKeyPress = true;
			}
		}

        private void buttonClose_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Each click flips between expanding and collapsing the whole tree, and the button caption
        /// is changed to name the next action.
        /// </summary>
        private void ExpandAll_Click(object sender, EventArgs e)
        {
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

	/// <summary>
	/// Keeps one pooled connection and the number of callers holding it. The creator counts as the
	/// first holder, and the connection is closed and disposed once the count falls to zero.
	/// </summary>
	internal class StDBConnectionPoolItem
	{
#region Constructors
		public StDBConnectionPoolItem(System.Data.IDbConnection connection)
		{
			m_connection = connection;
			m_count = 1;
		}
#endregion
#region Properties
		public System.Data.IDbConnection Instance
		{
			get { return m_connection; }
		}
#endregion
#region Methods
		public System.Data.IDbConnection Get()
		{
			// Each Get must be matched by one Free, otherwise the count never reaches zero and the
			// connection stays open.
			m_count++;
			return m_connection;
		}

		public bool Free()
		{
			m_count--;

			// When the count drops to zero the connection is closed, with any error swallowed, and
			// is always disposed in the finally block. The field is then set to null, so later
			// Free calls only decrease the count further and do nothing else.
			if( m_count <= 0 && m_connection != null )
			{
				try
				{
					try { m_connection.Close(); } catch{};
				}
				finally
				{
					m_connection.Dispose();
					m_connection = null;
				}

				// GC after close behaviour
				if( m_GCOnClose < 0 )
				{
					m_GCOnClose = StDBSettings.GetInt("Performance", "GCOnClose", 0);
					if( m_GCOnClose < 0 )
						m_GCOnClose = 0;						
				}

				if( m_GCOnClose > 0 )
				{
                    System.GC.Collect();
				}
			}
			// Always returns true, whether or not the connection was released.
			return true;
		}

		public bool IsInUse()
		{
			if( m_count > 0 )
				return true;
			return false;
		}
#endregion
#region Fields
		private System.Data.IDbConnection	m_connection;
		private int							m_count;
		private static int				m_GCOnClose			= -1;
#endregion
	}

	public class StDBConnectionPool
	{
		private StDBConnectionPool()
		{
		}

#region Methods
        /// <summary>
        /// Keys are upper-cased, so for example "Server=A" and "server=a" share one pooled
        /// connection. Returns the pooled connection with its count raised, or a new one from
        /// poolUser with a count of 1, or null when poolUser returns null.
        /// </summary>
        internal static System.Data.IDbConnection Open(string sConnectionString, IStDBConnectionPoolUser poolUser)
        {
            string psuedoHash = null;
            System.Data.IDbConnection connection = null;
            string keyString = sConnectionString.ToUpper();

            try
            {
                /* first - intern the string */
                try
                {
                    // The string list gives back the instance that was first stored for a key.
                    // Callers with equal keys therefore lock on the same object, and this
                    // serializes Open for each connection string while different strings can still
                    // open in parallel.
                    System.Threading.Monitor.Enter(m_connectionPoolStrings);
                    if (!m_connectionPoolStrings.Contains(keyString))
                        m_connectionPoolStrings.Add(keyString);
                    int index = m_connectionPoolStrings.IndexOf(keyString);
                    psuedoHash = (string)m_connectionPoolStrings[index];
                }
                catch (System.Exception ex)
                {
                    ADO.StDB.Log(LogType.error, StResourceMgr.GetString("Trace.Error.Access.ConnPool") + " " + ex.Message);
                }
                finally
                {
                    System.Threading.Monitor.Exit(m_connectionPoolStrings);
                }

                // The lock for this key is held until the finally block below, so that only one
                // caller at a time can find the key missing and add it to the pool.
                System.Threading.Monitor.Enter(psuedoHash);
                StDBConnectionPoolItem item = null;
                try
                {
                    System.Threading.Monitor.Enter(m_connectionPool);
                    if (m_connectionPool.ContainsKey(keyString))
                    {
                        item = (StDBConnectionPoolItem)m_connectionPool[keyString];
                        if (item != null)
                            connection = item.Get();
                    }
                    /* connection closed outside the m_connectionPool: reopened in place, since its other holders still count on this item */
                    if (item != null && connection != null && connection.State == System.Data.ConnectionState.Closed)
                    {
                        try { connection.Open(); }
                        catch { Close(sConnectionString); throw; }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(m_connectionPool);
                }
                if (connection == null)
                {
                    connection = poolUser.OpenNewConnection();
                    if (connection != null)
                    {
                        try
                        {
                            System.Threading.Monitor.Enter(m_connectionPool);
                            m_connectionPool.Add(keyString, new StDBConnectionPoolItem(connection));
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_connectionPool);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ADO.StDB.Log(LogType.error, StResourceMgr.GetString("Trace.Error.Create.ConnPool") + " " + ex.Message);
                throw ex;
            }
            finally
            {
                if (psuedoHash != null)
                {
                    System.Threading.Monitor.Exit(psuedoHash);
                }
            }
            return connection;
        }
		/// <summary>
		/// Must receive the same connection string, up to letter case, that was given to Open. A
		/// key that is not in the pool gives a null item and is ignored.
		/// </summary>
		internal static void Close(string connectionString)
		{
			try 
			{
				System.Threading.Monitor.Enter(m_connectionPool);
				string key	= connectionString.ToUpper() ?? "";
				StDBConnectionPoolItem item = (StDBConnectionPoolItem)m_connectionPool[key];
				if( item != null )
				{
					item.Free();
					// The entry is removed from the pool only when Free has released the last
					// holder.
					if( !item.IsInUse() )
					{
                        m_connectionPool.Remove(key);
                    }
				}
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
                System.Threading.Monitor.Exit(m_connectionPool);
            }
		}
#endregion

#region Fields
		/// <summary>
		/// Maps each upper-cased connection string to its pool item, and is guarded by locking the
		/// table itself.
		/// </summary>
		private static System.Collections.Hashtable m_connectionPool = new System.Collections.Hashtable();
		/// <summary>
		/// Stores one string instance for each key, whose only use is as that key's lock object,
		/// and it grows with every new connection string.
		/// </summary>
		private static System.Collections.ArrayList m_connectionPoolStrings = new System.Collections.ArrayList();
#endregion
	}

	internal class StException : System.ApplicationException 
	{
#region Properties
		public int ErrorCode 
		{
			get { return error; }
		}
#region Constructors
		/// <summary>
		/// The numeric code is stored separately from the message, so callers can tell the errors
		/// apart without parsing text.
		/// </summary>
		public StException(StErrors error) : base(GetErrorMessage(error))
		{
			this.error = (int)error;
		}
#endregion
#region Private Methods
		private static string GetErrorMessage(StErrors error)
		{
			switch (error) 
			{
				case StErrors.ProtocolStx:		return StResourceMgr.GetString("ProtocolStx");
				case StErrors.ProtocolSize:	return StResourceMgr.GetString("ProtocolSize");
				case StErrors.ProtocolCmd:		return StResourceMgr.GetString("ProtocolCmd");	
				case StErrors.ProtocolCs:		return StResourceMgr.GetString("ProtocolCmd");	
				case StErrors.ProtocolEtx:		return StResourceMgr.GetString("ProtocolCmd");	
				case StErrors.ProtocolDt:		return StResourceMgr.GetString("ProtocolCmd");	
				// An error value that is not listed gives an exception with an empty message.
				default:				return "";
			}
		}
#endregion

#region Fields
		private int error;
#endregion
	}
#endregion
}
