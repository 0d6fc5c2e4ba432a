/*
 * Writes and reads time-series values through the ArchestrA Historian client for a fixed set of
 * columns, each mapped to one Historian tag. The constructor records each column's name, type,
 * range, unit and description. GetConnection then opens or reuses a cached HistorianAccess and,
 * once per instance, registers the tags and builds the name-to-column map. AddRegister streams
 * values for those tags, while Query fetches cyclic data per tag into m_dataRows, which MoveTo and
 * GetNext walk as a cursor; Query requires SetDecimation to have enabled decimation first.
 * Connections live in static dictionaries shared by every instance, and each connection is locked
 * while it is being used.
 */
using System;
using System.Collections.Generic;
using ArchestrA;

namespace Studio.ADOServer.ADO {
  /// <summary>
  /// The per-column arrays all have the constructor's column count and share one column index,
  /// which StWWRegister.Item and the second element of each query row also use.
  /// </summary>
  internal class StWWConnection
  {
    /// <summary>
    /// Filled by GetConnection; TagKey is set only when AddTag succeeds, and AddRegister reads it
    /// by column index.
    /// </summary>
    private HistorianTag[] m_tags;
    private string[] m_columns;
    private  columnType[] m_columnsType;
    private double[] m_mins;
    private double[] m_maxs;
    private string[] m_units;
    private string[] m_descriptions;
    private StWWConfig m_config;
    /// <summary>
    /// Cursor into m_dataRows: Query sets it to -1 so the first GetNext returns row 0.
    /// </summary>
    private int m_pos;
    private bool m_enableDecimation;
    /// <summary>
    /// Holds twice the interval passed to SetDecimation; Query sends it as the cyclic resolution.
    /// </summary>
    private UInt32 m_decimationInterval;
    /// <summary>
    /// True once this instance has registered its tags on the current connection; cleared when a
    /// tag registration or a streamed write fails, so the next GetConnection registers every tag
    /// again.
    /// </summary>
    private bool m_initialized;

    /// <summary>
    /// Values are cast from the constructor's integer types in declaration order, so 0 is bool, 1
    /// integer, 2 real and 3 string.
    /// </summary>
    private enum  columnType {
        studioBool,
        studioInteger,
        studioReal,
        studioString,
    }


    /// <summary>
    /// Open connections shared by all instances, keyed by GetConnectionKey; online configurations
    /// use this dictionary for queries too.
    /// </summary>
    private static Dictionary<string, HistorianAccess> m_connections_insert = new Dictionary<string, HistorianAccess>();
    /// <summary>
    /// Holds offline query connections only.
    /// </summary>
    private static Dictionary<string, HistorianAccess> m_connections_query = new Dictionary<string, HistorianAccess>();
    /// <summary>
    /// Store-and-forward directory per connection key, recorded the first time a write connection
    /// is created for that key and reused after.
    /// </summary>
    private static Dictionary<string, string> m_connections_store_and_forward_path = new Dictionary<string, string>();

    /// <summary>
    /// Query results, one list per sample: end time, column index, value (string for string
    /// columns, otherwise double) and OPC quality.
    /// </summary>
    private List<List<object>> m_dataRows = new List<List<object>>();
    /// <summary>
    /// Maps upper-case tag names to column indexes, so Query can match result tag names regardless
    /// of case.
    /// </summary>
    private Dictionary<string, int> m_tag_name_to_tag_line = new Dictionary<string, int>();


    /// <summary>
    /// How long CreateConnection keeps polling a pending connection, read once from settings with
    /// 30000 as the default and compared as milliseconds.
    /// </summary>
    private static int CONNECT_TIME_OUT = DB.StDBSettings.GetInt("Communication", "WWConnectTimeOut", 30000);

