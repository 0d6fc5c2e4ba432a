/*
 * Serves one client socket over a framed binary request/reply protocol. ProcessReceived gathers
 * incoming bytes and moves through a state machine: header, command byte, payload, then a checksum
 * and ETX footer. Once a frame is complete, ExecuteCommand dispatches on the command byte to a
 * handler that decodes arguments from the receive buffer, calls StDB or StDBConnectionManager, and
 * encodes the result into the send buffer. Open and WWOpen obtain a handle from StDB while Login
 * obtains one from StDBConnectionManager, and m_connType records which, so Destroy releases it the
 * matching way. The version the client reports decides which optional fields Open and WWOpen read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.ADO;
using Studio.ADOServer.DB;
using System.Threading;

namespace Studio.ADOServer
{
    /// <summary>
    /// Holds per-connection protocol state: the partly received request, the reply being built, the
    /// current database handle and the negotiated client version.
    /// </summary>
    class StProtocol
    {
        /// <summary>
        /// A frame is HEADER_SIZE header bytes, m_nSize payload bytes and FOOTER_SIZE footer bytes,
        /// so a payload of 6 bytes makes an 18-byte frame.
        /// </summary>
        const int HEADER_SIZE = 10;
        const int FOOTER_SIZE = 2;

        /// <summary>
        /// Offsets inside a received frame: STX at 0, a 32-bit counter starting at 1, a flags byte
        /// at 5 and the 32-bit payload size starting at 6.
        /// </summary>
        const int STX_POS = 0;
        const int COUNTER_POS = 1;
        const int FLAGS_POS = 5;
        const int SIZE_POS = 6;
        /// <summary>
        /// The payload starts at offset 10 with the command byte (the return code in a reply shares
        /// that offset), so the command's arguments start at 11.
        /// </summary>
        const int CMD_POS = 10;
        const int RC_POS = 10;
        const int START_DATA_POS = 11;

        /// <summary>
        /// Sent back in answer to CMD_VERSION, whatever version the client announced.
        /// </summary>
        const int SERVER_VERSION = 5;

        /// <summary>
        /// Largest payload size the header may declare (1 MiB); CheckHeader rejects anything bigger
        /// before any buffer space is reserved.
        /// </summary>
        const int MAX_MESSAGE_SIZE = 1048576;

        /// <summary>
        /// Receive states, kept in m_nState; SEND_ANSWER means a full frame was validated and a
        /// reply is waiting in m_sndbuf.
        /// </summary>
        const int WAITING_HEADER = 0;
        const int WAITING_DATA_START = 1;
        const int WAITING_DATA_END = 2;
        const int WAITING_FOOTER = 3;
        const int SEND_ANSWER = 4;


        const byte STX = 0x02;
        const byte ETX = 0x03;

        /// <summary>
        /// CMD_ERROR is the first payload byte of every error reply built by CreateErrorMsg, and is
        /// also m_command's value after Reset.
        /// </summary>
        const byte CMD_ERROR = 0x00;
        const byte CMD_VERSION = 0x01;

        const byte CMD_OPEN = 0x10;
        const byte CMD_CLOSE = 0x11;
        const byte CMD_LOGIN = 0x12;
        const byte CMD_LOGOUT = 0x13;
        const byte CMD_GET_PROPERTIES = 0x14;
        const byte CMD_WW_OPEN = 0x15;

        const byte CMD_CLOSE_SERVER = 0x1F;

        const byte CMD_QUERY = 0x20;
        const byte CMD_END_QUERY = 0x21;
        const byte CMD_SET_DECIMATION = 0x22;
        const byte CMD_WW_QUERY = 0x23;

        const byte CMD_GET_REGISTERS = 0x30;

        const byte CMD_ADD = 0x40;
        const byte CMD_WW_ADD = 0x41;
        const byte CMD_UPDATE = 0x45;
        const byte CMD_UPDATE_CURRENT = 0x46;

        const byte CMD_DELETE = 0x50;
        const byte CMD_DELETE_EX = 0x51;

        const byte CMD_CURSOR_OPEN = 0x60;
        const byte CMD_CURSOR_CLOSE = 0x61;
        const byte CMD_CURSOR_FETCH = 0x62;
        const byte CMD_CURSOR_CHANGE = 0x63;

        const byte CMD_EXECUTE = 0x70;
        const byte CMD_CREATE_TABLE = 0x74;
        const byte CMD_DROP_TABLE = 0x75;
        const byte CMD_TABLE_INSERT = 0x78;
        const byte CMD_TABLE_UPDATE = 0x79;
        const byte CMD_TABLE_DELETE = 0x7A;

        const byte CMD_ADD_SEC_QUERY_DATA = 0x80;
        const byte CMD_DATA_PROTECTION = 0x81;

        /// <summary>
        /// m_recvbuf collects the bytes of the current request across calls to ProcessReceived;
        /// m_sndbuf is rebuilt from empty by CreateHeader for every reply.
        /// </summary>
        StBuffer m_recvbuf = new StBuffer();
        StBuffer m_sndbuf = new StBuffer();
        /// <summary>
        /// -1 means no database handle is held; Destroy, Open, WWOpen and Login all test for it
        /// before releasing or replacing a handle.
        /// </summary>
        int m_handle = -1;
        /// <summary>
        /// m_nSize is the payload size read from the header, and m_nTotsize is that plus header and
        /// footer, the byte count at which the frame is complete.
        /// </summary>
        int m_nSize;
        int m_nTotsize;
        int m_nState;
        /// <summary>
        /// Socket ID copied at construction and passed with every trace and log entry, so entries
        /// from different clients can be told apart.
        /// </summary>
        long m_clientID;
        /// <summary>
        /// Decides in Destroy whether the handle belongs to StDB or to StDBConnectionManager; set
        /// by Open/WWOpen and by Login.
        /// </summary>
        StConnectionType m_connType;
        /// <summary>
        /// Stays 0 until a CMD_VERSION request arrives, so a client that never sends one gets the
        /// oldest Open and WWOpen argument layouts.
        /// </summary>
        int m_nClientVersion;        

        StProtocolStatus m_status;
        byte m_command;

        internal int DBConnection { get { return m_handle; } }
        internal StConnectionType ConnectionType { get { return m_connType; } }
        /// <summary>
        /// SendBuffer and SendSize describe the finished reply frame once ProcessReceived has
        /// returned true.
        /// </summary>
        internal byte[] SendBuffer { get { return m_sndbuf.Data; } }
        internal StProtocolStatus Status { get { return m_status; } }
        internal int SendSize { get { return m_sndbuf.Length; } }
        
        /// <summary>
        /// Starts with an unknown connection type, no handle and a receive state waiting for a
        /// header.
        /// </summary>
        internal StProtocol(StTcpSocket socket)
        {
            m_connType = StConnectionType.Unknown;
            m_clientID = socket.ID;
            Reset();
        }

        private bool IsTracing { get { return StTracer.Enabled; } }

        private void Trace(LogType type, string message, string detail)
        {
            StTracer.Trace(type, m_clientID, m_handle, message, detail);
        }

        private void Trace(LogType type, string message)
        {
            StTracer.Trace(type, m_clientID, m_handle, message, "");
        }

        private bool IsLogging { get { return Logger.Enabled; } }


        private void Log(LogType type, string message, string detail)
        {
            Logger.Log(type, m_clientID, m_handle, message, detail);
        }

        private void Log(LogType type, string message)
        {
            Logger.Log(type, m_clientID, m_handle, message, "");
        }
                
        /// <summary>
        /// Prepares for the next request: without this, the state stays SEND_ANSWER and later bytes
        /// are only appended, never parsed. The send buffer and the handle are left as they are.
        /// </summary>
        internal void Reset()
        {
            m_nState = WAITING_HEADER;
            m_command = CMD_ERROR;
            m_recvbuf.Reset();
        }

        /// <summary>
        /// Releases the handle the way it was obtained: StDB.Close for Open/WWOpen handles,
        /// StDBConnectionManager.Remove for Login handles. Any other connection type leaves the
        /// handle set.
        /// </summary>
        internal void Destroy()
        {
            if (m_handle == -1)
                return;

            switch (m_connType)
            {
                case StConnectionType.StudioADO:
                    StDB.Close(m_handle);
                    break;

                case StConnectionType.StDB:
                    StDBConnectionManager.Remove(m_handle);
                    break;

            }

            m_handle = -1;
        }

        /// <summary>
        /// Feeds one chunk of received bytes into the state machine and returns true when a reply
        /// frame is ready in the send buffer. A frame may arrive in several chunks; each call
        /// appends and advances as far as the data allows. Example: a 18-byte frame arriving as 4,
        /// 8 and 6 bytes returns false, false, then true.
        /// </summary>
        internal bool ProcessReceived(byte[] buf, int bytes)
        {
            try
            {
                // This trace reads the command offset of the raw chunk, so it sits in its own try
                // block and a failure only produces an error log entry.
                if (IsTracing)
                    Log(LogType.trace, string.Format("Processing received message. State: {0}; Size: {1}; Command: 0x{2:X}",
                        m_nState, bytes, buf[CMD_POS]));
            }
            catch (Exception e)
            {
                Log(LogType.error, string.Format("Could not trace message while processing received message. Exception: {0}", e.Message));
            }
            
            
            // A zero-byte read produces no reply and leaves the state unchanged.
            if (bytes == 0)
                return false;
            
            try
            {
                m_recvbuf.Add(buf, bytes);

                // Each Check method falls through to the next stage when enough bytes are already
                // present, so one call can go from WAITING_HEADER all the way to executing the
                // command.
                switch (m_nState)
                {
                    // No case handles SEND_ANSWER, so bytes arriving after a complete frame are
                    // only appended until Reset is called.
                    case WAITING_HEADER:
                        CheckHeader();
                        break;


                    case WAITING_DATA_START:
                        CheckDataStart();
                        break;

                    case WAITING_DATA_END:
                        CheckDataEnd();
                        break;

                    case WAITING_FOOTER:
                        CheckFooter();
                        break;
                }
            }
            catch (StADOException e)
            {
                if (IsTracing)
                    Log(LogType.trace, string.Format("Processing received message. StADOException: {0}", e.Message));

                // The error reply replaces whatever partial reply the handler had written, because
                // CreateHeader resets the send buffer.
                int error_code = -99;                

                return FormatExceptionMessage(error_code, e.Message);
            }
            catch (StException e)
            {
                if (IsTracing)
                    Log(LogType.trace, string.Format("Processing received message. StException: {0}", e.Message));

                return FormatExceptionMessage(e.ErrorCode, e.Message);
            }
            catch (Exception e)
            {
                CreateHeader();
                CreateErrorMsg(-22, e.Message);
                CreateFooter();

                Log(LogType.error, string.Format("Processing received message. Exception: {0}", e.Message));
            }

            return (m_nState == SEND_ANSWER);
        }

        /// <summary>
        /// Builds a complete error reply frame, logs the message and returns true so the caller
        /// sends it.
        /// </summary>
        private bool FormatExceptionMessage(int error_code, string message)
        {
            CreateHeader();
            CreateErrorMsg(error_code, message);
            CreateFooter();

            Log(LogType.error, message);

            return true;
        }

        /// <summary>
        /// Every protocol check failure leaves through here as an StException, which
        /// ProcessReceived turns into an error reply carrying that error's code.
        /// </summary>
        void Error(StErrors error)
        {
            throw new StException(error);
        }

        /// <summary>
        /// Validates the 10-byte header and learns the payload size. The STX test runs as soon as
        /// the first byte exists, so a frame with a wrong lead byte is rejected without waiting for
        /// the rest of the header.
        /// </summary>
        internal void CheckHeader()
        {
            if (m_recvbuf.GetByte(STX_POS) != STX)
            {
                Error(StErrors.ProtocolStx);
            }

            // With fewer than 10 bytes the state stays WAITING_HEADER and the next chunk retries
            // the whole check.
            if (m_recvbuf.Length < HEADER_SIZE)
                return;

            // Only a flags byte of zero is accepted.
            if (m_recvbuf.GetByte(FLAGS_POS) != 0)
            {
                Error(StErrors.ProtocolFlagNotSupported);
            }

            m_nSize = m_recvbuf.GetInt32(SIZE_POS);

            if (m_nSize > MAX_MESSAGE_SIZE)
                throw new StException(StErrors.ProtocolSize);

            // Example: a declared size of 6 gives m_nTotsize 6 + 10 + 2 = 18.
            m_nTotsize = m_nSize + HEADER_SIZE + FOOTER_SIZE;
           
            m_nState = WAITING_DATA_START;
            // Reserves space for the whole frame up front, which the size limit above keeps at no
            // more than 1 MiB plus 12 bytes.
            m_recvbuf.EnsureCapacity(m_nTotsize);


            // If the command byte arrived in the same chunk as the header, it is processed now
            // rather than waiting for another chunk.
            if (m_recvbuf.Length > HEADER_SIZE)
                CheckDataStart();
        }

        /// <summary>
        /// Reads the command byte at offset 10 and runs the checks that depend on it before the
        /// rest of the payload arrives.
        /// </summary>
        internal void CheckDataStart()
        {
            m_command = m_recvbuf.GetByte(CMD_POS);

            switch(m_command)
            {
                // A version request must declare a payload of exactly 6 bytes, command byte
                // included; any other size is a protocol error.
                case CMD_VERSION:
                    if (m_nSize != 6)
                    {
                        Error(StErrors.ProtocolSize);
                    }
                    break;
            }

            m_nState = WAITING_DATA_END;

            // The command byte is the first payload byte, so with at least 11 bytes present the
            // payload-length check can run at once.
            if (m_recvbuf.Length >= START_DATA_POS)
                CheckDataEnd();
        }

        /// <summary>
        /// Waits until all m_nSize payload bytes are present. Example: with size 6 and 16 bytes
        /// received, 16 - 10 &gt;= 6, so the state moves on and CheckFooter then waits for the two
        /// footer bytes.
        /// </summary>
        internal void CheckDataEnd()
        {
            if (m_recvbuf.Length - HEADER_SIZE >= m_nSize)
            {
                m_nState = WAITING_FOOTER;
                CheckFooter();
            }
        }

        /// <summary>
        /// Completes a frame: verifies the checksum and ETX, then executes the command. It returns
        /// early until all m_nTotsize bytes are present.
        /// </summary>
        void CheckFooter()
        {
            if (m_recvbuf.Length < m_nTotsize)
                return;

            // The checksum is the byte-wide sum of every payload byte, command byte included,
            // wrapping at 256. Example: payload 0x01, 0xFF sums to 0x100, so the expected checksum
            // byte is 0x00.
            byte lrc = 0x00;
            int stop = HEADER_SIZE + m_nSize;

            for (int i = HEADER_SIZE; i < stop; ++i)
            {
                lrc = (byte)(lrc + m_recvbuf.GetByte(i));
            }

            // The checksum byte sits right after the payload, at offset 10 + m_nSize, and ETX
            // follows it.
            if(m_recvbuf.GetByte(stop) != lrc)
            {
                Error(StErrors.ProtocolCs);
            }

            if (m_recvbuf.GetByte(stop + 1) != ETX)
            {
                Error(StErrors.ProtocolEtx);
            }
            
            // The state is set before executing, so a handler that throws still leaves the frame
            // counted as complete and ProcessReceived reports the error reply as ready.
            m_nState = SEND_ANSWER;

            ExecuteCommand();
        }

        /// <summary>
        /// Starts a reply, points the receive buffer's read position at the first argument after
        /// the command byte, and runs the handler. Each handler writes its command code as the
        /// first reply payload byte, then its results, and CreateFooter seals the frame.
        /// </summary>
        void ExecuteCommand()
        {
            CreateHeader();
            m_recvbuf.SetPos(START_DATA_POS);

            switch(m_command)
            {
                // Status changes set after a handler only take effect if it returns normally; for
                // Close and Logout, ToClose is set first, so a failure part way leaves ToClose
                // instead of Closed.
                case CMD_VERSION:
                    m_status = StProtocolStatus.HasVersion;
                    ExecuteVersion();
                    break;
                
                case CMD_OPEN:
                    ExecuteOpen();
                    m_status = StProtocolStatus.Open;
                    break;
                case CMD_WW_OPEN:
                    ExecuteWWOpen();
                    m_status = StProtocolStatus.Open;
                    break;
                case CMD_CLOSE:
                    m_status = StProtocolStatus.ToClose;
                    ExecuteClose();
                    m_status = StProtocolStatus.Closed;
                    break;

                case CMD_ADD:
                    ExecuteAdd();                    
                    break;
                case CMD_WW_ADD:
                    ExecuteWWAdd();
                    break;

                case CMD_QUERY:
                    ExecuteQuery();
                    m_status = StProtocolStatus.HasQuery;
                    break;
                case CMD_END_QUERY:
                    ExecuteEndQuery();
                    m_status = StProtocolStatus.ClosedQuery;
                    break;
                case CMD_WW_QUERY:
                    ExecuteWWQuery();
                    m_status = StProtocolStatus.HasQuery;
                    break;
                case CMD_SET_DECIMATION:
                    SetDecimation();
                    break;

                case CMD_GET_REGISTERS:
                    ExecuteGetRegisters();
                    break;

                case CMD_UPDATE:
                    ExecuteUpdate();
                    break;
                case CMD_UPDATE_CURRENT:
                    ExecuteUpdateCurrent();
                    break;


                case CMD_DELETE:
                    ExecuteDelete();
                    break;
                case CMD_DELETE_EX:
                    ExecuteDeleteEx();
                    break;
                 
                // This handler writes no command byte or data, so the reply carries a zero-length
                // payload.
                case CMD_CLOSE_SERVER:
                    ExecuteCloseServer();
                    break;                    

                case CMD_LOGIN:
                    ExecuteLogin();
                    m_status = StProtocolStatus.Open;
                    break;
                case CMD_LOGOUT:
                    m_status = StProtocolStatus.ToClose;
                    ExecuteLogout();
                    m_status = StProtocolStatus.Closed;
                    break;
                case CMD_GET_PROPERTIES:
                    ExecuteGetProperties();
                    break;

                case CMD_CURSOR_OPEN:
                    ExecuteCursorOpen();
                    m_status = StProtocolStatus.HasQuery;
                    break;
                case CMD_CURSOR_CLOSE:
                    ExecuteCursorClose();
                    m_status = StProtocolStatus.ClosedQuery;
                    break;
                case CMD_CURSOR_FETCH:
                    ExecuteCursorFetch();
                    break;
                case CMD_CURSOR_CHANGE:
                    ExecuteCursorChange();
                    break;

                case CMD_EXECUTE:
                    ExecuteExecute();
                    break;

                case CMD_CREATE_TABLE:
                    ExecuteCreateTable();
                    break;
                case CMD_DROP_TABLE:
                    ExecuteDropTable();
                    break;
                case CMD_TABLE_INSERT:
                    ExecuteTableInsert();
                    break;
                case CMD_ADD_SEC_QUERY_DATA:
                    ExecuteAddSecQueryData();
                    break;
                case CMD_DATA_PROTECTION:
                    ExecuteDataProtection();
                    break;
                case CMD_TABLE_UPDATE:
                default:
                    return;
            }
            CreateFooter();
        }

        /// <summary>
        /// Stores the client's protocol version for later Open and WWOpen requests and answers with
        /// SERVER_VERSION.
        /// </summary>
        private void ExecuteVersion()
        {
            m_nClientVersion = (int)m_recvbuf.GetValue();

            m_sndbuf.Add(CMD_VERSION);
            m_sndbuf.AddValue(SERVER_VERSION);
        }

        /// <summary>
        /// Checks the password sent by the client with the application path applied first, and
        /// replies with whether it was accepted; a rejected password delays the reply by one
        /// second.
        /// </summary>
        private void ExecuteDataProtection()
        {
            string deployedPassword = (string)m_recvbuf.GetValue();
            string appPath = (string)m_recvbuf.GetValue();
            StudioDataProtection.AppPath = appPath;
            bool isValid = VerifyDataProtection(deployedPassword);
            
            if(isValid    == false)
            {
                Thread.Sleep(1000);
            }

            m_sndbuf.Add(CMD_DATA_PROTECTION);
            m_sndbuf.AddValue(isValid);
        }

        /// <summary>
        /// Accepts the password only when SetDataProtection returns exactly the text "Data
        /// Protection".
        /// </summary>
        private bool  VerifyDataProtection(string verifyPassword)
        {
            StudioDataProtection sdp = new StudioDataProtection();            
            string gResult = sdp.SetDataProtection(verifyPassword);
            return (gResult == "Data Protection");
        }

        /// <summary>
        /// Opens a StudioADO table connection. Arguments in order: the configuration, a column
        /// count, that many names and types, a flags array, and from client version 2 on a second
        /// flags array. Reply: the handle and whether StDB reports it connected.
        /// </summary>
        void ExecuteOpen()
        {
            m_connType = StConnectionType.StudioADO;

            //Result
            m_sndbuf.Add(CMD_OPEN);

            // StDBConfig.FromBuffer consumes the configuration fields from the current read
            // position, so it must come before the column data.
            StDBConfig config = new StDBConfig();

            config.FromBuffer(m_recvbuf);
            int nCol = (int)m_recvbuf.GetValue();
            string[] colunas = m_recvbuf.GetStringArray(nCol);
            int[] tipos = m_recvbuf.GetIntArray(nCol);
            int[] flags = m_recvbuf.GetIntArray();
            int[] flagsSec = null;
            if (m_nClientVersion >= 2)
                flagsSec = m_recvbuf.GetIntArray();

            // Only one StDB handle is kept per protocol object; an earlier one is closed before
            // opening again.
            if (m_handle != -1)
                StDB.Close(m_handle);

            m_handle = StDB.Open(config, colunas, tipos, flags, flagsSec);

            // A -1 handle becomes an StADOException, which ProcessReceived reports with code -99.
            if (m_handle == -1)
                throw new StADOException(config, null, null, StResourceMgr.GetString("Open.Fail to open database"));

            m_sndbuf.AddValue(m_handle);
            m_sndbuf.AddValue(StDB.IsConnected(m_handle));

            if (IsTracing)
                Trace(LogType.trace, "Connection open", string.Format("ID:{0:X}, Table:{1}, Columns:{2}, Connection:{3} ",
                    m_handle, config.table, string.Join(",", colunas), config.connection));
        }

        /// <summary>
        /// Closes the connection whose handle the client sends and echoes that handle; a handle
        /// differing from the one held is only logged as a warning. The held handle is cleared
        /// afterwards in every case.
        /// </summary>
        void ExecuteClose()
        {
            m_sndbuf.Add(CMD_CLOSE);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Connection closing. Unexpected handle.",string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            //Result
            m_sndbuf.AddValue(conID);
            StDB.Close(conID);

            if (IsTracing)
                Trace(LogType.trace, "Connection closed", string.Format("ID:{0:X}", conID));

            m_handle = -1;

        }

        /// <summary>
        /// Runs a filtered, sorted query on a StDB connection and replies with the row count, which
        /// ExecuteGetRegisters then reads from.
        /// </summary>
        void ExecuteQuery()
        {
            //Result
            m_sndbuf.Add(CMD_QUERY);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Query Execution. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            // Each filter is a triple of column index, filter type and value, read in that order.
            int[] flags = m_recvbuf.GetIntArray();

            int numFilters = (int)m_recvbuf.GetValue();

            // With no filters or no sort columns the arrays are passed to StDB.Query as null
            // rather than empty.
            int[] filtColIndex = (numFilters > 0) ? new int[numFilters] : null;
            int[] filtColType = (numFilters > 0) ? new int[numFilters] : null;
            object[] filtValues = (numFilters > 0) ? new object[numFilters] : null;
            
            for (int i = 0; i < numFilters; ++i)
            {
                filtColIndex[i] = (int)m_recvbuf.GetValue();                
                filtColType[i] = (int)m_recvbuf.GetValue();
                filtValues[i] = m_recvbuf.GetValue();
            }

            // Each sort column is a pair of column index and a descending flag.
            int nIndex = (int)m_recvbuf.GetValue();

            int[] colIndex = (nIndex > 0) ? new int[nIndex] : null;
            bool[] orderDesc = (nIndex > 0) ? new bool[nIndex] : null;

            
            for (int i = 0; i < nIndex; ++i)
            {
                colIndex[i] = (int)m_recvbuf.GetValue();
                orderDesc[i] = (bool)m_recvbuf.GetValue();
            }

            // first and max are read after the filters and sort columns and passed to StDB.Query
            // unchanged.
            int first = (int)m_recvbuf.GetValue();
            int max = (int)m_recvbuf.GetValue();
           
            // Open
            int rows = StDB.Query(conID, flags, filtColIndex, filtColType, filtValues, colIndex, orderDesc, first, max);
            m_sndbuf.AddValue(rows);

            if (IsTracing)
                Trace(LogType.trace, "Query executed.", string.Format("ID:{0:X}, Rows: {1}, Top:{2}", conID, rows, first));
        }

        /// <summary>
        /// Switches decimation on or off for a connection with an interval in milliseconds,
        /// replying with StDB's success flag.
        /// </summary>
        void SetDecimation()
        {
            //Result
            m_sndbuf.Add(CMD_SET_DECIMATION);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Set Decimation. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            bool enabled = (bool)m_recvbuf.GetValue();
            int interval = (int)m_recvbuf.GetValue();

            bool success = StDB.SetDecimation(conID, enabled, interval);

            m_sndbuf.AddValue(success);

            if (IsTracing)
                Trace(LogType.trace, "Set Decimation Executed.", string.Format("ID:{0:X}, Enable: {1}, Interval:{2}ms", conID, enabled, interval));
        }

        /// <summary>
        /// Ends the open query on the given connection and echoes the connection handle.
        /// </summary>
        void ExecuteEndQuery()
        {
            //Result
            m_sndbuf.Add(CMD_END_QUERY);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Query Ending. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            StDB.EndQuery(conID);

            m_sndbuf.AddValue(conID);

            if (IsTracing)
                Trace(LogType.trace, "Query ended.", string.Format("ID:{0:X}", conID));
        }

        /// <summary>
        /// Streams up to maxCount rows from the connection's current query. Reply: a row count,
        /// then every value of every row laid out flat with no row separators.
        /// </summary>
        void ExecuteGetRegisters()
        {
            m_sndbuf.Add(CMD_GET_REGISTERS);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Register reading. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            int first = (int)m_recvbuf.GetValue();

            // first is moved to first - 1 before reading, and -1 means keep reading from the
            // current position. Example: first = 1 moves to 0.
            if (first != -1)
            {
                StDB.MoveTo(conID, first - 1);
            }
            
            int maxCount = (int)m_recvbuf.GetValue();
            
            int numreg = 0;
            // Placeholder for the row count, written before any row; SetValueAt later overwrites
            // it at offset 11, directly after the reply command byte.
            m_sndbuf.AddValue(0); //Reserving

            DateTime startTime = DateTime.Now;

            //GetRegisters
            for (; maxCount > 0; --maxCount)
            {
                object[] reg = StDB.GetNext(conID);

                if (reg == null)
                    break;

                ++numreg;

                int nValues = reg.Length;

                for (int index = 0; index < nValues; ++index)
                {
                    m_sndbuf.AddValue(reg[index]);
                }
            }
            
            m_sndbuf.SetValueAt(START_DATA_POS, numreg);

            StDB.Log(LogType.information, "Time to send registers: " + (DateTime.Now - startTime).Milliseconds.ToString());
                        
            if(IsTracing)
                Trace(LogType.trace, "Registers read.", string.Format("ID:{0:X}, Rows: {1}, First: {2}", conID, numreg, first));
        }

        /// <summary>
        /// Adds one record from a value array; if StDB refuses it, a plain exception makes the
        /// reply an error with code -22.
        /// </summary>
        void ExecuteAdd()
        {
            //Result
            m_sndbuf.Add(CMD_ADD);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Register adding. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            object[] values = m_recvbuf.GetArray();

            if (!StDB.AddRegister(conID, values))            
                throw new Exception(StResourceMgr.GetString("Add.Error to add new register"));
            
            m_sndbuf.AddValue(true);

            if (IsTracing)
                Trace(LogType.trace, "Registers added.", string.Format("ID:{0:X}, Values: {1}", conID, values.Length));

        }

        /// <summary>
        /// Updates rows matching the filters. Arguments: the column indices, one value per index in
        /// the same order, then filter triples. Reply: the number of rows updated.
        /// </summary>
        void ExecuteUpdate()
        {
            //Result
            m_sndbuf.Add(CMD_UPDATE);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Register update. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            int[] indices = m_recvbuf.GetIntArray();
            object[] values = new object[indices.Length];
            int i;

            for (i = 0; i < indices.Length; ++i)
            {
                values[i] = m_recvbuf.GetValue();
            }

            int numFilters = (int)m_recvbuf.GetValue();

            int[] filtColIndex = (numFilters > 0) ? new int[numFilters] : null;
            int[] filtColType = (numFilters > 0) ? new int[numFilters] : null;
            object[] filtValues = (numFilters > 0) ? new object[numFilters] : null;

            for (i = 0; i < numFilters; ++i)
            {
                filtColIndex[i] = (int)m_recvbuf.GetValue();
                filtColType[i] = (int)m_recvbuf.GetValue();
                filtValues[i] = m_recvbuf.GetValue();
            }

            int nReg = StDB.Update(conID, indices, values, filtColIndex, filtColType, filtValues);

            // Zero rows updated and a negative result are both errors, with different messages;
            // only a positive count is sent back.
            if (nReg == 0)            
                throw new Exception(StResourceMgr.GetString("Update.The update command did not update any register in the database"));
            
            if (nReg < 0)            
                throw new Exception(StResourceMgr.GetString("Update.Fail to execute the update command"));
            
            m_sndbuf.AddValue(nReg);

            if (IsTracing)
                Trace(LogType.trace, "Registers updated", string.Format("ID:{0:X}, Rows: {1}", conID, nReg));
        }

        /// <summary>
        /// Moves to row nLine of the current query and updates the given columns with values read
        /// in the same order as the column list.
        /// </summary>
        void ExecuteUpdateCurrent()
        {
            //Result
            m_sndbuf.Add(CMD_UPDATE_CURRENT);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Current register update. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            int nLine = (int)m_recvbuf.GetValue();
            int[] columns = m_recvbuf.GetIntArray();
            object[] values = new object[columns.Length];

            for (var i = 0; i < columns.Length; ++i)
            {
                values[i] = m_recvbuf.GetValue();
            }

            StDB.MoveTo(conID, nLine);
            
            if (!StDB.UpdateCurrent(conID, columns, values))            
                throw new Exception(StResourceMgr.GetString("UpdateCurrent.Fail to update register"));           
            
            m_sndbuf.AddValue(true);

            if (IsTracing)
                Trace(LogType.trace, "Current register updated.", string.Format("ID:{0:X}, Row: {1}", conID, nLine));
        }

        /// <summary>
        /// Deletes rows matching the filter triples and replies with StDB's count; a count of zero
        /// is sent back, not treated as an error.
        /// </summary>
        void ExecuteDelete()
        {
            //Result
            m_sndbuf.Add(CMD_DELETE);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Register update. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            int numFilters = (int)m_recvbuf.GetValue();

            int[] filtColIndex = (numFilters > 0) ? new int[numFilters] : null;
            int[] filtColType = (numFilters > 0) ? new int[numFilters] : null;
            object[] filtValues = (numFilters > 0) ? new object[numFilters] : null;

            int i;
            for (i = 0; i < numFilters; ++i)
            {
                filtColIndex[i] = (int)m_recvbuf.GetValue();
                filtColType[i] = (int)m_recvbuf.GetValue();
                filtValues[i] = m_recvbuf.GetValue();
            }

            int nReg = StDB.Delete(conID, filtColIndex, filtColType, filtValues);
            
            m_sndbuf.AddValue(nReg);

            if (IsTracing)
                Trace(LogType.trace, "Registers deleted", string.Format("ID:{0:X}, Rows: {1}", conID, nReg));
        }

        /// <summary>
        /// Deletes records one by one, each identified by a key made of several columns. Arguments:
        /// the key column indices, an entry count, then for each entry one value per key column.
        /// Each delete must remove exactly one row; any other count stops the request with an
        /// error.
        /// </summary>
        void ExecuteDeleteEx()
        {
            //Result
            m_sndbuf.Add(CMD_DELETE_EX);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Register delete. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            int[] indices = m_recvbuf.GetIntArray();
            int numEntries = (int)m_recvbuf.GetValue();
            
            int n = indices.Length;
            // Key conditions alternate with AND markers, so n key columns need 2n - 1 entries.
            // Example: keys 3, 5, 7 give the index list 3, -1, 5, -1, 7. An empty key list gives a
            // length of -1, so the allocation throws and the request fails.
            int numFilters = 2 * n - 1;

            int[] filtColIndex = new int[numFilters];
            int[] filtColType = new int[numFilters];

            int i;
            for (i = 0; i < numFilters; ++i)
            {
                if (i % 2 == 0)
                {
                    filtColIndex[i] = indices[i / 2];
                    filtColType[i] = 0; //Equal
                }
                else
                {
                    filtColIndex[i] = -1; //AND
                    filtColType[i] = 12; //and
                }
            }

            // filtValues is reused for every entry: even slots take the next key value from the
            // request and odd slots, the AND markers, stay null.
            object[] filtValues = new object[numFilters];
            for (i = 0; i < numEntries; ++i)
            {
                for (int j = 0; j < numFilters; ++j)
                {
                    if (j % 2 == 0)
                    {
                        filtValues[j] = m_recvbuf.GetValue();
                    }
                    else
                    {
                        filtValues[j] = null;
                    }
                }

                int nReg = StDB.Delete(conID, filtColType, filtColIndex, filtValues);

                if (nReg != 1)
                {
                    if (nReg > 1)
                        throw new Exception(StResourceMgr.GetString("DeleteEx.The primary key provided was repeated, multiple registers were removed"));
                    throw new Exception(StResourceMgr.GetString("DeleteEx.Fail to delete register"));
                }

            }

            m_sndbuf.AddValue(true);

            if(IsTracing)
                Trace(LogType.trace, "Registers deleted.", string.Format("ID:{0:X}, Rows: {1}", conID, numEntries));
        }

        /// <summary>
        /// Stops the whole server, not just this client's connection.
        /// </summary>
        void ExecuteCloseServer()
        {
            if (IsTracing)
               Trace(LogType.trace, "Stopping server.");

            MainFrm.StopServer();
        }

        /// <summary>
        /// Sends secondary query data: a column count, an entry count, then for each entry numCol
        /// values passed to StDB as one register.
        /// </summary>
        private void ExecuteAddSecQueryData()
        {
            //Result
            m_sndbuf.Add(CMD_ADD_SEC_QUERY_DATA);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Secondary data update. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            int numCol = (int)m_recvbuf.GetValue();
            int numEntries = (int)m_recvbuf.GetValue();

            for (; numEntries > 0; --numEntries)
            {
                object[] values = m_recvbuf.GetArray(numCol);
                StDB.AddSecQueryRegister(conID, values);
            }

            m_sndbuf.AddValue(true);

            if (IsTracing)
                Trace(LogType.trace, "Secondary data updated");
            
        }
                
        /// <summary>
        /// Opens a database connection through StDBConnectionManager and replies with its handle.
        /// It also sets how the receive buffer treats millisecond precision for later requests.
        /// </summary>
        void ExecuteLogin()
        {
            m_connType = StConnectionType.StDB;

            //Result
            m_sndbuf.Add(CMD_LOGIN);

            StDBConnectionConfig config = new StDBConnectionConfig();

            config.FromBuffer(m_recvbuf);

            if (IsTracing)
                Trace(LogType.trace, "Login - Trying to Login", config.ConnectionString);

            // A handle held from an earlier login is removed first, so the manager holds at most
            // one connection per protocol object.
            if (m_handle != -1)
            {
                Trace(LogType.warning, "The connection already exist. Removing the current connection.");
                StDBConnectionManager.Remove(m_handle);
                m_handle = -1;
            }

            // Errors from Create and a -1 handle both become StDBException with the connection
            // description attached, so the client's error message names the connection.
            try
            {
                m_handle = StDBConnectionManager.Create(config);
            }
            catch (Exception e)
            {
                Trace(LogType.error, "Login - Exception when opening database", "Connection: " + config.ToString() + "; Exception: " + e.Message);
                throw new StDBException(0, null, StResourceMgr.GetString("Login.Fail to open database") + " " + config.ToString() + "; " + e.Message);
            }

            if (m_handle == -1)
            {
                Trace(LogType.error, "Login - Fail to open database", config.ToString());
                throw new StDBException(0, null, StResourceMgr.GetString("Login.Fail to open database") + " " + config.ToString());
            }

            m_sndbuf.AddValue(m_handle);
            StDBConnection connection = StDBConnectionManager.GetConnection(m_handle);

            // Precision on the receive buffer: 0 when the connection's configuration disables
            // milliseconds, otherwise the provider's own precision, with 1 as the fallback when
            // there is no provider or no connection.
            if (connection != null)
            {
                if (connection.Config != null && connection.Config.MillisecondsDisabled)
                {
                    m_recvbuf.MilliSecondPrecision = 0d;
                }
                else if (connection.Provider != null)
                {
                    m_recvbuf.MilliSecondPrecision = connection.Provider.MillisecondPrecision;
                }
                else
                {
                    m_recvbuf.MilliSecondPrecision = 1d;
                }
            }
            else
            {
                m_recvbuf.MilliSecondPrecision = 1d;
            }
            
            if (IsTracing)
                Trace(LogType.trace, "Login - Success");
        }

        /// <summary>
        /// Removes the logged-in connection held by this object, whatever ID the client sends, and
        /// echoes the handle before clearing it.
        /// </summary>
        void ExecuteLogout()
        {
            m_sndbuf.Add(CMD_LOGOUT);

            //Id
            int connID = (int)m_recvbuf.GetValue();

            StDBConnectionManager.Remove(m_handle);
            
            m_sndbuf.AddValue(m_handle);

            if (IsTracing)
                Trace(LogType.trace, "Logout");

            m_handle = -1;
        }

        /// <summary>
        /// Replies with the handle, a property count, then that many name/value pairs describing
        /// the provider's identifier delimiters and millisecond precision. Without a connection or
        /// provider the count is 0 and no pairs follow.
        /// </summary>
        void ExecuteGetProperties()
        {
            m_sndbuf.Add(CMD_GET_PROPERTIES);

            //Id
            int connID = (int)m_recvbuf.GetValue();

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);
            
            if (conn != null && conn.Provider != null)
            {
                StDBProvider provider = conn.Provider;
                m_sndbuf.AddValue(m_handle);

                // The count of 5 must match the number of name/value pairs written below.
                m_sndbuf.AddValue(5);
                m_sndbuf.AddValue("TableDelimiterPrefix");
                m_sndbuf.AddValue(provider.TableDelimiterPrefix);
                m_sndbuf.AddValue("TableDelimiterSuffix");
                m_sndbuf.AddValue(provider.TableDelimiterSuffix);
                m_sndbuf.AddValue("ColumnDelimiterPrefix");
                m_sndbuf.AddValue(provider.ColumnDelimiterPrefix);
                m_sndbuf.AddValue("ColumnDelimiterSuffix");
                m_sndbuf.AddValue(provider.ColumnDelimiterSuffix);
                m_sndbuf.AddValue("MillisecondPrecision");
                m_sndbuf.AddValue(provider.MillisecondPrecision);
            }
            else
            {
                m_sndbuf.AddValue(m_handle);
                m_sndbuf.AddValue(0);
            }

            if (IsTracing)
                Trace(LogType.trace, "Connection property check");
        }

        /// <summary>
        /// Opens a cursor either from a SQL select or from a table description (name, filter, order
        /// by and column list), followed by parameters and a row limit. Reply: cursor ID, row
        /// count, column count and each column's description; all three numbers are 0 when no query
        /// could be obtained.
        /// </summary>
        void ExecuteCursorOpen()
        {
            m_sndbuf.Add(CMD_CURSOR_OPEN);

            int connID = (int)m_recvbuf.GetValue();
            // This value is consumed to keep the read position aligned but is not used further.
            int type = (int)m_recvbuf.GetValue();
            object o_type = m_recvbuf.GetValue();
            StDBQueryType queryType = (StDBQueryType)o_type;                        

            string sql = "";
            string tableName = "";
            string filter = "";
            string orderby = "";
            string[] columns = new string[] { };

            // The query type decides which arguments come next; for any other type none are read
            // here and the parameter count follows at once.
            switch (queryType)
            {
                case StDBQueryType.SqlSelect:
                    sql = (string)m_recvbuf.GetValue();
                    break;                
                case StDBQueryType.Table:
                    tableName = (string)m_recvbuf.GetValue();
                    filter = (string)m_recvbuf.GetValue();
                    orderby = (string)m_recvbuf.GetValue();                    
                    int num = (int)m_recvbuf.GetValue();
                    columns = new string[num];

                    for (int i = 0; i < num; ++i)
                    {
                        columns[i] = (string)m_recvbuf.GetValue();
                    }                    
                    break;
            }

            int num_params = (int)m_recvbuf.GetValue();
            StDBParam[] _params = new StDBParam[num_params];

            for (int i = 0; i < num_params; ++i)
            {
                _params[i] = new StDBParam();
                _params[i].FromBuffer(m_recvbuf);
            }

            int rowLimit = (int)m_recvbuf.GetValue();

            // Unlike most cursor handlers, this one looks up the connection by the ID sent in the
            // request, not by the held handle.
            StDBConnection conn = StDBConnectionManager.GetConnection(connID);
            StDBQuery q = null;
            int curId = 0;

            if (conn != null)
            {
                switch (queryType)
                {
                    case StDBQueryType.SqlSelect:
                        curId = conn.OpenQuery(sql, _params, rowLimit);
                        break;                    
                    case StDBQueryType.Table:
                        curId = conn.OpenQuery(tableName, columns, filter, orderby, _params, rowLimit);
                        break;
                    default:                        
                        break;
                }

                q = conn.GetQuery(curId);
            }

            if (q != null)
            {
                m_sndbuf.AddValue(curId);
                m_sndbuf.AddValue(q.RowCount);

                m_sndbuf.AddValue(q.Columns.Length);

                foreach (StDBColumn col in q.Columns)
                {
                    col.ToBuffer(m_sndbuf);
                }
            }
            else
            {
                m_sndbuf.AddValue(0);
                m_sndbuf.AddValue(0);
                m_sndbuf.AddValue(0);
            }

            if (IsTracing)
            {
                int traceRows = (q != null) ? q.RowCount : 0;
                // The trace detail shows the table and filter when the query type's numeric value
                // is 0, and the SQL text otherwise.
                Trace(LogType.trace, "Cursor [0x" + curId.ToString("X") + "] opened. Rows: " + traceRows.ToString(), (int)queryType == 0 ? "Table: " + tableName + ", Filter:" + filter : sql);
            }            
        }

        /// <summary>
        /// Closes a cursor on the held connection if that connection exists, and echoes the cursor
        /// ID either way.
        /// </summary>
        void ExecuteCursorClose()
        {
            m_sndbuf.Add(CMD_CURSOR_CLOSE);

            int connID = (int)m_recvbuf.GetValue();
            int curId = (int)m_recvbuf.GetValue();

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            if (conn != null)
            {
                conn.CloseQuery(curId);
            }

            m_sndbuf.AddValue(curId);

            if (IsTracing)
                Trace(LogType.trace, "Cursor [0x" + curId.ToString("X") + "] closed.");
        }

        /// <summary>
        /// Sends up to maxRows rows of a cursor starting at zero-based firstRow. Example: 100 rows,
        /// firstRow 90, maxRows 25 gives min(10, 25) = 10 rows, 90 to 99. If firstRow is past the
        /// end, the count is negative and no rows follow.
        /// </summary>
        void ExecuteCursorFetch()
        {
            m_sndbuf.Add(CMD_CURSOR_FETCH);
            
            int connID = (int)m_recvbuf.GetValue();
            int curId = (int)m_recvbuf.GetValue();
            int firstRow = (int)m_recvbuf.GetValue();
            int maxRows = (int)m_recvbuf.GetValue();

            int numRows = 0;

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            // For an unknown cursor no row count is written, so the reply holds only the command
            // byte.
            if (conn.HasQuery(curId))
            {
                numRows = 0;

                StDBQuery q = conn.GetQuery(curId);
                numRows = Math.Min(q.RowCount - firstRow, maxRows);                

                m_sndbuf.AddValue(numRows);

                for (int i = 0; i < numRows; ++i)
                {
                    object[] row = q.GetRowArray(i + firstRow);

                    for (int j = 0; j < row.Length; ++j)
                    {
                        m_sndbuf.AddValue(row[j]);
                    }
                }
            }

            if (IsTracing)
                Trace(LogType.trace, "Cursor [0x" + curId.ToString("X") + "] fetch. Rows: " + numRows.ToString());
        }

        /// <summary>
        /// Inserts, updates or deletes a row in an open cursor. The request lists all column
        /// indices first and then all values, in the same order.
        /// </summary>
        void ExecuteCursorChange()
        {
            m_sndbuf.Add(CMD_CURSOR_CHANGE);

            int connID = (int)m_recvbuf.GetValue();
            int curId = (int)m_recvbuf.GetValue();
            int change = (int)m_recvbuf.GetValue();            
            int rowIndex = (int)m_recvbuf.GetValue();                                    
            int numColumns = (int)m_recvbuf.GetValue();                        
            
            int[] columns = new int[numColumns];
            object[] values = new object[numColumns];

            int i;
            for (i = 0; i < numColumns; ++i)
            {
                columns[i] = (int)m_recvbuf.GetValue();
            }

            for (i = 0; i < numColumns; ++i)
            {
                values[i] = m_recvbuf.GetValue();
            }
            

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);
            StDBQuery q = conn.GetQuery(curId);

            StDBChangeOperation op = (StDBChangeOperation)change;
            // An operation value outside Insert, Update and Delete changes nothing, yet the reply
            // still reports true.
            switch (op)
            {
                case StDBChangeOperation.Insert:
                    q.AddRow(rowIndex, columns, values);
                    break;
                case StDBChangeOperation.Update:
                    q.ChangeRow(rowIndex, columns, values);
                    break;
                case StDBChangeOperation.Delete:
                    q.DeleteRow(rowIndex);
                    break;
            }

            m_sndbuf.AddValue(true);

            if (IsTracing)
                Trace(LogType.trace, "Cursor [0x" + curId.ToString("X") + "] change. Row: " + rowIndex.ToString());

        }

        /// <summary>
        /// Runs a parameterised SQL command on the held connection and replies with the affected
        /// row count, which is 0 when no connection exists.
        /// </summary>
        void ExecuteExecute()
        {
            m_sndbuf.Add(CMD_EXECUTE);

            int connID = (int)m_recvbuf.GetValue();

            string sql = (string)m_recvbuf.GetValue();

            int nparam = (int)m_recvbuf.GetValue();
            StDBParam[] _params = new StDBParam[nparam]; ;

            for (int i = 0; i < nparam; ++i)
            {
                _params[i] = new StDBParam();
                _params[i].FromBuffer(m_recvbuf);
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);
            int rowsAffected = 0;

            if (conn != null)
            {
                rowsAffected = conn.Execute(sql, _params);
            }

            m_sndbuf.AddValue(rowsAffected);

            if (IsTracing)
                Trace(LogType.trace, "Command executed.", "SQL:{" + sql + "}, Rows:" + rowsAffected.ToString());

        }

        /// <summary>
        /// Creates a table from column descriptions read in sequence from the request and replies
        /// with the result of StDBTable.CreateTable; ignoreIfExists is passed through unchanged.
        /// </summary>
        void ExecuteCreateTable()
        {
            m_sndbuf.Add(CMD_CREATE_TABLE);
            int connID = (int)m_recvbuf.GetValue();
            int ignoreIfExists = (int)m_recvbuf.GetValue();
            string tableName = (string)m_recvbuf.GetValue();
            int numColumns = (int)m_recvbuf.GetValue();

            StDBColumn[] columns = new StDBColumn[numColumns];
            for (int i = 0; i < numColumns; ++i)
            {
                columns[i] = new StDBColumn();
                columns[i].FromBuffer(m_recvbuf);
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);
            bool gResult = StDBTable.CreateTable(conn, tableName, columns, ignoreIfExists);

            m_sndbuf.AddValue(gResult);

        }

        /// <summary>
        /// Drops a table and replies with the result of StDBTable.DropTable; the connection ID in
        /// the request is read but the held handle is used.
        /// </summary>
        void ExecuteDropTable()
        {
            m_sndbuf.Add(CMD_DROP_TABLE);
            int connID = (int)m_recvbuf.GetValue();
            int ignoreIfExists = (int)m_recvbuf.GetValue();
            string tableName = (string)m_recvbuf.GetValue();
        
            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);
            bool gResult = StDBTable.DropTable(conn, tableName, ignoreIfExists);

            m_sndbuf.AddValue(gResult);

        }

        /// <summary>
        /// Inserts records into a table. Arguments: column names, then a record count and each
        /// record's values in column order, row after row. Each record is an object array of
        /// numCols values; the reply is the integer result of StDBTable.TableInsert.
        /// </summary>
        void ExecuteTableInsert()
        {
            m_sndbuf.Add(CMD_TABLE_INSERT);
            int connID = (int)m_recvbuf.GetValue();
            int ignoreIfExists = (int)m_recvbuf.GetValue();
            string tableName = (string)m_recvbuf.GetValue();
            int numCols = (int)m_recvbuf.GetValue();

            string[] columns = new string[numCols];
            for (int i = 0; i < numCols; ++i)
            {
                columns[i] = (string)m_recvbuf.GetValue();
            }

            int numRecs = (int)m_recvbuf.GetValue();

            object[] records = new object[numRecs];
            for (int i = 0; i < numRecs; ++i)
            {
                object[] record = new object[numCols];
                for (int j = 0; j < numCols; ++j)
                {
                    record[j] = m_recvbuf.GetValue();
                }
                
                records[i] = record;
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            int gResult = StDBTable.TableInsert(conn, tableName, columns, records, ignoreIfExists);
            m_sndbuf.AddValue(gResult);

        }

        /// <summary>
        /// Like ExecuteOpen but with a WW configuration and tag columns. Client version 4 or later
        /// also sends two range arrays, qualities and timestamps, one entry per column; older
        /// clients leave them null.
        /// </summary>
        void ExecuteWWOpen()
        {
            m_connType = StConnectionType.StudioADO;

            //Result
            m_sndbuf.Add(CMD_WW_OPEN);

            //Receive
            StWWConfig c = new StWWConfig();
            c.FromBuffer(m_recvbuf);

            int nCol = (int)m_recvbuf.GetValue();
            string[] colTags = m_recvbuf.GetStringArray(nCol);
            int[] colTypes = m_recvbuf.GetIntArray(nCol);

            //Optional
            double[] colRanges1 = null;
            double[] colRanges2 = null;
            string[] colQualities = null;
            string[] colTimestamps = null;

            if (m_nClientVersion >= 4)
            {
                colRanges1 = m_recvbuf.GetRealArray(nCol);
                colRanges2 = m_recvbuf.GetRealArray(nCol);
                colQualities = m_recvbuf.GetStringArray(nCol);
                colTimestamps = m_recvbuf.GetStringArray(nCol);
            }
           
            // As in ExecuteOpen, a handle already held is closed before opening a new one.
            if (m_handle != -1)
                StDB.Close(m_handle);

            m_handle = StDB.WWOpen(c, colTags, colTypes, colRanges1, colRanges2, colQualities, colTimestamps);

            m_sndbuf.AddValue(m_handle);
            m_sndbuf.AddValue(StDB.IsConnected(m_handle));
        }

        /// <summary>
        /// Adds WW registers. Each is read as an ID, a value, a DateTime timestamp and a quality
        /// converted to an unsigned 32-bit number; if StDB rejects the batch, the reply is an
        /// error.
        /// </summary>
        void ExecuteWWAdd()
        {
            m_sndbuf.Add(CMD_WW_ADD);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Register adding. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            //Read Values
            int nReg = (int)m_recvbuf.GetValue();

            StWWRegister[] regs = new StWWRegister[nReg];

            for (int i = 0; i < nReg; ++i)
            {
                int id = (int)m_recvbuf.GetValue();
                object value = m_recvbuf.GetValue();
                DateTime time = (DateTime)m_recvbuf.GetValue();
                UInt32 quality = Convert.ToUInt32(m_recvbuf.GetValue());

                regs[i] = new StWWRegister(id, value, time, quality);
            }

            if (!StDB.WWAddRegister(conID, regs))
                throw new Exception(StResourceMgr.GetString("Add.Error to add new register"));

            m_sndbuf.AddValue(true);
        }

        /// <summary>
        /// Queries a WW connection between two DateTime values and replies with the number of rows
        /// found.
        /// </summary>
        void ExecuteWWQuery()
        {
            //Result
            m_sndbuf.Add(CMD_WW_QUERY);

            int conID = (int)m_recvbuf.GetValue();

            if (conID != m_handle)
                Log(LogType.warning, "Query Execution. Unexpected handle.", string.Format("ID:{0:X}, Expected ID:{1:X}", conID, m_handle));

            DateTime startTime = (DateTime)m_recvbuf.GetValue();
            DateTime endTime = (DateTime)m_recvbuf.GetValue();
                        
            // Open
            int rows = StDB.WWQuery(conID, startTime, endTime);
            m_sndbuf.AddValue(rows);

            if (IsTracing)
                Trace(LogType.trace, "Query executed.", string.Format("ID:{0:X}, Rows: {1}", conID, rows));
        }

        /// <summary>
        /// Starts every reply: resets the send buffer, then writes STX, a zero byte, the request's
        /// counter so the client can match reply to request, and a zero value. CreateFooter later
        /// writes the payload length at SIZE_POS.
        /// </summary>
        void CreateHeader()
        {
            m_sndbuf.Reset();
            m_sndbuf.Add(STX);
            m_sndbuf.Add((byte)0);
            m_sndbuf.Add(m_recvbuf.GetInt32(COUNTER_POS));
            m_sndbuf.Add(0);
        }

        /// <summary>
        /// Finishes the reply: writes the payload length (everything after the 10-byte header),
        /// then appends the byte-wide sum of the payload and ETX, the same checksum CheckFooter
        /// expects. Example: payload 0x20, 0x05 gives checksum 0x25.
        /// </summary>
        void CreateFooter()
        {
            m_sndbuf.SetAt(SIZE_POS, m_sndbuf.Length - HEADER_SIZE);

            byte lrc = 0x00;
            for (int i = m_sndbuf.Length, pos = HEADER_SIZE; pos < i; ++pos)
            {
                lrc = (byte)(lrc + m_sndbuf.Data[pos]);
            }

            m_sndbuf.Add(lrc);
            m_sndbuf.Add(ETX);
        }

        /// <summary>
        /// Error payload: the CMD_ERROR byte, the numeric code, then the message text; it must sit
        /// between CreateHeader and CreateFooter.
        /// </summary>
        void CreateErrorMsg(int error, string Message)
        {
            m_sndbuf.Add(CMD_ERROR);
            m_sndbuf.AddValue(error);
            m_sndbuf.AddValue(Message);
        }
    }
}
