/*
 * Bridges configured data-server columns to a process historian: it registers each column as a
 * historian tag, reads each tag's history into an in-memory row set and streams live or late
 * values with quality. Connections are opened once per resolved server address and credentials,
 * then cached in process-wide dictionaries, one for query use and one for writing, so every
 * StWWConnection aimed at the same server shares them. GetConnection is the entry point for
 * reading and writing; it validates the configuration, fetches or opens the cached connection,
 * then re-registers the tags so their keys are current. Query fills m_dataRows, which MoveTo and
 * GetNext then walk like a cursor.
 */
using ArchestrA;
using Microsoft.Win32;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Studio.ADOServer.ADO
{
    internal class StWWConnection
    {
        /// <summary>
        /// Column types arrive as plain ints and are cast to this enum, so position matters: 0 is
        /// bool, 1 integer, 2 real and 3 string; any other value falls to Float32 in
        /// GetHistorianTagType.
        /// </summary>
        enum columnType
        {
            studioBool,
            studioInteger,
            studioReal,
            studioString
        };

        /// <summary>
        /// Process-wide caches of open historian connections keyed by GetConnectionKey, kept apart
        /// so writing and reading never share a connection; each dictionary object is also the lock
        /// guarding its own contents.
        /// </summary>
        private static Dictionary<string, HistorianAccess> m_connections_insert = new Dictionary<string, HistorianAccess>();
        private static Dictionary<string, HistorianAccess> m_connections_query = new Dictionary<string, HistorianAccess>();

        /// <summary>
        /// Store-and-forward folder per connection key, recorded on the first write connection and
        /// reused for later ones with the same key.
        /// </summary>
        private static Dictionary<string, string> m_connections_store_and_forward_path = new Dictionary<string, string>();

        /// <summary>
        /// Filled by AddTags; each element carries the TagKey the server returned, which
        /// AddRegister uses to address values, so AddTags must run before any value is written.
        /// </summary>
        private HistorianTag[] m_tags;
        private string[] m_columns;
        private columnType[] m_columnsType;
        private double[] m_mins;
        private double[] m_maxs;
        private string[] m_units;
        private string[] m_descriptions;
        private StWWConfig m_config;
        /// <summary>
        /// Rows built by Query, each holding four values in order: timestamp, column index, value,
        /// OPC quality.
        /// </summary>
        private List<List<object>> m_dataRows = new List<List<object>>();
        /// <summary>
        /// Cursor into m_dataRows; -1 means positioned before the first row, so the next GetNext
        /// returns row 0.
        /// </summary>
        private int m_pos;
        private bool m_enableDecimation;
        /// <summary>
        /// Query resolution sent to the historian; SetDecimation stores twice the interval it is
        /// given.
        /// </summary>
        private uint m_decimationInterval;
        /// <summary>
        /// Maps an upper-cased tag name to its column index so query results, whose tag names may
        /// differ in case, can be matched back to a column.
        /// </summary>
        private Dictionary<String, int> m_tag_name_to_tag_line = new Dictionary<string, int>();
        /// <summary>
        /// Upper bound for string values sent to the historian; longer strings are cut so that,
        /// with Suffix appended, they are exactly MaxLen characters long.
        /// </summary>
        private int MaxLen = 512;
        private string Suffix = "(...)";

        /// <summary>
        /// Shared by all instances; set true after any failed connect or close and false once
        /// GetConnection succeeds.
        /// </summary>
        private static bool m_isFirstConnection = false;
        private static bool isUntrustedConnectionAllowed;
        /// <summary>
        /// Milliseconds; the connect loop adds it with AddMilliseconds and divides it by 1000 only
        /// for the log message.
        /// </summary>
        private readonly static int CONNECT_TIME_OUT;

        /// <summary>
        /// Reads both settings once per process, so a changed setting takes effect only after a
        /// restart.
        /// </summary>
        static StWWConnection()
        {
            isUntrustedConnectionAllowed = StDBSettings.GetAllowUntrustedConnection();
            CONNECT_TIME_OUT = StDBSettings.GetConnectTimeOut();

            if (isUntrustedConnectionAllowed)
            {
                StDB.Log(LogType.warning, "WWAllowUntrustedConnection is enabled: Historian connections will not validate the server's trust/certificate.");
            }
        }

        /// <summary>
        /// Called first by every path that touches the server, so a legacy configuration fails with
        /// an exception before any DNS lookup, ping or connect is tried.
        /// </summary>
        private static void RefuseIfLegacyOnline(StWWConfig config)
        {
            if (config.isLegacyOnline)
            {
                throw new StADOException(config, @"Connecting to server", null,
                    string.Format(@"""{0}"" is a legacy configuration and will not connect.", config.server));
            }
        }

        /// <summary>
        /// Runs an independent test connection on a short-lived HistorianAccess after a real
        /// connect has failed, to tell whether the server is reachable at all. Returns the SDK
        /// error code, where NoError means the test passed, or UnKnown when the test itself throws.
        /// </summary>
        private static HistorianAccessError.ErrorValue ProbeConnection(StWWConfig config, HistorianConnectionArgs connectionArgs)
        {
            StADODiagnostics.ProbeRemoteAccess("Historian", connectionArgs.ServerName, connectionArgs.TcpPort);
            try
            {
                using (var probe = new HistorianAccess())
                {
                    HistorianAccessError probeError;
                    probe.TestConnection(connectionArgs, out probeError);

                    // The SDK can return an error object whose description is empty or reads "No
                    // error type set"; both are treated as success and only a real description is
                    // logged as a failure.
                    if (probeError != null &&
                        !string.IsNullOrEmpty(probeError.ErrorDescription) &&
                        probeError.ErrorDescription != "No error type set")
                    {
                        StDB.Log(LogType.error, string.Format("Test connection to Historian {0} failed => Error code: {1}.", connectionArgs.ServerName, probeError.ErrorCode));
                        StDB.Log(LogType.trace, string.Format("Test connection to Historian {0} failed => Error description: {1}.", connectionArgs.ServerName, probeError.ErrorDescription));
                    }
                    else
                    {
                        StDB.Log(LogType.information, string.Format("Test connection to Historian {0} was successful.", connectionArgs.ServerName));
                    }

                    return probeError.ErrorCode;
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported as UnKnown, which CreateConnection treats like any
                // other failure and turns into an exception.
                StDB.Log(LogType.error, "Failed to test connection to Historian " + connectionArgs.ServerName + ". " + StADODiagnostics.FormatExceptionChain(ex));
                return HistorianAccessError.ErrorValue.UnKnown;
            }
        }

        /// <summary>
        /// Returns a cached connection for this server and credentials when one exists; otherwise
        /// opens a new one, waits up to CONNECT_TIME_OUT for it to settle and caches it. It returns
        /// null only when the connect failed but the follow-up test connection passed, telling the
        /// caller to retry later; every other failure throws StADOException and removes the cache
        /// entry.
        /// </summary>
        private static HistorianAccess CreateConnection(StWWConfig config, bool query)
        {
            RefuseIfLegacyOnline(config);
            StADODiagnostics.Run("Historian", config.server, "aahClientManaged.dll", false);

            Dictionary<string, HistorianAccess> _connections;
            HistorianAccess connection = null;
            HistorianConnectionStatus connectionStatus = new HistorianConnectionStatus();
            string connectionKey;

            if (query)
            {
                _connections = m_connections_query;
            }
            else
            {
                _connections = m_connections_insert;
            }

            // Lookup and insertion happen under one lock so two threads asking for the same key
            // cannot each create a connection.
            lock (_connections)
            {
                connectionKey = GetConnectionKey(config);
                // A cached entry is returned as it stands, without checking its connection status.
                if (_connections.ContainsKey(connectionKey))
                {
                    return _connections[connectionKey];
                }

                // An ICMP ping is tried before any SDK call, so an unreachable host fails fast
                // with a clear message.
                if (!CheckNetworkConnection(config))
                {
                    m_isFirstConnection = true;
                    StADODiagnostics.ProbeRemoteAccess("Historian", config.server, 0);
                    throw new StADOException(config, @"Connecting to server", null,
                        string.Format(@"Could not reach ""{0}"". Please check the network connection.", config.server));
                }

                // The new connection is cached before it is opened; the catch below removes it
                // again if opening throws, so a later call starts fresh.
                connection = new HistorianAccess();
                _connections[connectionKey] = connection;
            }

            try
            {
                // Locking the connection itself serializes setup with other users of the same
                // object, who also lock it while querying or writing.
                lock (connection)
                {
                    bool isSecurityEnabled = StDBSettings.GetIntegratedSecurity();
                    string serverEndpoint = config.server;
                    string parsedServerName;
                    ushort? parsedTcpPort;
                    // A server string may carry a port; the port is applied only when one was
                    // parsed, otherwise the SDK default stays.
                    EndpointParser.ParseServerAndPort(serverEndpoint, out parsedServerName, out parsedTcpPort);

                    HistorianConnectionArgs connArgs = new HistorianConnectionArgs();
                    // Called before any other argument is set so the connection mode, when the SDK
                    // exposes one, is fixed for every later step.
                    EnsureGrpcConnectionMode(connArgs);
                    connArgs.ServerName = parsedServerName;
                    if (parsedTcpPort.HasValue)
                    {
                        connArgs.TcpPort = parsedTcpPort.Value;
                    }

                    StDB.Log(LogType.information, "Connecting to server " + serverEndpoint + "...");

                    // Exactly one authentication method must be in effect: specific credentials
                    // need a non-blank user and integrated security turned off, while without them
                    // integrated security must be on. Any other combination throws before the
                    // connect is tried.
                    if (config.useSpecificCredentials == true)
                    {
                        string user = config.user;
                        if (user.Length <= 0 || user.TrimEnd(' ').Length <= 0)
                        {
                            throw new StADOException(config,
                            "Connecting to historian server", null,
                            "Credentials not provided.");
                        }

                        connArgs.UserName = config.user;
                        connArgs.SecurePassword = config.securePass;
                        if (isSecurityEnabled == true)
                        {
                            throw new StADOException(config,
                            "Connecting to historian server.", null,
                             "Integrated Security not allowed when using specific credentials.");
                        }
                        StDB.Log(LogType.information, "Connecting to server " + connArgs.ServerName + " as user " + connArgs.UserName + ".");
                    }
                    else
                    {
                        if (isSecurityEnabled == false)
                        {
                            throw new StADOException(config,
                            "Connecting to historian server.", null,
                             "Specific credentials not provided. Integrated Security must be enabled.");
                        }
                        connArgs.IntegratedSecurity = isSecurityEnabled;
                    }
                    StDB.Log(LogType.information, "Integrated security is set to " + (connArgs.IntegratedSecurity ? "true" : "false") + ".");

                    // Setting this property is wrapped because it can throw on SDK builds that
                    // lack it; if untrusted connections were requested that is fatal, otherwise
                    // the SDK default trust behavior stays and only a warning is logged.
                    try
                    {
                        connArgs.AllowUnTrustedConnection = isUntrustedConnectionAllowed;
                        if (connArgs.AllowUnTrustedConnection)
                        {
                            StDB.Log(LogType.warning, "WWAllowUntrustedConnection flag is set to true: Historian connections will not validate the server's trust/certificate.");
                        }
                    }
                    catch (Exception)
                    {
                        if (isUntrustedConnectionAllowed)
                        {
                            throw new StADOException(config,
                            "Connecting to historian server", null,
                            "This version of the Historian Access API does not support WWAllowUntrustedConnection flag.");
                        }
                        else
                        {
                            StDB.Log(LogType.warning, "WWAllowUntrustedConnection flag is not supported by this Historian SDK version. Continuing with SDK default trust/certificate behavior.");
                        }
                    }

                    // Only write connections get store-and-forward, so values written while the
                    // server is unreachable can be buffered locally instead of lost.
                    if (!query)
                    {
                        try
                        {
                            connArgs.ReadOnly = false;
                            connArgs.MinStoreForwardDuration = 120;

                            /* Store&forward files will be stored in the common application data folder (c:\ProgramData on
                             * Windows): ArchestRA\Historian\StoreForward\<Server_Name>\ . Each connected remote server gets its own folder and file name.
                             */
                            string storeForwardPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "archestra", "historian", "storeforward", connArgs.ServerName) + Path.DirectorySeparatorChar;
                            Directory.CreateDirectory(storeForwardPath);
                            // A marker file named after the server is rewritten on every new write
                            // connection, which also proves the folder is writable before the SDK
                            // is pointed at it.
                            FileStream fileStream = new FileStream(storeForwardPath + "studioStoreAndForwardFileServer" + connArgs.ServerName + ".txt", FileMode.Create, FileAccess.Write);
                            StreamWriter streamWriter = new StreamWriter(fileStream);
                            streamWriter.WriteLine("Historian");
                            streamWriter.Close();
                            fileStream.Close();

                            lock (m_connections_store_and_forward_path)
                            {
                                if (!m_connections_store_and_forward_path.ContainsKey(connectionKey))
                                {
                                    // GetDirectoryName strips the trailing separator, so for
                                    // server "HIST1" the stored path is
                                    // c:\programdata\archestra\historian\storeforward\HIST1.
                                    m_connections_store_and_forward_path[connectionKey] = Path.GetDirectoryName(storeForwardPath);
                                }
                                connArgs.StoreForwardPath = m_connections_store_and_forward_path[connectionKey];
                            }

                            streamWriter.Dispose();
                            fileStream.Dispose();
                        }
                        catch (Exception e)
                        {
                            // Any failure creating the folder or file aborts the connect, because
                            // a write connection is never opened without a store-and-forward path.
                            StDB.Log(LogType.error, "Failed creating store and forward file. " + StADODiagnostics.FormatExceptionChain(e));
                            throw new StADOException(config,
                            "Creating store and forward file", null,
                            e.Message);
                        }
                    }

                    // Taken before OpenConnection so the timeout below also counts the time the
                    // open call itself took.
                    DateTime connectionStart = DateTime.Now;
                    HistorianAccessError ae = new HistorianAccessError();
                    try
                    {
                        // A false return is only logged; the status loop below decides whether the
                        // connection is usable, since the open may still be pending.
                        if (!connection.OpenConnection(connArgs, out ae))
                        {
                            m_isFirstConnection = true;
                            StDB.Log(LogType.error, string.Format("Failed to open connection to Historian {0} => Error code: {1}.", connArgs.ServerName, ae.ErrorCode));
                            StDB.Log(LogType.trace, string.Format("Failed to open connection to Historian {0} => Error description: {1}.", connArgs.ServerName, ae.ErrorDescription));
                        }
                    }
                    catch (Exception e)
                    {
                        m_isFirstConnection = true;
                        StDB.Log(LogType.error, "Exception opening connection. " + StADODiagnostics.FormatExceptionChain(e));
                        StADODiagnostics.ProbeRemoteAccess("Historian", connArgs.ServerName, 0);
                        throw new StADOException(config,
                        "Connecting to server", null,
                        e.Message);
                    }

                    // Polls the status once a second until it is no longer pending or
                    // CONNECT_TIME_OUT has passed; with 30000 that means about thirty polls before
                    // giving up.
                    bool timedOut = false;
                    while (true)
                    {
                        connection.GetConnectionStatus(ref connectionStatus);
                        if (connectionStatus.Pending == false)
                            break;
                        if (DateTime.Now > connectionStart.AddMilliseconds(CONNECT_TIME_OUT))
                        {
                            StDB.Log(LogType.error, string.Format("Connection to server {0} timed out after {1} seconds.", connArgs.ServerName, CONNECT_TIME_OUT/1000));
                            timedOut = true;
                            break;
                        }
                        StDB.Log(LogType.information, string.Format("Connecting to server {0} => Status pending.", connArgs.ServerName));
                        Thread.Sleep(1000);
                    }

                    if (!timedOut && connectionStatus.ErrorOccurred == true)
                    {
                        StDB.Log(LogType.error, string.Format("Connection status error => Server = {0}, error code: {1}, description: {2}.", connArgs.ServerName, connectionStatus.Error.ErrorCode, connectionStatus.Error.ErrorDescription));
                    }

                    // Only ConnectedToServer decides success; a timed-out or errored connection
                    // falls into the diagnostics branch.
                    if (connectionStatus.ConnectedToServer == true)
                    {
                        StDB.Log(LogType.information, "Connected to Historian " + connArgs.ServerName + ".");
                        return connection;
                    }
                    else
                    {
                        m_isFirstConnection = true;
                        StDB.Log(LogType.error, "Connection to Historian " + connArgs.ServerName + " failed. Initiating diagnostics...");
                        // A passing test connection means the server is reachable and the failure
                        // may be transient, so the unopened connection is dropped from the cache and
                        // disposed, and null is returned for the caller to retry; a failing test
                        // throws.
                        HistorianAccessError.ErrorValue diagnosticConnectionResult = ProbeConnection(config, connArgs);
                        if (diagnosticConnectionResult == HistorianAccessError.ErrorValue.NoError)
                        {
                            StDB.Log(LogType.error, "Test Connection to Historian " + connArgs.ServerName + " succeeded. Trying to reconnect now.");
                            lock (_connections)
                            {
                                _connections.Remove(connectionKey);
                            }
                            connection.Dispose();
                            return null;
                        }
                        else
                        {
                            throw new StADOException(config, @"Connecting to server", null,
                                "Connection to Historian " + connArgs.ServerName + " failed.");
                        }
                    }
                    
                }
            }
            catch (Exception)
            {
                // Any exception, including the ones thrown above, drops the cached entry so the
                // next call attempts a fresh connection.
                lock (_connections)
                {
                    _connections.Remove(connectionKey);
                }
                throw;
            }
        }

        /// <summary>
        /// Sets ConnectionMode through reflection, so it works on SDK builds where
        /// HistorianConnectionArgs has no such property or where it is not writable; in those
        /// cases, or when no suitable enum member exists, the SDK default is left alone. Any
        /// exception is logged as a warning and never stops the connect.
        /// </summary>
        private static void EnsureGrpcConnectionMode(HistorianConnectionArgs connectionArgs)
        {
            try
            {
                PropertyInfo connectionModeProperty = typeof(HistorianConnectionArgs).GetProperty("ConnectionMode");
                if (connectionModeProperty == null || !connectionModeProperty.CanWrite)
                {
                    return;
                }

                Type propertyType = connectionModeProperty.PropertyType;
                if (!propertyType.IsEnum)
                {
                    return;
                }

                string preferredMode = null;
                string[] names = Enum.GetNames(propertyType);
                // "Historian" is preferred over "Grpc" when the enum defines both.
                if (names.Contains("Historian"))
                {
                    preferredMode = "Historian";
                }
                else if (names.Contains("Grpc"))
                {
                    preferredMode = "Grpc";
                }

                if (preferredMode == null)
                {
                    StDB.Log(LogType.warning, "Historian connection mode enum does not expose a GRPC-compatible member; leaving SDK default mode unchanged.");
                    return;
                }

                object connectionModeValue = Enum.Parse(propertyType, preferredMode);
                connectionModeProperty.SetValue(connectionArgs, connectionModeValue, null);
                StDB.Log(LogType.information, "Historian connection mode set to GRPC-compatible mode (" + preferredMode + ").");
            }
            catch (Exception e)
            {
                StDB.Log(LogType.warning, "Unable to set Historian connection mode explicitly. " + StADODiagnostics.FormatExceptionChain(e));
            }
        }

        /// <summary>
        /// Closes and disposes the connection under its own lock so no query or write can be using
        /// it at the same moment; a failed close is logged but the object is still disposed.
        /// </summary>
        private static void WWDisconnect(StWWConfig config, HistorianAccess connection)
        {
            lock (connection)
            {
                HistorianAccessError ae;
                if (!connection.CloseConnection(out ae))
                {
                    StDB.Log(LogType.information, "Fail closing connection. (" + config.server + ")");
                }

                connection.Dispose();
                m_isFirstConnection = true;
            }
        }

        /// <summary>
        /// Builds the cache key from the first DNS address of the server plus the configured user
        /// and secure password, so the same host reached by name or by address shares a connection,
        /// while different credentials get their own. DNS failure is logged, probed and thrown as
        /// StADOException.
        /// </summary>
        private static string GetConnectionKey(StWWConfig config)
        {
            RefuseIfLegacyOnline(config);
            string parsedServerName;
            ushort? parsedTcpPort;
            EndpointParser.ParseServerAndPort(config.server, out parsedServerName, out parsedTcpPort);

            IPAddress[] addresses = null;
            try
            {
                addresses = Dns.GetHostAddresses(parsedServerName);
            }
            catch (Exception e)
            {
                StDB.Log(LogType.error, string.Format("Failed resolving host \"{0}\". {1}.", config.server, StADODiagnostics.FormatExceptionChain(e)));
                StADODiagnostics.ProbeRemoteAccess("Historian", config.server, 0);
                throw new StADOException(config, @"Connecting to server", null, e.Message);
            }

            return addresses[0].ToString()
                + config.user
                + config.securePass;
        }

        /// <summary>
        /// Copies the column metadata into per-column arrays of the same length; the optional
        /// arrays may be null, but types must have an entry for every column, as must any non-null
        /// optional array.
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
            m_retrieval_mode = HistorianRetrievalMode.Cyclic;
            m_isFirstConnection = true;

            // With a non-empty namespace every tag name is prefixed, so namespace "Plant" and
            // column "Temp" become tag "Plant.Temp"; otherwise the column name is used unchanged.
            if (config.ns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    m_columns[i] = m_config.ns + "." + columns[i];
                    m_columnsType[i] = (columnType)types[i];
                    // A null mins, maxs, units or descriptions array makes every column default to
                    // 0 or an empty string, which AddTags reads as not set.
                    if (mins != null)
                    {
                        m_mins[i] = mins[i];
                    }
                    else
                    {
                        m_mins[i] = 0;
                    }
                    if (maxs != null)
                    {
                        m_maxs[i] = maxs[i];
                    }
                    else
                    {
                        m_maxs[i] = 0;
                    }
                    if (units != null)
                    {
                        m_units[i] = units[i];
                    }
                    else
                    {
                        m_units[i] = "";
                    }
                    if (descriptions != null)
                    {
                        m_descriptions[i] = descriptions[i];
                    }
                    else
                    {
                        m_descriptions[i] = "";
                    }

                }
            }
            else
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    m_columns[i] = columns[i];
                    m_columnsType[i] = (columnType)types[i];
                    if (mins != null)
                    {
                        m_mins[i] = mins[i];
                    }
                    else
                    {
                        m_mins[i] = 0;
                    }
                    if (maxs != null)
                    {
                        m_maxs[i] = maxs[i];
                    }
                    else
                    {
                        m_maxs[i] = 0;
                    }
                    if (units != null)
                    {
                        m_units[i] = units[i];
                    }
                    else
                    {
                        m_units[i] = "";
                    }
                    if (descriptions != null)
                    {
                        m_descriptions[i] = descriptions[i];
                    }
                    else
                    {
                        m_descriptions[i] = "";
                    }

                }
            }
        }

        /// <summary>
        /// Returns null, without throwing, when the configuration is invalid or CreateConnection
        /// asked for a retry; callers turn null into 0 rows or a false result.
        /// </summary>
        public HistorianAccess GetConnection(bool query)
        {
            if (!CheckConfig(m_config))
            {
                return null;
            }

            HistorianAccess connection = CreateConnection(m_config, query);
            if (connection == null)
            {
                return null;
            }

            // Tags are re-added on every call, even for a cached connection, which refreshes
            // m_tags and their keys before each query or write.
            AddTags(connection);
            m_isFirstConnection = false;
            return connection;
        }

        /// <summary>
        /// True when the write connection cached for this configuration is connected to the server;
        /// false for an invalid configuration or when no such connection is cached.
        /// </summary>
        internal bool IsConnected()
        {
            HistorianAccess connection;
            lock (m_connections_insert)
            {
                if (!CheckConfig(m_config) || !m_connections_insert.TryGetValue(GetConnectionKey(m_config), out connection))
                {
                    return false;
                }
            }
            HistorianConnectionStatus connectionStatus = new HistorianConnectionStatus();
            connection.GetConnectionStatus(ref connectionStatus);
            return connectionStatus.ConnectedToServer;
        }

        /*
         * Creates the tags on the historian server.
         * The new tags have no value associated, but just the meta data.
         */
        bool AddTags(HistorianAccess connection)
        {
            // Registers every column as a historian tag carrying only metadata and records the key
            // the server returns. Returns false if any AddTag call failed, but still processes the
            // remaining columns.
            bool result = true;
            // Holds the connection's monitor while tags are added so no query or write on the
            // shared connection interleaves with registration.
            Monitor.Enter(connection);
            try
            {
                HistorianAccessError ae;
                for (int i = 0; i < m_columns.Length; i++)
                {
                    StDB.Log(LogType.information, "Trying to add tag " + m_columns[i] + ".");
                    m_tags[i] = new HistorianTag();
                    m_tags[i].TagName = m_columns[i];
                    m_tags[i].TagDataType = GetHistorianTagType(m_columnsType[i]);
                    m_tags[i].TagStorageType = HistorianStorageType.NotSpecified;
                    // Range is applied only when min or max is non-zero; 0 and 0 means no range
                    // was given, so the SDK defaults stay.
                    if (m_mins[i] != 0 || m_maxs[i] != 0)
                    {
                        m_tags[i].MinEU = m_mins[i];
                        m_tags[i].MinRaw = m_mins[i];
                        m_tags[i].MaxEU = m_maxs[i];
                        m_tags[i].MaxRaw = m_maxs[i];
                    }
                    if (m_units[i].Length > 0)
                    {
                        m_tags[i].EngineeringUnit = m_units[i];
                    }
                    if (m_descriptions[i].Length > 0)
                    {
                        m_tags[i].TagDescription = m_descriptions[i];
                    }

                    uint tagKey = 0;
                    // When AddTag fails, tagKey stays 0 and that value is still stored as the tag's
                    // key.
                    if (!connection.AddTag(m_tags[i], out tagKey, out ae))
                    {
                        result = false;
                    }
                    m_tags[i].TagKey = tagKey;
                    // The map is rebuilt here, so Query can only resolve tag names after
                    // GetConnection has run.
                    m_tag_name_to_tag_line[m_tags[i].TagName.ToUpper()] = i;
                }

                //Check all the tags has been tested in header_check, for that reason the below functionality must be outside the previous method
                new Thread(() =>
                {
                    // Waiting for the server to confirm each tag runs on a separate thread so
                    // GetConnection returns without blocking; the thread starts while the lock is
                    // held but polls after it is released.
                    EnsureTagsCreation(connection);
                }).Start();
            }
            finally
            {
                // Exit is guarded so the finally block only releases a monitor this thread
                // actually holds.
                if (Monitor.IsEntered(connection))
                {
                    Monitor.Exit(connection);
                }
            }
            return result;
        }

        /// <summary>
        /// Waits for each registered tag in column order; it must run after AddTags has filled
        /// m_tags.
        /// </summary>
        void EnsureTagsCreation(HistorianAccess connection)
        {
            for (int i = 0; i < m_columns.Length; i++)
            {
                EnsureTagCreatedOnServer(connection, m_tags[i].TagName);
            }
        }

        /**
         * Waits until the server has answered the status request for a
         * history tag.
         */
        internal void EnsureTagCreatedOnServer(HistorianAccess connection, string tagName)
        {
            // Polls every 100 ms with no upper limit, returning only once the server reports the
            // tag status as no longer pending.
            HistorianTagStatus tagStatus = new HistorianTagStatus();
            tagStatus.TagName = tagName;
            while (true)
            {
                connection.GetTagStatusByName(ref tagStatus);
                if (tagStatus.Pending == false)
                    break;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Accepts -1 through Count: -1 rewinds to before the first row, Count places the cursor
        /// past the end, anything else returns false and leaves the cursor unchanged.
        /// </summary>
        internal bool MoveTo(int pos)
        {
            if (pos < -1 || pos > m_dataRows.Count)
            {
                return false;
            }

            m_pos = pos;
            return true;
        }

        /// <summary>
        /// Advances the cursor and returns a copy of that row as an array, so callers cannot change
        /// m_dataRows; once the cursor passes the last row, or when there are no rows, it returns null.
        /// </summary>
        internal object[] GetNext()
        {
            if (m_dataRows.Count > 0)
            {
                m_pos++;
                if (m_dataRows.Count <= m_pos || m_pos < 0)
                {
                    return null;
                }
            }

            return m_dataRows.Count > 0 ? m_dataRows[m_pos].ToArray() : null;
        }

        /**
         * Queries the data of each tag between start and end.
         */
        public int Query(DateTime start, DateTime end)
        {
            // Query always sends a resolution, so decimation must have been enabled through
            // SetDecimation first or it throws.
            if (!m_enableDecimation)
            {
                throw new StADOException(m_config, "Query", null, "Decimation must be enabled when connecting to Historian.");
            }

            // A query connection is used so reads stay separate from the write connection that
            // holds store-and-forward.
            HistorianAccess connection = GetConnection(true);
            if (connection == null)
            {
                return 0;
            }

            lock (connection)
            {
                // Resetting the cursor and clearing rows before querying means a failed query
                // never leaves old rows mixed with new ones.
                m_pos = -1; // No GetRow called yet
                m_dataRows.Clear();
                int registers = 0;
                int rowCount = 0;

                // One history query per tag, so rows are grouped by tag in column order rather
                // than merged by time.
                for (int i = 0; i < m_columns.Length; i++)
                {
                    HistoryQueryArgs qa = new HistoryQueryArgs();
                    qa.TagNames = new System.Collections.Specialized.StringCollection();
                    qa.TagNames.Add(m_columns[i]);
                    // Both bounds go to the SDK as local time; a UTC value is converted, a local
                    // one is left as it is, and one with unspecified kind is treated as UTC.
                    qa.StartDateTime = start.ToLocalTime();
                    qa.EndDateTime = end.ToLocalTime();
                    qa.RetrievalMode = m_retrieval_mode;
                    qa.Resolution = m_decimationInterval;
                    StDB.Log(LogType.information, string.Format("Querying for data=> tag: [{0}], start: {1}, end: {2}, resolution: {3}.", m_columns[i], qa.StartDateTime, qa.EndDateTime, qa.Resolution));
                    HistorianAccessError ae;
                    DateTime startCounter = DateTime.Now;
                    HistoryQuery hq;
                    try
                    {
                        hq = connection.CreateHistoryQuery();
                    }    
                    catch(Exception e)
                    {
                        throw new StADOException(m_config, "Query", null, e.Message);
                    }
                    // A start failure returns -1 at once, leaving rows from earlier tags in
                    // m_dataRows and the remaining tags unqueried.
                    if (!hq.StartQuery(qa, out ae))
                    {
                        StDB.Log(LogType.error, string.Format("Error to execute query => tag: [{0}], start: {1}, end: {2}, resolution: {3} [{4}]", m_columns[i], qa.StartDateTime, qa.EndDateTime, qa.Resolution, ae.ErrorDescription));
                        return -1;
                    }

                    rowCount = 0;
                    while (hq.MoveNext(out ae))
                    {
                        // NaN points are skipped, so a tag may add fewer rows than the historian
                        // returned.
                        if (double.IsNaN(hq.QueryResult.Value) == false)
                        {
                            m_dataRows.Add(new List<object>());
                            // Rows are appended in order, so registers always equals the index of
                            // the row being filled.
                            m_dataRows[registers].Add(hq.QueryResult.EndDateTime);
                            m_dataRows[registers].Add(m_tag_name_to_tag_line[hq.QueryResult.TagName.ToUpper()]);
                            // String columns take StringValue, all others the numeric Value, so
                            // the third slot is a string or a double depending on the column type.
                            if (m_columnsType[m_tag_name_to_tag_line[hq.QueryResult.TagName.ToUpper()]] == columnType.studioString)
                            {
                                m_dataRows[registers].Add(hq.QueryResult.StringValue);
                            }
                            else
                            {
                                m_dataRows[registers].Add(hq.QueryResult.Value);
                            }
                            m_dataRows[registers].Add(hq.QueryResult.OpcQuality);
                            registers++;
                            rowCount++;
                        }
                    }

                    // A failed EndQuery is only logged; the rows already read are kept.
                    if (!hq.EndQuery(out ae))
                    {
                        StDB.Log(LogType.error, string.Format("Failed to end query => Error {0}", ae.ErrorDescription));
                    }

                    StDB.Log(LogType.information, string.Format("Finished query => tag: [{0}], Registers: {1}, time: {2}ms.", m_columns[i], rowCount, (DateTime.Now - startCounter).TotalMilliseconds));
                }

                // Returns the total row count across all tags, 0 when no connection was available.
                return m_dataRows.Count;
            }
        }
        /*
         * Send real-time or late data to the historian
         */
        public bool AddRegister(StWWRegister[] registers)
        {
            // Sends each register as a streamed value on the write connection, in array order,
            // stopping at the first failure; values sent before that failure stay sent. Returns
            // false when no connection is available or any value fails, and rethrows
            // StADOException.
            HistorianAccess connection = GetConnection(false);
            if (connection == null)
            {
                return false;
            }

            lock (connection)
            {
                try
                {
                    HistorianAccessError ae;
                    HistorianDataValueList writeData = connection.CreateHistorianDataValueList(HistorianDataCategory.StreamingActiveInsert);
                    foreach (StWWRegister register in registers)
                    {
                        HistorianDataValue currentData = new HistorianDataValue();
                        // register.Item is the column index given to the constructor and selects
                        // both the tag key and the data type.
                        currentData.TagKey = m_tags[register.Item].TagKey;
                        currentData.DataValueType = m_tags[register.Item].TagDataType;
                        currentData.OpcQuality = register.Quality;

                        try
                        {
                            // Strings longer than MaxLen are cut and suffixed: a 600-character
                            // value keeps its first 507 characters followed by "(...)", 512 in
                            // all.
                            if (currentData.DataValueType == HistorianDataType.WString || currentData.DataValueType == HistorianDataType.String)
                            {
                                string value = Convert.ToString(register.Value);
                                currentData.StringValue = (value != null && value.Length > MaxLen) ? value.Substring(0, MaxLen - Suffix.Length) + Suffix : value;
                            }
                            else
                            {
                                // Numeric values go through their current-culture string form, so
                                // 12.5 becomes "12.5" and then 12.5; a value that does not parse
                                // ends the batch with false.
                                currentData.Value = Double.Parse(Convert.ToString(register.Value));
                            }
                        }
                        catch (Exception e)
                        {
                            StDB.Log(LogType.error, string.Format("Error adding data: {0}, {1}, {2}, {3} {4}", m_columns[register.Item], Convert.ToString(register.Value), currentData.StartDateTime, register.Quality, e.Message));
                            return false;
                        }

                        // Timestamps are sent as local time, the same convention Query uses for
                        // its bounds.
                        currentData.StartDateTime = register.Timestamp.ToLocalTime();

                        StDB.Log(LogType.information, String.Format("Adding data: {0}, {1}, {2}, {3}", m_columns[register.Item], Convert.ToString(register.Value), currentData.StartDateTime, register.Quality));

                        if (!connection.AddStreamedValue(currentData, out ae))
                        {
                            StDB.Log(LogType.error, string.Format("Error adding data: {0}", ae.ErrorDescription));
                            return false;
                        }
                        StDB.Log(LogType.information, string.Format("Stored real-time or late data value for the tag {0} to the server.", m_tags[register.Item].TagName));
                    }
                    return true;
                }
                catch (StADOException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    StDB.Log(LogType.error, StADODiagnostics.FormatExceptionChain(e));
                    return false;
                }
            }
        }

        /// <summary>
        /// Stores twice the given interval as the query resolution, so an interval of 500 gives a
        /// resolution of 1000. Always returns true.
        /// </summary>
        public bool SetDecimation(bool enable, int interval)
        {
            m_enableDecimation = enable;
            m_decimationInterval = (uint)(interval * 2);
            return true;
        }

        /// <summary>
        /// Real columns and any out-of-range type value map to Float32.
        /// </summary>
        private HistorianDataType GetHistorianTagType(columnType stType)
        {
            switch (stType)
            {
                case columnType.studioBool: return HistorianDataType.Boolean;

                case columnType.studioInteger: return HistorianDataType.Int32;

                case columnType.studioString: return HistorianDataType.WString;

                default: return HistorianDataType.Float32;
            }
        }

        /// <summary>
        /// Keeps the ticks and labels them with a zero offset without converting, so 10:00 local
        /// becomes 10:00+00:00.
        /// </summary>
        private DateTimeOffset AsUtcDateTimeOffset(DateTime time)
        {
            return new DateTimeOffset(time.Ticks, new TimeSpan(0));
        }

        /**
         * Sends a ping to the Historian server and checks if it can be reached.
         */
        private static bool CheckNetworkConnection(StWWConfig config)
        {
            // Pings only the host part of the server string; any reply other than Success, or any
            // exception, counts as unreachable.
            RefuseIfLegacyOnline(config);
            string parsedServerName;
            ushort? parsedTcpPort;
            EndpointParser.ParseServerAndPort(config.server, out parsedServerName, out parsedTcpPort);
            try
            {
                Ping netPing = new Ping();
                PingReply pingAnswer = netPing.Send(parsedServerName);
                return pingAnswer.Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /**
         * Checks connection configuration (server, user, passsword) is valid.
         */
        private static bool CheckConfig(StWWConfig config)
        {
            // Valid means a non-empty server and, when specific credentials are used, a non-empty
            // user; a legacy configuration throws instead of returning false.
            RefuseIfLegacyOnline(config);
            if (config.server.Length > 0)
            {
                if (!config.useSpecificCredentials)
                {
                    return true;
                }
                else
                {
                    if (config.user.Length > 0)
                    {
                        return true;
                    }
                }
            }

            StDB.Log(LogType.error, "Invalid configuration, please review the Connection Settings.");
            return false;
        }


        /**
         * Close Historian connections
         */
        public static void ClearConnectionDictionaries()
        {
            // Closes and disposes every cached connection in both dictionaries, each under its own
            // lock, then forgets the store-and-forward paths so the next write connection rebuilds
            // them. Failures are logged, never thrown.
            try
            {
                Action<Dictionary<string, HistorianAccess>> clearDictionary = (connection_dictionary) =>
                {
                    HistorianAccessError ae = new HistorianAccessError();
                    lock (connection_dictionary)
                    {
                        foreach (KeyValuePair<string, HistorianAccess> connection in connection_dictionary)
                        {
                            if (!connection.Value.CloseConnection(out ae))
                            {
                                StDB.Log(LogType.error, string.Format("Fail to close connection: {0}.", ae.ErrorDescription));
                            }
                            connection.Value.Dispose();
                        }
                        connection_dictionary.Clear();
                    }
                };

                clearDictionary(m_connections_insert);
                clearDictionary(m_connections_query);

                //Clean store forward path
                lock (m_connections_store_and_forward_path)
                {
                    // Cleared after the connections so no write connection is left pointing at a
                    // path that is no longer recorded.
                    m_connections_store_and_forward_path.Clear();
                }
            }
            catch (Exception e)
            {
                StDB.Log(LogType.error, string.Format("Fail cleaning connection dictionaries: {0}.", StADODiagnostics.FormatExceptionChain(e)));
            }
            // Set even when cleanup failed, so the next GetConnection behaves like a first
            // connect.
            m_isFirstConnection = true;
        }

        /// <summary>
        /// Set to Cyclic by the constructor and sent with every history query.
        /// </summary>
        private HistorianRetrievalMode m_retrieval_mode;

        /// <summary>
        /// The int is cast straight to the enum, so it must be a value that HistorianRetrievalMode
        /// defines.
        /// </summary>
        internal void SetRetrievalMode(int historianRetrievalMode)
        {
            this.m_retrieval_mode = (HistorianRetrievalMode)historianRetrievalMode;
        }
    }
}