    /// <summary>
    /// Copies the metadata into arrays sized by columns; types must have at least as many entries,
    /// while mins, maxs, units and descriptions may each be null, giving 0 or an empty string per
    /// column.
    /// </summary>
    public StWWConnection(StWWConfig config, string[] columns, int[] types, double[] mins, double[] maxs, string[] units, string[] descriptions)
    {
      m_config = config;
      m_columns = new string[columns.Length];
      m_tags = new HistorianTag[columns.Length];
      m_columnsType = new columnType[columns.Length];
      m_mins = new double[columns.Length];
      m_maxs = new double[columns.Length];
      m_units = new string[columns.Length];
      m_descriptions = new string[columns.Length];

      // With a namespace the tag name is prefixed, so ns "Plant" and column "Temp" give
      // "Plant.Temp"; otherwise the column name is used unchanged.
      if (config.ns.Length > 0) {
          for (int i = 0; i < columns.Length; i++) {
              m_columns[i] = m_config.ns + "." + columns[i];
              m_columnsType[i] = (columnType)types[i];
              if (mins != null)
                  m_mins[i] = mins[i];
              else
                  m_mins[i] = 0;
              if (maxs != null)
                  m_maxs[i] = maxs[i];
              else
                  m_maxs[i] = 0;
              if (units != null)
                  m_units[i] = units[i];
              else
                  m_units[i] = "";
              if (descriptions != null)
                  m_descriptions[i] = descriptions[i];
              else
                  m_descriptions[i] = "";
          }
      } else {
          for (int i = 0; i < columns.Length; i++) {
              m_columns[i] = columns[i];
              m_columnsType[i] = (columnType)types[i];
              if (mins != null)
                  m_mins[i] = mins[i];
              else
                  m_mins[i] = 0;
              if (maxs != null)
                  m_maxs[i] = maxs[i];
              else
                  m_maxs[i] = 0;
              if (units != null)
                  m_units[i] = units[i];
              else
                  m_units[i] = "";
              if (descriptions != null)
                  m_descriptions[i] = descriptions[i];
              else
                  m_descriptions[i] = "";
          }
      }
    }


    /// <summary>
    /// Returns the shared connection for this config, or null for an invalid config or when no
    /// connection is made; exceptions from opening clear m_initialized and propagate. The first
    /// successful call per instance, and any call after m_initialized was cleared, registers every
    /// column as a LastValue tag.
    /// </summary>
    private HistorianAccess GetConnection(bool query)
    {
        HistorianAccess access = null;
        try
        {
          if (!CheckConfig(m_config)) {
            return null;
          }

          access = CreateConnection(m_config, query);
          if (access == null) {
            m_initialized = false;
            return null;
          }
        }
        catch (Exception ex){
            m_initialized = false;
            throw ex;
        }
        // Checking cached connection
        if (m_initialized) {
            return access;
        }
        // Holding the connection's lock keeps other threads from querying or writing on it while
        // the tags are being added.
        lock (access) {
            // Set before the loop so that a single failed AddTag below can clear it and force full
            // registration on the next call.
            m_initialized = true;
            for (int i = 0; i < m_columns.Length; i++) {
                StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Trying to add tag {0}", m_columns[i]));
                m_tags[i] = new HistorianTag();
                m_tags[i].TagName = m_columns[i];
                m_tags[i].TagDataType = GetHistorianTagType(m_columnsType[i]);
                m_tags[i].TagStorageType = HistorianStorageType.LastValue;
                // Both 0 means no range was given; e.g. min 0 and max 100 set both the EU and raw
                // limits to 0..100, while 0 and 0 leave the tag's range untouched.
                if (m_mins[i] != 0 || m_maxs[i] != 0)
                {
                    m_tags[i].MinEU = m_mins[i];
                    m_tags[i].MinRaw = m_mins[i];
                    m_tags[i].MaxEU = m_maxs[i];
                    m_tags[i].MaxRaw = m_maxs[i];
                }
                // Empty units and descriptions are not sent.
                if (m_units[i].Length > 0)
                    m_tags[i].EngineeringUnit = m_units[i];
                if (m_descriptions[i].Length > 0)
                    m_tags[i].TagDescription = m_descriptions[i];
                uint tagKey = 0;
                HistorianAccessError error;
                try {
                    // A failed add is only logged; its TagKey stays unset, and the map below still
                    // records the column.
                    if (access.AddTag(m_tags[i], out tagKey, out error))
                        m_tags[i].TagKey = tagKey;
                    else {
                        StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Failed to add tag {0}. [{1}]", m_columns[i], error.ErrorDescription));
                        m_initialized = false;
                    }
                } catch (Exception ex) {
                    throw new StADOException(m_config, "AddTag", null, ex.Message);
                }
                // Recorded for every column, including ones whose AddTag failed, and keyed in
                // upper case to match Query's lookups.
                m_tag_name_to_tag_line[m_tags[i].TagName.ToUpper()] = i;
            }
        }
        return access;
    }

