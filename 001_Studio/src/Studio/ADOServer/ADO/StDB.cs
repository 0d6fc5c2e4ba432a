/*
 * Keeps database and historian connection objects in two hashtables keyed by integer handle, and
 * passes each caller request on to the object stored under that handle. Open and WWOpen hand out a
 * handle by stepping a counter shared by both tables and store the new object. The forwarding
 * methods look the handle up in the database table first; for the cursor calls that historian
 * connections support, they fall back to the historian table. Close removes the handle and
 * destroys the object. The static helpers open ADO.NET connections from a config by rewriting its
 * connection string for each provider, read a table's column names through a schema, and
 * build CREATE TABLE, ALTER TABLE and CREATE INDEX statements to bring a table up to the requested
 * layout.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Threading;
using Microsoft.Data.SqlClient;

using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
  internal class StDB
  {
    /// <summary>
    /// Database connection objects keyed by boxed int handle; Open, Close and GetConnectionList
    /// lock on this instance.
    /// </summary>
    private static readonly Hashtable connections = new Hashtable();
    /// <summary>
    /// Historian connection objects keyed by handle; WWOpen locks on this instance, and Close
    /// removes from it under the same lock.
    /// </summary>
    private static readonly Hashtable wwconnections = new Hashtable();
    /// <summary>
    /// The last handle handed out, shared by both tables; it starts at -1 so the first handle is 0,
    /// and it wraps back to 0 on reaching 0x3FF.
    /// </summary>
    private static int lastKey = -1;
    internal const string biasColumnName = "Bias";
    internal const string mSecSufix = "ms";

    public static int ST_MAX_RET_ROWS = 64000;

    protected StDB()
    {
    }

    /// <summary>
    /// The body is empty, so exceptions passed here are dropped; callers that need a record log the
    /// message themselves.
    /// </summary>
    static void TraceErrorsCE(Exception e)
    {
    }

   
    public static void Log(LogType type, string message)
    {
      // Passes zero for both numeric arguments and an empty detail string.
      Logger.Log(type, 0, 0, message, "");
    }

    public static void LogConnectionString(LogType type, string message, string detail, string connection_string)
    {
      Logger.LogConnectionString(type, 0, 0, message, detail, connection_string);
    }

    /// <summary>
    /// Adds one column to an existing table with ALTER TABLE ... ADD, quoting names and mapping the
    /// numeric type through the provider; returns false on a null connection or a failed statement
    /// and never throws.
    /// </summary>
    internal static bool AddColumn(IDbConnection con, string table, string column, int type, StDBProvider provider)
    {
      try
      {
        if (con == null)
          return false;
        // A bracketed name forces the create branch in EditTable; the brackets are stripped here
        // so the provider can apply its own quoting, e.g. "[Alarms]" becomes "Alarms".
        table = table.Trim(new char[] {'[', ']'});
        string sqlcmd = "ALTER TABLE " + provider.GetTable(table) + " ADD ";
        sqlcmd += provider.GetColumn(column) + " " + provider.GetSqlType(type);
        using (IDbCommand cmd = con.CreateCommand())
        {
          cmd.CommandText = sqlcmd;
          cmd.ExecuteNonQuery();
        }
        return true;
      }
      catch(Exception e)
      {
        TraceErrorsCE(e);
        return false;
      }
    }


    /// <summary>
    /// Fills cols with the upper-cased column names of config.table, read from the connection's own
    /// or else the OLE DB column schema. Returns false for an ODBC connection, for a table with no
    /// columns (for example one that doesn't exist) or on any error, and leaves cols untouched in
    /// those cases.
    /// </summary>
    internal static bool GetTableFields(IDbConnection con, StDBConfig config, ArrayList cols)
    {
      bool external_con = false;
      try
      {
       
        // Another provider's connection (MySqlConnector, Npgsql) reads its own Columns schema,
        // where item 3 is the column name as well: OLE DB is missing under Mono.
        DataTable table = con is DbConnection && !(con is OleDbConnection) && !(con is OdbcConnection)
          ? ((DbConnection)con).GetSchema("Columns", new string[] { null, null, config.table, null }) : null;
        // Otherwise the schema call needs an OleDbConnection, so a null or other non-ODBC
        // connection is replaced by a temporary OLE DB connection built from the config.
        if (table == null && (con == null || !(con is OleDbConnection)))
        {
          if (con is OdbcConnection)
                      return false;

          con = new OleDbConnection();
          // Replaces the token MYSQLCLIENT with MYSQLPROV before the string is opened through OLE
          // DB.
          con.ConnectionString = config.connection.Replace("MYSQLCLIENT", "MYSQLPROV");
          if (config.user != null && config.user.Length > 0)
          {
            System.Text.StringBuilder userPart = new System.Text.StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(userPart, "User ID", config.user, false);
            con.ConnectionString += "; " + userPart;
          }
          if (config.pass != null && config.pass.Length > 0)
          {
            System.Text.StringBuilder passwordPart = new System.Text.StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(passwordPart, "Password", config.pass, false);
            con.ConnectionString += "; " + passwordPart;
          }
          try
          {
            con.Open();
            LogConnectionString(LogType.trace, "Open Database Connection", "Success", con.ConnectionString);

          }
          catch (Exception e)
          {
            LogConnectionString(LogType.error, "Could not open connection.", e.ToString(), con.ConnectionString);
            throw e;
          }


          // Set only after Open succeeds, so the finally block closes just the connection created
          // here and never the caller's connection.
          external_con = true;
        }
        // The restrictions are catalog, schema, table and column, and only the table name is
        // filtered; in each result row, item 3 is COLUMN_NAME.
        if (table == null)
          table = ((OleDbConnection)con).GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, config.table, null });
        if (table == null)
          return false;

        int count = table.Rows.Count;

        if (count == 0)
          return false;

        cols.Clear();
        for (int i = 0; i < count; i++)
          cols.Add(table.Rows[i].ItemArray[3].ToString().ToUpper());
        return true;
      }
      catch (Exception e)
      {
        Log(LogType.error, e.Message);
        return false;
      }
      finally
      {
        if (external_con)
          con.Close();
      }

    }


    /// <summary>
    /// When autoCreate is set, brings config.table up to the requested layout. It records the
    /// columns that already exist in config.colsExist, creates the whole table (with a primary key
    /// and one index) when it is missing or its name is bracketed, and otherwise adds each missing
    /// column. Returns true when the table was created or every missing column was added. columns
    /// and types are parallel arrays; keys and indexes hold positions in columns; colsExist needs
    /// at least columns.Length entries.
    /// </summary>
    internal static bool EditTable(IDbConnection con, StDBConfig config, string[] columns, int[] types, int[] keys, int[] indexes)
    {
      if (!config.autoCreate)
        return false;

      Log(LogType.information, StResourceMgr.GetString("Trace.Editing.Table") + " " + config.ToString());

      bool external_con = false;
      // With no caller connection, one is opened here and closed in finally; OpenConnection throws
      // if it can't open, and that exception escapes because this happens before the try.
      if (con == null)
      {
        con = OpenConnection(config);
        external_con = true;
      }
      string table = config.table;

      ArrayList existingCols = new ArrayList();
      // A false result leaves tableExist and colsExist unchanged, so the table counts as missing
      // only if tableExist was already false.
      if (GetTableFields(con, config, existingCols))
      {
        config.tableExist = true;
        for (int i = 0; i < columns.Length; i++)
        {
          string col = columns[i].ToUpper();
          if (existingCols.Contains(col))
            config.colsExist[i] = true;
        }//for
      }


      try
      {

        StDBProvider provider = StDBProvider.GetProvider(config.connection);
        if (con == null)
        {
          Log(LogType.error, StResourceMgr.GetString("Trace.Invalid.Provider") + " " + config.ToString());
          return false;
        }

        bool create_table = (!config.tableExist && config.autoCreate);
        // Example: a table named "[Log]" always takes this branch even when the table exists; if
        // CREATE TABLE then fails, the failure is logged and control falls through to adding
        // columns.
        if (create_table || (table[0] == '[' && table.EndsWith("]")))
        {//create table
          table = table.Trim(new char[] {'[', ']'});
          string sqlcmd = "CREATE TABLE " + provider.GetTable(table) + "( ";
          for (int i = 0; i < columns.Length; i++)
            sqlcmd += provider.GetColumn(columns[i]) + " " + provider.GetSqlType(types[i]) + ", ";
          // Removes the trailing ", " after the last column, e.g. "T( A INT, B INT, " becomes "T(
          // A INT, B INT".
          sqlcmd = sqlcmd.TrimEnd(new char[] {',', ' '});
          // Each keys entry is a position in columns, giving a clause like ", PRIMARY KEY( A, B
          // )"; disablePK leaves the clause out.
          if (keys != null && keys.Length > 0 && !config.disablePK)
          {//Primary key
            sqlcmd += ", PRIMARY KEY( ";
            for (int i = 0; i < keys.Length; i++)
              sqlcmd += provider.GetColumn(columns[keys[i]]) + ", ";
            sqlcmd = sqlcmd.TrimEnd(new char[] {',', ' '});
            sqlcmd += " )";
          }
          sqlcmd += " )";
          // The create result overwrites tableExist, which controls both the index step and the
          // early return.
          config.tableExist = ExecuteCommand(con, sqlcmd);
          if (config.tableExist && indexes != null)
          {//create index
            // Every created table gets an index named SEARCH_INDEX; if it can't be created, that
            // is only logged and the result doesn't change.
            sqlcmd = "CREATE INDEX SEARCH_INDEX ON " + provider.GetTable(table) + "(";
            for (int i = 0; i < indexes.Length; i++)
              sqlcmd += provider.GetColumn(columns[indexes[i]]) + ", ";
            sqlcmd = sqlcmd.TrimEnd(new char[] {',', ' '});
            sqlcmd += ")";
            if (!ExecuteCommand(con, sqlcmd))
              Log(LogType.error, StResourceMgr.GetString("Trace.Table.IndexFailCreate") + "  " + config.ToString() + "(" + sqlcmd + ")");
            else
              Log(LogType.information, StResourceMgr.GetString("Trace.Table.IndexCreated") + " " + config.ToString() + "(" + sqlcmd + ")");

          }
          if (config.tableExist)
          {//created
            Log(LogType.information, StResourceMgr.GetString("Trace.Table.Created") + " " + config.ToString());
            // The new table already has every requested column, so the per-column step is skipped.
            return true;
          }
          else Log(LogType.error, StResourceMgr.GetString("Trace.Table.FailCreate") + " " + config.ToString());
        }//create table

        // Stays true unless an ALTER fails; the loop still tries every remaining column after a
        // failure.
        bool added = true;

        Log(LogType.information, StResourceMgr.GetString("Trace.Adding.Columns") + " " + config.ToString());
        for (int i = 0; i < columns.Length; i++)
        {//create columns
          // Columns that GetTableFields found are skipped.
          if (!config.colsExist[i])
            if (!AddColumn(con, table, columns[i], types[i], provider))
              added = false;

        }
        Log(LogType.information, StResourceMgr.GetString("Trace.End.Adding.Columns") + config.ToString());
        return added;
      }
      
      catch (Exception e)
      {
        TraceErrorsCE(e);
        Log(LogType.error, e.Message);
        return false;
      }
      finally
      {
        // Closes only a connection this method opened, and only if it is still open.
        if(external_con && con!=null && con.State!=ConnectionState.Closed)
          con.Close();      
      }
      
    }

    /// <summary>
    /// Runs one non-query statement while holding the monitor of the connection object, so callers
    /// that share a connection run their commands one at a time. Errors are logged with the SQL
    /// text and reported as false.
    /// </summary>
    internal static bool ExecuteCommand(IDbConnection con, string sqlcmd)
    {
      try
      {
        Monitor.Enter(con);
        using (IDbCommand cmd = con.CreateCommand())
        {
          cmd.CommandText = sqlcmd;
          cmd.ExecuteNonQuery();
        }
        return true;
      }
      catch (Exception e)
      {
        
        Log(LogType.error, e.Message + "[" + sqlcmd + "]");
        TraceErrorsCE(e);
        return false;
      }
      finally { Monitor.Exit(con); }
    }

    internal static IDbConnection OpenConnection(StDBConfig config)
    {
      // Lets the provider be chosen from the connection string itself.
      return OpenConnection(config, null);
    }

    /// <summary>
    /// Creates the provider's connection class, rewrites the stored connection string for that
    /// class, appends user and password, and opens the connection. Returns null only when the class
    /// can't be created; throws StADOException when the string is rejected or Open fails.
    /// </summary>
    internal static IDbConnection OpenConnection(StDBConfig config, StDBProvider provider)
    {
      if (provider == null) provider = StDBProvider.GetProvider(config.connection);

      IDbConnection con = provider.GetConnectionClass();
      if (con == null)
      {
        Log(LogType.error, StResourceMgr.GetString("Trace.Error.Create.Connection.Class") + " [" + provider.ConnectionClass + "] " + config.ToString());
        return null;
      }

      try
      {

        string connectionString = "";
        // An OLE DB connection takes the stored string as is, including its Provider= part.
        if (con is OleDbConnection)
        {
          connectionString = config.connection;
        }
        else
        {
          // For other classes, the string is split on ";", every part containing PROVIDER= is
          // dropped, and the remaining parts are joined again with ";".
          string[] parts = config.connection.Split(new char[] {';'});
          for (int i = 0; i < parts.Length; i++)
          {
            if (parts[i].ToUpperInvariant().IndexOf("PROVIDER=") < 0)
            {
              if (provider.Name.CompareTo("MYSQLPROV") == 0)
              {
                String compare = parts[i].ToUpper();
                // For MYSQLPROV, parts that mention Extended Properties or Integrated Security are
                // also dropped.
                if (compare.IndexOf("EXTENDED PROPERTIES=") >= 0 || compare.IndexOf("INTEGRATED SECURITY=") >= 0)
                  continue;
              }
              // For SqlClient, OLE DB-style parts become SqlClient keywords: any part mentioning
              // Use Encryption for Data becomes Encrypt=true, and DataTypeCompatibility=80 becomes
              // Type System Version=SQL Server 2005. Parts mentioning Server SPN, and a part that
              // is exactly Connect Time, are dropped.
              if (con.GetType().FullName == "System.Data.SqlClient.SqlConnection" ||
                       con.GetType().FullName == "Microsoft.Data.SqlClient.SqlConnection")
              {
                String check = parts[i].ToUpper().Trim();
                if (check.IndexOf("USE ENCRYPTION FOR DATA") >= 0)
                  parts[i] = "Encrypt=true";
                if (check.IndexOf("TRUST SERVER CERTIFICATE") >= 0)
                  parts[i] = "TrustServerCertificate=" + parts[i].Substring(parts[i].IndexOf('=') + 1);
                if (check.IndexOf("SERVER SPN") >= 0 || check.Equals("CONNECT TIME"))
                  continue;
                if (check.Equals("DATATYPECOMPATIBILITY=80"))
                  parts[i] = "Type System Version=SQL Server 2005";
              }
              if (connectionString.Length > 0) connectionString += ";";
              connectionString += parts[i];
            }//if
          }//for
        }//else


        // ODBC gets Data Source renamed to DSN. For MYSQLPROV, Data Source becomes Database before
        // Location becomes Data Source; if the order were reversed, the new Data Source would also
        // be turned into Database.
        if (con is OdbcConnection)
          connectionString = connectionString.Replace("Data Source", "DSN").Trim(new char[] { ' ' });
        else if (provider.Name.CompareTo("MYSQLPROV") == 0) {
          connectionString = connectionString.Replace("Data Source", "Database").Trim(new char[] { ' ' }); // Convert existing property
          connectionString = connectionString.Replace("Location", "Data Source").Trim(new char[] { ' ' });
        }
        con.ConnectionString = connectionString;
      }
      catch (Exception e)
      {
        throw new StADOException(config, null, e);
      }



      // Credentials are appended after the rewrite, so the filtering never touches them, quoted
      // by the provider's connection string rules where needed; user and pass must be non-null here.
      if (config.user.Length > 0)
      {
        System.Text.StringBuilder userPart = new System.Text.StringBuilder();
        DbConnectionStringBuilder.AppendKeyValuePair(userPart, "User ID", config.user, con is OdbcConnection);
        con.ConnectionString += "; " + userPart;
      }
      if (config.pass.Length > 0)
      {
        System.Text.StringBuilder passwordPart = new System.Text.StringBuilder();
        DbConnectionStringBuilder.AppendKeyValuePair(passwordPart, "Password", config.pass, con is OdbcConnection);
        con.ConnectionString += "; " + passwordPart;
      }
      try
      {
        con.Open();
        LogConnectionString(LogType.trace, "Open Database Connection", "Success", con.ConnectionString);
        return con;
      }
      catch (Exception e)
      {

        Log(LogType.error, e.Message + " " + config.ToString());
        LogConnectionString(LogType.error, "Could not open connection.", e.ToString(), con.ConnectionString);
        throw new StADOException(config, null, e);
      }
    }



    /// <summary>
    /// Wraps the config in a new StDBConnection, stores it under a free handle and returns that
    /// handle, or -1 if construction or storing fails. Handles run from 0 to 0x3FE, and the search
    /// starts just after the last handle handed out.
    /// </summary>
    internal static int Open(StDBConfig config, string[] columns, int[] types, int[] keys, int[] indexes)
    {
      try
      {
        StDBConnection stcon = new StDBConnection(config, columns, types, keys, indexes);
        Monitor.Enter(connections);
        // Checks up to 0x3FF candidates, e.g. with lastKey at 0x3FE the next candidate is 0x3FF,
        // which wraps to 0; a key held by a historian handle is skipped as well. If every handle is
        // taken, the loop ends on a key already in use; Add throws when it is a database handle,
        // and the result is -1.
        for (int i = 0; i < 0x3FF; i++)
        {
          lastKey++; if (lastKey >= 0x3FF) lastKey = 0;
          if (!connections.ContainsKey(lastKey) && !wwconnections.ContainsKey(lastKey))
            break;
        }

        connections.Add(lastKey, stcon);
        return lastKey;

      }

      catch (Exception e)
      {
        TraceErrorsCE(e);
        Log(LogType.error, e.Message);
        return -1;
      }
      finally
      {
        // The constructor runs before the lock is taken, so a failure there leaves nothing to
        // release.
        if (Monitor.IsEntered(connections))
          Monitor.Exit(connections);
      }

    }

    public static bool IsConnected(int handle)
    {
      // Returns false for an unknown handle as well as for a disconnected one; a historian handle
      // answers for its write connection.
      StDBConnection stcon = GetConnection(handle);
      if(stcon==null)
        {
          StWWConnection stwwcon = WWGetConnection(handle);
          return stwwcon != null && stwwcon.IsConnected();
        }
      return stcon.IsConnected();
    }


    /// <summary>
    /// The Hashtable indexer returns null for a missing key, so an unknown handle gives null rather
    /// than an exception.
    /// </summary>
    private static StDBConnection GetConnection(int key)
    {
      try
        {
          return (StDBConnection) connections[key];
        }
        catch (Exception e)
        {
          Log(LogType.error, StResourceMgr.GetString("Invalid.Connection.Handle") + " (" + e.Message + ")");
          return null;
        }
    }

    /// <summary>
    /// Removes the handle from whichever table holds it, checking the database table first. A
    /// database connection is also destroyed; when the last historian handle goes, the historian's
    /// shared dictionaries are cleared. Unknown handles are ignored.
    /// </summary>
    public static void Close(int handle)
    {
      try
      {
        Monitor.Enter(connections);
        StDBConnection stcon = GetConnection(handle);
        if (stcon == null)
        {
          // Under the lock WWOpen holds, so the last close cannot clear the connection that an
          // open of another client has just taken from the cache.
          lock (wwconnections)
          {
            StWWConnection stwwcon = WWGetConnection(handle);
            if (stwwcon != null)
            {
              wwconnections.Remove(handle);
              if (wwconnections.Count <= 0)
                StWWConnection.ClearConnectionDictionaries();
            }
          }
          return;
        }
        connections.Remove(handle);
        stcon.Destroy();
      }
      catch(Exception e)
      {
        TraceErrorsCE(e);
        Log(LogType.error, e.Message);	
      }
      finally
      {
        Monitor.Exit(connections);
      }
      
    }//close

    public static bool AddRegister(int handle, object[] values)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return false;
      return stcon.AddRegister(values);
    }

    public static void AddSecQueryRegister(int handle, object[] values)
    {
      StDBConnection stcon = GetConnection(handle);
      if (stcon == null)
        return;
      stcon.AddSecQueryRegister(values);
    }

    /// <summary>
    /// Returns 0 for an unknown handle.
    /// </summary>
    public static int Update(int handle, int[] cols, object[] values, int[] criterias, int[] criteriaCols, object[] criteriaValues)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return 0;
      return stcon.Update(cols, values, criterias, criteriaCols, criteriaValues);
    }

    public static bool UpdateCurrent(int handle, int[] cols, object[] values)
    {
      StDBConnection stcon = GetConnection(handle);
      if (stcon == null)
        return false;
      return stcon.UpdateCurrent(cols, values);
    }

    /// <summary>
    /// Returns -1 for an unknown handle, whereas Update and Query return 0.
    /// </summary>
    public static int Delete(int handle, int[] criterias, int[] criteriaCols, object[] criteriaValues)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return -1;
      return stcon.Delete(criterias, criteriaCols, criteriaValues);
    }

    public static int Query(int handle, int[] cols, int[] criterias, int[] criteriaCols, object[] values,
                            int[] orderCols, bool[] ascOrder, int top, int flags)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return 0;
      return stcon.Query(cols, criterias, criteriaCols, values, orderCols, ascOrder, top, flags, null);
    }

    public static void EndQuery(int handle)
    {
      StDBConnection stcon = GetConnection(handle);
      if (stcon == null)
        return;
      stcon.EndQuery();
    }

    /// <summary>
    /// If the handle isn't a database handle, the historian table is tried; only SetDecimation,
    /// GetNext, MoveTo and IsConnected have this fallback.
    /// </summary>
    public static bool SetDecimation(int handle, bool enable, int interval)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        {
          StWWConnection stwwcon = WWGetConnection(handle);
          if (stwwcon != null)
            return stwwcon.SetDecimation(enable, interval);
        return false;
        }
      return stcon.SetDecimation(enable, interval);
    }

    public static object[] GetNext(int handle)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        {
          StWWConnection stwwcon = WWGetConnection(handle);
          if (stwwcon != null)
            return stwwcon.GetNext();
          return null;
        }
      return stcon.GetNext();
    }
    /// <summary>
    /// GetPrevious, GetAt and GetCurrentPos serve database handles only and return null or -1 for
    /// any other handle.
    /// </summary>
    public static object[] GetPrevious(int handle)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return null;
      return stcon.GetPrevious();
    }

    public static object[] GetAt(int handle, int pos)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return null;
      return stcon.GetAt(pos);
    }

    public static bool MoveTo(int handle, int pos)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        { 
          StWWConnection stwwcon = WWGetConnection(handle);
          if (stwwcon != null)
            return stwwcon.MoveTo(pos);
        return false;
        }
      return stcon.MoveTo(pos);
    }

    public static int GetCurrentPos(int handle)
    {
      StDBConnection stcon=GetConnection(handle);
      if(stcon==null)
        return -1;
      return stcon.GetCurrentPos();
    }
    /// <summary>
    /// Uses the same null-for-unknown lookup as GetConnection, on the historian table.
    /// </summary>
    private static StWWConnection WWGetConnection(int key)
    {
      try
      {
        return (StWWConnection)wwconnections[key];
      }
      catch (Exception e)
      {
        Log(LogType.error, StResourceMgr.GetString("Invalid.Connection.Handle") + " (" + e.Message + ")");
        return null;
      }
    }

    /// <summary>
    /// Builds the historian connection and calls GetConnection(false) on it before storing it, so a
    /// handle is registered only once that call returns. StADOException is rethrown to the caller;
    /// other failures give -1. The handle comes from lastKey, shared with Open, and a key held in
    /// either table is skipped.
    /// </summary>
    internal static int WWOpen(StWWConfig config, string[] columns, int[] types, double[] mins, double[] maxs, string[] units, string[] descriptions)
    {
      StWWConnection wwcon;
      wwcon = new StWWConnection(config, columns, types, mins, maxs, units, descriptions);
      try
      {
        Monitor.Enter(wwconnections);
        for (int i = 0; i < 0x3FF; i++)
        {
          lastKey++; if (lastKey >= 0x3FF) lastKey = 0;
          if (!wwconnections.ContainsKey(lastKey) && !connections.ContainsKey(lastKey))
            break;
        }
        wwcon.GetConnection(false);
        wwconnections.Add(lastKey, wwcon);
        return lastKey;
      }
      catch (StADOException e)
      {
        throw e;
      }
      catch (Exception e)
      {
        TraceErrorsCE(e);
        Log(LogType.error, e.Message);
        return -1;
      }
      finally
      {
        Monitor.Exit(wwconnections);
      }

    }

    //WW methods
    public static bool WWAddRegister(int handle, StWWRegister[] registers)
    {
      StWWConnection stcon = WWGetConnection(handle);
      if (stcon == null)
        return false;
      return stcon.AddRegister(registers);
    }

    /// <summary>
    /// Returns 0 for an unknown handle.
    /// </summary>
    public static int WWQuery(int handle, DateTime start, DateTime end)
    {
      StWWConnection stcon = WWGetConnection(handle);
      if (stcon == null)
        return 0;
      return stcon.Query(start, end);
    }

    /// <summary>
    /// Returns false only for an unknown handle; the mode value is passed on unchecked.
    /// </summary>
    internal static bool WWSetRetrievalMode(int handle, int historianRetrievalMode)
    {
      StWWConnection stcon = WWGetConnection(handle);
      if (stcon == null) { return false; }
      stcon.SetRetrievalMode(historianRetrievalMode);
      return true;
    }

    /// <summary>
    /// Lists each open database connection with its table, connection string, row and column counts
    /// and the results of its four command getters. The list is built under the connections lock so
    /// no handle is added or removed midway; historian handles are not listed.
    /// </summary>
    internal static InfoConnectionADO[] GetConnectionList()
    {
      Monitor.Enter(connections);
      ArrayList list = new ArrayList();
      try
      {
        foreach (object o in connections.Keys)
        {
          // Keys are the boxed ints stored by Open, so the conversion gives back the handle for
          // the lookup.
          int id = Convert.ToInt32(o);
          StDBConnection con = (StDBConnection)connections[id];
          if (con != null)
          {
            InfoConnectionADO info = new InfoConnectionADO();
            info.ID = id;
            info.Table = con.Table;
            info.ConnectionString = con.ConnectionString;
            info.RowCount = con.RowCount;
            info.ColumnCount = con.ColumnCount;
            info.addRegisterCommands = con.getAddRegisterCommands();
            info.updateCommands = con.getUpdateCommands();
            info.queryCommands = con.getQueryCommands();
            info.deleteCommands = con.getDeleteCommands();
            list.Add(info);
          }
        }
      }
      finally
      {
        Monitor.Exit(connections);
      }
      return (InfoConnectionADO[])list.ToArray(typeof(InfoConnectionADO));
    }
  }//end class
}