    /// <summary>
    /// Accepts -1 through m_dataRows.Count; -1 makes the next GetNext return row 0 and Count makes
    /// it return null. Out-of-range positions return false and leave the cursor unchanged.
    /// </summary>
    internal bool MoveTo(int pos)
    {
      if (pos < -1 || pos > m_dataRows.Count) {
          return false;
      }
      m_pos = pos;
      return true;
    }

    /// <summary>
    /// Advances the cursor first, then returns a copy of that row as an array; returns null when
    /// there are no rows or the cursor has moved past the last one.
    /// </summary>
    internal object[] GetNext()
    {
      if (m_dataRows.Count > 0) { 
          m_pos++;
          if ((m_dataRows.Count <= m_pos) || (m_pos < 0)) {
              return null;
          }
      } else {
          return null;
      }

      return m_dataRows[m_pos].ToArray();
    }

    /// <summary>
    /// Replaces m_dataRows with cyclic samples for every column between start and end, both
    /// converted to local time, and returns the row count. Returns 0 when no connection is
    /// available and -1 when a tag's query cannot start, leaving the rows gathered so far in place.
    /// </summary>
    public int Query(DateTime start, DateTime end)
    {
        if (!m_enableDecimation) {
            throw new StADOException(m_config, "Query", null, "Decimation must be enabled when connecting to Historian.");
        }

        HistorianAccess access = GetConnection(true);
        if (access == null) {
          return 0;
        }
        int retVal;
        // Locking the shared connection keeps this query sequence from interleaving with other
        // users of the same connection.
        lock (access) {
            m_pos = -1;
            m_dataRows.Clear();
            // cont is the index of the next row across all tags, and counter counts the current
            // tag's rows for the log.
            int cont = 0;
            int totalCont = 0;
            // Each column is queried separately, so rows come out grouped by column in column
            // order, not merged by time.
            for (int i = 0; i < m_columns.Length; i++) {
                HistoryQueryArgs args = new HistoryQueryArgs();
                args.TagNames = new System.Collections.Specialized.StringCollection();
                args.TagNames.Add(m_columns[i]);
                args.StartDateTime = start.ToLocalTime();
                args.EndDateTime = end.ToLocalTime();
                // Cyclic retrieval uses the doubled interval: SetDecimation(true, 500) gives a
                // resolution of 1000.
                args.RetrievalMode = HistorianRetrievalMode.Cyclic;
                args.Resolution = m_decimationInterval;
                StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Querying for data=> tag: [{0}], start: {1}, end: {2}, resolution: {3}",
                                m_columns[i], args.StartDateTime, args.EndDateTime, args.Resolution));

                DateTime startTime = DateTime.Now;
                HistoryQuery queryController;
                try {
                    queryController = access.CreateHistoryQuery();
                }
                catch (Exception ex) {
                    throw new StADOException(m_config, "Query", null, ex.Message);
                }
                HistorianAccessError error;
                // A failed start returns -1 at once, without querying the remaining columns.
                if (!queryController.StartQuery(args, out error))
                {
                    StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, String.Format("Error to execute query => tag: [{0}], start: {1}, end: {2}, resolution: {3} [{4}]",
                                m_columns[i], args.StartDateTime, args.EndDateTime, args.Resolution, error.ErrorDescription));

                    return -1;
                }
                int counter = 0;
                while (queryController.MoveNext(out error))
                {
                    // NaN samples produce no row, so a tag can yield fewer rows than cycles.
                    if (!Double.IsNaN(queryController.QueryResult.Value))
                    {
                        m_dataRows.Add(new List<object>());
                        m_dataRows[cont].Add(queryController.QueryResult.EndDateTime);
                        // The result's tag name is mapped back to its column index through the
                        // upper-case map built in GetConnection.
                        m_dataRows[cont].Add(m_tag_name_to_tag_line[queryController.QueryResult.TagName.ToUpper()]);
                        if (m_columnsType[m_tag_name_to_tag_line[queryController.QueryResult.TagName.ToUpper()]] == columnType.studioString)
                            m_dataRows[cont].Add(queryController.QueryResult.StringValue);
                        else
                            m_dataRows[cont].Add(queryController.QueryResult.Value);
                        m_dataRows[cont].Add(queryController.QueryResult.OpcQuality);
                        cont++;
                        counter++;
                    }
                }
                // A failed end is only logged, and the rows already read stay.
                if (!queryController.EndQuery(out error))
                {
                    StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, String.Format("Failed to end query => Error {0}",
                                    error.ErrorDescription));
                }
                StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Finished query => tag: [{0}], Registers: {1}, time: {2}ms",
                                m_columns[i], counter, (DateTime.Now - startTime).TotalMilliseconds));
            }

            retVal = m_dataRows.Count;
        }
        return retVal;

    }

    /// <summary>
    /// Streams each register as one value of the tag at its Item index and returns true only if all
    /// were accepted. A conversion failure returns false after earlier registers were already sent,
    /// and a rejected value also drops the connection as handled below. StADOException propagates;
    /// any other exception inside the lock is logged and gives false.
    /// </summary>
    public bool AddRegister(StWWRegister[] registers)
    {
      HistorianAccess access = GetConnection(false);
      if (access == null) {
        return false;
      } 

      // Set when a rejected write closes the connection, so the finally block removes it from the
      // insert cache.
      bool closed = false;
      try {
      lock (access) {
          HistorianAccessError error;
          try {
              access.CreateHistorianDataValueList(HistorianDataCategory.Stream);

              foreach (StWWRegister register in registers)
              {
                  HistorianDataValue value = new HistorianDataValue();
                  value.TagKey = m_tags[register.Item].TagKey;
                  value.DataValueType = m_tags[register.Item].TagDataType;
                  value.OpcQuality = register.Quality;
                  try
                  {
                      // String tags take the value's text. Every other type goes through its
                      // string form to double, so an int 12 becomes "12" and then 12.0, while
                      // "abc" throws and ends the batch with false.
                      if (value.DataValueType == HistorianDataType.Wide_String || value.DataValueType == HistorianDataType.String)
                      {
                          value.StringValue = Convert.ToString(register.Value);
                      }
                      else
                      {
                          value.Value = double.Parse(Convert.ToString(register.Value));
                      }
                  }
                  catch (Exception e)
                  {
                      StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, String.Format("Error adding data: {0}, {1}, {2}, {3} {4}",
                                        m_columns[register.Item], Convert.ToString(register.Value), value.StartDateTime, register.Quality, e.Message));
                      return false;
                  }
                  // The timestamp is converted to local time, as Query does with its range.
                  value.StartDateTime = register.Timestamp.ToLocalTime();
                  StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Adding data: {0}, {1}, {2}, {3}",
                                    m_columns[register.Item], Convert.ToString(register.Value), value.StartDateTime, register.Quality));

                  // A rejected value marks the tags for re-registration, closes the connection if
                  // it is still connected and flags it for removal from the cache.
                  if (!access.AddStreamedValue(value, out error))
                  {
                      // Connection must be recreated the next time
                      m_initialized = false;

                      HistorianConnectionStatus status = new HistorianConnectionStatus();
                      access.GetConnectionStatus(ref status);
                      if (status.ConnectedToServer)
                      {
                          HistorianAccessError disconnectError;
                          access.CloseConnection(out disconnectError);
                          closed = true;
                      }

                      StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, String.Format("Error adding data: {0}", error.ErrorDescription));

                      return false;
                  }

                  StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Data inserted successfully"));
              }

              return true;
          }
          catch (StADOException ex) {
              throw ex;
          }
          catch (Exception ex) {
              StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, ex.Message);
              return false;
          }
      }
      } finally {
          // The closed connection leaves the cache, outside the lock on it, so the next call recreates it
          if (closed) {
              lock (m_connections_insert) {
                  m_connections_insert.Remove(GetConnectionKey(m_config));
              }
          }
      }
    }

    /// <summary>
    /// Always returns true; the interval is stored doubled, so 500 becomes a resolution of 1000.
    /// </summary>
    public bool SetDecimation(bool enable, int interval)
    {
      m_enableDecimation = enable;
      m_decimationInterval = (uint)(interval * 2);
      return true;
    }


    /// <summary>
    /// Returns the cached connection for the config's key or opens a new one. Online configs share
    /// one dictionary for queries and writes, while offline ones keep them apart. Failures raise an
    /// exception and remove the half-made entry from the cache.
    /// </summary>
    private static HistorianAccess CreateConnection(StWWConfig config, bool query)
    {
        Dictionary<string, HistorianAccess> connections = m_connections_insert;
        if (!config.online) {
            connections = query ? m_connections_query : m_connections_insert;
        }

        string key;
        HistorianAccess access;
        // The dictionary lock covers only lookup and reservation; the slow open below runs under
        // the connection's own lock, so callers for other keys are not blocked.
        lock (connections) {
            key = GetConnectionKey(config);
            if (connections.ContainsKey(key)) {
                HistorianAccess resultAccess = connections[key];
                // Taking this lock makes a caller that finds an entry still held by another thread
                // wait until that thread releases it.
                lock (resultAccess) {
                    return resultAccess;
                }
            }
            // A new connection is attempted only if the host answers a ping or, for online
            // configs, the online web service responds.
            if (!CheckNetworkConnection(config)) {
                throw new StADOException(config, "Connecting to server", null, String.Format("Could not connect to \"{0}\". Please check the network connection.", config.online ? config.configName : config.server));
            }

            access = new HistorianAccess();
            // Cached before opening; the open below holds the connection's lock, which callers
            // taking the cached entry must also acquire.
            connections[key] = access;
        }
        try {
        lock (access) {
            String svr = config.server;
            if (config.online) {
                svr = config.configName;
            }
            StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, "Connecting to server " + svr);
            HistorianConnectionArgs connectionArgs;
            if (config.online) {
                string configFileString = StWWCloudConfigFile.ReadConfigFile(config.configName);
                if (configFileString.Length <= 0) {
                    throw new StADOException(config, "Connecting to online server", null, "Failed to retrieve connection file");
                }
                connectionArgs = new HistorianConnectionArgs(configFileString);
                connectionArgs.ServerName = svr;
            } else {
                connectionArgs = new HistorianConnectionArgs();
                // Offline servers may be written as host:port; e.g. "hist01:32568" sets ServerName
                // to hist01 and TcpPort to 32568, and a port that is not a 16-bit number throws.
                String[] svrs = svr.Split(new char[] { ':' });
                svr = svrs[0];
                connectionArgs.ServerName = svr;
                if (svrs.Length > 1) {
                    connectionArgs.TcpPort = Convert.ToUInt16(svrs[1]);
                }
                connectionArgs.UserName = config.user;
                connectionArgs.Password = config.pass;
            }
            // Write connections get a store-and-forward folder. A marker file is created in
            // machine-scoped isolated storage, under a directory named after the server, and the
            // file's full path is read from the stream's private m_FullPath field by reflection to
            // locate that directory on disk.
            if (!query) { 
                // We gotta create store and forward file 
                try { 
                    connectionArgs.ReadOnly = false; 
                    connectionArgs.MinStoreForwardDuration = 120; 
                    System.IO.IsolatedStorage.IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetMachineStoreForAssembly(); 
                    isoStore.CreateDirectory(svr); 
                    System.IO.IsolatedStorage.IsolatedStorageFileStream isoStream = new System.IO.IsolatedStorage.IsolatedStorageFileStream(svr + "\\studioStoreAndForwardFileServer" + svr + ".txt", System.IO.FileMode.Create, isoStore); 
                    System.IO.StreamWriter userWriter = new System.IO.StreamWriter(isoStream); 
                    userWriter.WriteLine("Historian"); 
                    userWriter.Close(); 
                    isoStream.Close(); 
                    String path = isoStream.GetType().GetField("m_FullPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(isoStream).ToString();
                    lock (m_connections_store_and_forward_path) {
                        // The first directory recorded for a key is kept, and later connections
                        // for the same key reuse it.
                        if (!m_connections_store_and_forward_path.ContainsKey(key)) {
                            m_connections_store_and_forward_path[key] = System.IO.Path.GetDirectoryName(path);
                        }
                        connectionArgs.StoreForwardPath = m_connections_store_and_forward_path[key];
                    }
                    userWriter.Dispose(); 
                    isoStream.Dispose(); 
                } catch (Exception ex) { 
                    throw new StADOException(config, "Creating store and forward file", null, ex.Message);
                } 
            }
            
            DateTime startTime = DateTime.Now;
            HistorianAccessError error = new HistorianAccessError();
            try
            {
                if (!access.OpenConnection(connectionArgs, out error))
                {
                    throw new StADOException(config, "Connecting to server", null, error.ErrorDescription);
                }
            }
            catch (Exception ex)
            {
                throw new StADOException(config, "Connecting to server", null, ex.Message);
            }

            HistorianConnectionStatus status = new HistorianConnectionStatus();
            // Polls once a second until the status is no longer pending; with the default timeout
            // of 30000 that is about 30 polls before the Timeout error.
            while (true)
            {
                access.GetConnectionStatus(ref status);
                if (status.Pending == false) {
                    break;
                }
                StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Connecting to server {0} => Status pending", svr));
                System.Threading.Thread.Sleep(1000);
                
                if (DateTime.Now > startTime.AddMilliseconds(CONNECT_TIME_OUT))
                  throw new StADOException(config, "Connecting to server", null, "Timeout.");
            }
            // A connect that finished but failed is reported with the Historian's own error text.
            if (status.ErrorOccurred) {
                throw new StADOException(config, "Connecting to server", null, status.Error.ErrorDescription);
            }

            StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, String.Format("Connected to Server => Server = {0}, ServerStorage = {1}, StoreForward = {2}",
                                                                            status.ConnectedToServer, status.ConnectedToServerStorage, status.ConnectedToStoreForward));

            StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, "Connected to Historian.");

            return access;
        }
        } catch (Exception) {
            // The access object is cached before it is opened: a failed connect leaves the cache, so the next call tries again
            lock (connections) {
                connections.Remove(key);
            }
            throw;
        }
    }

    /// <summary>
    /// Closes under the connection's lock so the close cannot overlap a write or query on it; the
    /// connection is disposed even when closing fails, after the failure is logged.
    /// </summary>
    private static void WWDisconnect(StWWConfig config, HistorianAccess connection)
    {
        lock (connection) {
            HistorianAccessError error;
            if (!connection.CloseConnection(out error))
            {
                StDB.Log(Studio.ADOServer.Miscellaneous.LogType.information, "Fail closing connection. (" + (config.online ? config.configName : config.server) + ")");
            }
            connection.Dispose();
        }
    }

    /// <summary>
    /// Maps column types to Historian types; studioReal and any unlisted value fall through to
    /// Double.
    /// </summary>
    private HistorianDataType GetHistorianTagType(columnType stType)
    {
        switch (stType) {
            case columnType.studioBool:
                return HistorianDataType.Boolean;
            case columnType.studioInteger:
                return HistorianDataType.Integer;
            case columnType.studioString:
                return HistorianDataType.Wide_String; 
            default:
                break;
        }

        return HistorianDataType.Double;
    }

    /// <summary>
    /// Keeps the clock reading and labels it UTC without converting it: a local 10:00 becomes
    /// 10:00+00:00.
    /// </summary>
    private DateTimeOffset AsUtcDateTimeOffset(DateTime time) 
    {
        return new DateTimeOffset(time.Ticks, TimeSpan.Zero);
    }

    /// <summary>
    /// Online configs are keyed by config name. Offline ones are keyed by the host's first DNS
    /// address (port removed) followed by user and password, so two host names resolving to the
    /// same first address with the same credentials share a connection. Lookup failures become
    /// StADOException.
    /// </summary>
    private static string GetConnectionKey(StWWConfig config)
    {
        if (config.online) {
            return config.configName;
        }
        System.Net.IPAddress[] ipAddresses = null;
        try {
            ipAddresses = System.Net.Dns.GetHostAddresses(config.server.Split(new char[] { ':' })[0]);
        } catch (Exception ex) {
            throw new StADOException(config, "Connecting to server", null, ex.Message);
        }

        return ipAddresses[0].ToString() + config.user + config.pass;
    }

    /// <summary>
    /// Any exception counts as unreachable.
    /// </summary>
    private static bool CheckNetworkConnection(StWWConfig config)
    {
        try {
            if (config.online) {
                using(var webclient = new System.Net.WebClient())
                using(webclient.OpenRead("https://online.wonderware.com")) {
                    return true;
                }
            }
            System.Net.NetworkInformation.Ping myPing = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply reply = myPing.Send(config.server.Split(new char[] { ':' })[0]);
            return (reply.Status == System.Net.NetworkInformation.IPStatus.Success);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Online configs need a config name and offline ones a server; an invalid config is logged and
    /// gives false.
    /// </summary>
    private static bool CheckConfig(StWWConfig config)
    {
        if ((config.online && config.configName.Length > 0)
            || (!config.online && config.server.Length > 0)
            ) {
            return true;
        }
        StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, "Invalid configuration.");
        return false;
    }

    /// <summary>
    /// Closes and disposes every cached connection in both dictionaries, then empties them and the
    /// store-and-forward paths. Errors are logged, not thrown; an exception while clearing the
    /// insert dictionary skips the query dictionary and the paths.
    /// </summary>
    public static void ClearConnectionDictionaries() {
        Action<Dictionary<string, HistorianAccess>> clearConnectionDictionary = (connection_dictionary) => {
            HistorianAccessError error = new HistorianAccessError();
            lock (connection_dictionary) {
                foreach (var entry in connection_dictionary) {
                    // A close failure is only logged, and the connection is still disposed.
                    if (!entry.Value.CloseConnection(out error)) {
                        StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, string.Format("Fail to close connection: {0}", error.ErrorDescription));
                    }
                    entry.Value.Dispose();
                }
                connection_dictionary.Clear();
            }
        };
        try {
            clearConnectionDictionary(m_connections_insert);
            clearConnectionDictionary(m_connections_query);
            lock (m_connections_store_and_forward_path) {
                m_connections_store_and_forward_path.Clear();
            }
        } catch (Exception ex) {
            StDB.Log(Studio.ADOServer.Miscellaneous.LogType.error, string.Format("Fail cleaning connection dictionaries: {0}.", ex.Message));
        }
    }
  }
}
