/*
 * Serves one client connection of a binary request and reply protocol. ProcessReceived appends
 * each received chunk to m_recvbuf and steps through a state machine (header, body start, body
 * end, footer) until a whole frame with a matching checksum and ETX is buffered; ExecuteCommand
 * then dispatches on the command byte. Each Execute method reads its parameters from m_recvbuf
 * with GetValue in a fixed order and writes a reply into m_sndbuf, which CreateHeader starts and
 * CreateFooter closes with size, checksum and ETX; exceptions turn into a CMD_ERROR reply instead.
 * m_handle and m_connType carry state between commands: Open, WWOpen and Login set them, later
 * commands compare against or use that handle, and Destroy releases it. The state stays
 * SEND_ANSWER after a reply is built, and only Reset returns it to WAITING_HEADER for the next
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Threading;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Studio.ADOServer.ADO;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using Studio.Gateway.IoTHub;
using StDBConnection = Studio.ADOServer.DB.StDBConnection;
using StDBProvider = Studio.ADOServer.DB.StDBProvider;

namespace Studio.ADOServer
{
	/// <summary>
	/// Protocol handler for a single client: one instance owns the receive and send buffers, the
	/// open database handle and the client's protocol version, and is tagged in logs with the ID
	/// given to the constructor.
	/// </summary>
	internal class StProtocol : IStProtocol
	{
        #region Definitions

        /// <summary>
        /// The header is 10 bytes: STX at 0, the Int32 counter at 1, the reserved flags byte at 5
        /// and the Int32 body size at 6. The footer is one checksum byte plus ETX, so a frame whose
        /// body size is N occupies N + 12 bytes in total.
        /// </summary>
        const Int32 HEADER_SIZE = 10;
        const Int32 FOOTER_SIZE = 2;
        const Int32 STX_POS = 0;
        const Int32 COUNTER_POS = 1;
        const Int32 FLAGS_POS = 5;
        const Int32 SIZE_POS = 6;

        /// <summary>
        /// The body begins at offset 10 with the command byte, so parameters start at
        /// START_DATA_POS, 11. In a reply the first value after the command byte also starts at 11,
        /// which ExecuteGetRegisters depends on when it patches its row count.
        /// </summary>
        const Int32 CMD_POS = 10;
        const Int32 RC_POS = 10;
        const Int32 START_DATA_POS = 10 + 1;

        /// <summary>
        /// Value returned to the client in the CMD_VERSION reply.
        /// </summary>
        const Int32 SERVER_VERSION = 5;

        /// <summary>
        /// Upper bound on the declared body size, 1 MiB (1,048,576 bytes); CheckHeader rejects a
        /// larger size before the receive buffer is grown to hold it.
        /// </summary>
        const Int32 MAX_MESSAGE_SIZE = 1024 * 1024;

        /// <summary>
        /// Receive states in the order a frame passes through them; SEND_ANSWER means a whole frame
        /// has been executed and its reply is waiting in m_sndbuf.
        /// </summary>
        const Int32 WAITING_HEADER = 0;
        const Int32 WAITING_DATA_START = 1;
        const Int32 WAITING_DATA_END = 2;
	    const Int32 WAITING_FOOTER = 3;
        const Int32 SEND_ANSWER = 4;

        /// <summary>
        /// IsTracing gates verbose output. The Trace overloads write through StTracer and the Log
        /// overloads through Logger, and both tag each entry with this client's ID and the current
        /// handle.
        /// </summary>
        private bool IsTracing { get { return StTracer.Enabled; } }
	    void Trace(LogType type, String message, String detail)
        {
            StTracer.Trace(type, m_clientID, m_handle, message, detail);
        }
        void Trace(LogType type, String message)
        {
            StTracer.Trace(type, m_clientID, m_handle, message, "");
        }

        /// <summary>
        /// Logging of errors and warnings goes through these overloads whether or not tracing is
        /// on, as long as Logger is enabled.
        /// </summary>
        private bool IsLogging { get { return Logger.Enabled; } }
        void Log(LogType type, String message, String detail)
        {
            Logger.Log(type, m_clientID, m_handle, message, detail);
        }
        void Log(LogType type, String message)
        {
            Logger.Log(type, m_clientID, m_handle, message, "");
        }


	    /// <summary>
	    /// Frame delimiters: CheckHeader and CheckFooter require STX as the first byte and ETX as
	    /// the last, and CreateHeader and CreateFooter write them into every reply.
	    /// </summary>
	    const Byte STX = (Byte)0x02;
        const Byte ETX = (Byte)0x03;

        /// <summary>
        /// Command codes are the byte at CMD_POS. ExecuteCommand maps each code to its handler, and
        /// every reply starts with the same code, or with CMD_ERROR (0) when the request failed.
        /// </summary>
        const Byte CMD_ERROR = 0;
        const Byte CMD_VERSION = 1;
        const Byte CMD_OPEN = 16;
        const Byte CMD_CLOSE = 17;
        const Byte CMD_LOGIN = 18;
        const Byte CMD_LOGOUT = 19;
        const Byte CMD_GET_PROPERTIES = 20;
        const Byte CMD_WW_OPEN = 21;
        const Byte CMD_CLOSE_SERVER = 31;
        const Byte CMD_QUERY = 32;
        const Byte CMD_END_QUERY = 33;
        const Byte CMD_SET_DECIMATION = 34;
        const Byte CMD_WW_QUERY = 35;
        const Byte CMD_GET_REGISTERS = 48;
        const Byte CMD_ADD = 64;
        const Byte CMD_WW_ADD = 65;
        const Byte CMD_UPDATE = 69;
        const Byte CMD_UPDATE_CURRENT = 70;
        const Byte CMD_DELETE = 80;
        const Byte CMD_DELETE_EX = 81;
        const Byte CMD_CURSOR_OPEN = 96;
        const Byte CMD_CURSOR_CLOSE = 97;
        const Byte CMD_CURSOR_FETCH = 98;
        const Byte CMD_CURSOR_CHANGE = 99;
        const Byte CMD_EXECUTE = 112;
        const Byte CMD_CREATE_TABLE = 116;
        const Byte CMD_DROP_TABLE = 117;
        const Byte CMD_TABLE_INSERT = 120;
        const Byte CMD_TABLE_UPDATE = 121;
        const Byte CMD_TABLE_DELETE = 122;
        const Byte CMD_ADD_SEC_QUERY_DATA = 128;
        const Byte CMD_DATA_PROTECTION = 129;
        const Byte CMD_AZURE_IOTHUB_OPEN = 123;
        const Byte CMD_AZURE_IOTHUB_CLOSE = 124;
        const Byte CMD_AZURE_IOTHUB_GETSTATUS = 125;
        const Byte CMD_AZURE_IOTHUB_SEND_MSG = 126;
        const Byte CMD_AZURE_IOTHUB_GETMSGID = 130;
        const Byte CMD_AZURE_IOTHUB_GETQUEUESIZE = 131;
        const Byte CMD_AZURE_IOTHUB_CLEARQUEUE = 132;
        const Byte CMD_WW_SET_RETRIEVAL_MODE = 133;

        #endregion

        #region Attributes

        /// <summary>
        /// Collects raw bytes across ProcessReceived calls until a whole frame is present; once the
        /// frame is checked, its read position is moved past the command byte so the handlers can
        /// read parameters in order.
        /// </summary>
        private StBuffer m_recvbuf = new StBuffer();
        // Message Format: 
        // STX - Counter - Reserved - Size(32bit, packet body size only) - [BODY] - Check - ETX
        //
        // Body Format: CMD - PARAMSx
        //
        // Error msg: cmd:00 error:32bit message:String
        //
        // DataProtection cmd:129 String EncryptedVerificationString String AppUUID String AppPath


        #endregion

        #region Properties

        private int m_nSize;
        /// <summary>
        /// Expected frame length, body size plus HEADER_SIZE plus FOOTER_SIZE, computed in
        /// CheckHeader; CheckFooter waits until this many bytes are buffered.
        /// </summary>
        private int m_nTotsize;
        /// <summary>
        /// Holds one of the WAITING_* constants or SEND_ANSWER and selects which check
        /// ProcessReceived runs next.
        /// </summary>
        private int m_nState;
	    /// <summary>
	    /// Handle of the connection opened by Open, WWOpen or Login; -1 means none is open, and
	    /// Destroy does nothing in that case.
	    /// </summary>
	    private int m_handle = -1;
	    private long m_clientID;
	    /// <summary>
	    /// Decides how Destroy releases m_handle: StudioADO handles go to StDB.Close, StDB handles
	    /// to StDBConnectionManager.Remove, and Unknown releases nothing.
	    /// </summary>
	    private StConnectionType m_connType;
        /// <summary>
        /// Version the client sent with CMD_VERSION. It stays 0 until then, so before that command
        /// ExecuteOpen skips the index array and ExecuteWWOpen skips the tag ranges, units and
        /// descriptions.
        /// </summary>
        private int m_nClientVersion;

        public Int32 DBConnection { get { return m_handle; } }
	    public StConnectionType ConnectionType { get { return m_connType; } }
        /// <summary>
        /// SendBuffer and SendSize together describe the reply built for the last frame that was
        /// processed; the caller sends them after ProcessReceived returns true.
        /// </summary>
        public byte[] SendBuffer { get { return m_sndbuf.Data; } }

        /// <summary>
        /// Only the lifecycle commands (version, open, close, login, logout, query and cursor open
        /// or close) change this status; every other command leaves it as it was.
        /// </summary>
        private StProtocolStatus m_status;
        public StProtocolStatus Status { get { return m_status; } }
        public Int32 SendSize { get { return m_sndbuf.Length; } }

        #endregion

        #region StProtocol

        /// <summary>
        /// Reply under construction. CreateHeader clears it first, so anything a handler wrote
        /// before failing is thrown away when the error reply is built.
        /// </summary>
        private StBuffer	m_sndbuf = new StBuffer();
        /// <summary>
        /// Command byte of the frame being assembled, read in CheckDataStart and dispatched in
        /// ExecuteCommand.
        /// </summary>
        private Byte		m_command;

	    /// <summary>
	    /// The connection type starts as Unknown and becomes StudioADO or StDB only when an open or
	    /// login command succeeds in setting it.
	    /// </summary>
	    internal StProtocol (Int64 ID)
	    {
			m_connType = StConnectionType.Unknown;
            m_clientID = ID;
            // Puts the state machine in WAITING_HEADER with an empty receive buffer.
            Reset();
	    }

        /// <summary>
        /// Releases the connection held by this client according to m_connType and clears the
        /// handle, so a second call returns at once.
        /// </summary>
        public void Destroy()
        {
            if (m_handle == -1)
                return;

            // With m_connType still Unknown no case matches, and the handle is only cleared.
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

	    // ProcessReceived returns true if there is something to send!
        public Boolean ProcessReceived(byte[] buf, Int32 bytes)
        {
            try
            {
                // buf[CMD_POS] indexes the raw incoming chunk, which may be shorter than 11 bytes
                // or begin in the middle of a frame; the try around it keeps such a failure from
                // stopping processing.
                if (IsTracing)
                {
                    Log(LogType.trace, String.Format(
                        "Processing received message. State: {0}; Size: {1}; Command: 0x{2:X}"
                        , m_nState
                        , bytes
                        , buf[CMD_POS])
                    );
                }
            }
            catch (System.Exception ex)
            {
                Log(LogType.error, String.Format(
    "Could not trace message while processing received message. Exception: {0}"
    , ex.Message)
);
            }

            // Nothing is added to the receive buffer in this case, so the partial frame stays as
            // it was.
            if (bytes == 0)
                return false;			// Conection closed!

            try
            {		
                // Only the check for the current state is called, but each check calls the next
                // one when enough bytes are present, so a chunk that holds a whole frame runs
                // every check and the command in this one call.
                m_recvbuf.Add(buf, bytes);

                // No case handles SEND_ANSWER, so bytes arriving before Reset are appended but not
                // examined.
                switch (m_nState)
                {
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
                {
                    Log(LogType.trace, String.Format(
    "Processing received message. StADOException: {0}"
    , e.Message)
);
                }
                int error_code = -99; //Value not used in the clients, any value diferent from 0 works
                return FormatExceptionMessage(error_code, e.Message);
            }
            catch (StException e)
            {
                if (IsTracing)
                {
                    Log(LogType.trace, String.Format(
    "Processing received message. StException: {0}"
    , e.Message)
);
                }
                return FormatExceptionMessage(e.ErrorCode, e.Message);
            }
            catch (Exception e)
            {				
                // CreateHeader resets m_sndbuf, so a reply partly written by the failing handler
                // is replaced by the error reply.
                CreateHeader();
                CreateErrorMsg((int)StErrors.SystemException, e.Message);	
                CreateFooter();

                Log(LogType.error, String.Format(
    "Processing received message. Exception: {0}"
    , e.Message)
);
            }
            // Here the result depends on the state: when the exception came from ExecuteCommand
            // the state is already SEND_ANSWER and the error reply is sent; when it came from a
            // header check the state is still earlier and false is returned.
            return (m_nState == SEND_ANSWER);

        }

        /// <summary>
        /// Replaces whatever m_sndbuf held with a complete CMD_ERROR frame carrying the code and
        /// message, logs the message as an error, and always reports that there is something to
        /// send.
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
		/// Returns to waiting for a new header and empties the receive buffer; it has to be called
		/// after a reply is taken, because otherwise the state stays SEND_ANSWER.
		/// </summary>
		public void Reset()
		{
			m_nState = WAITING_HEADER;
			m_command = 0;

			m_recvbuf.Reset();
		}

        /// <summary>
        /// Always throws; callers use it to stop the current check, and ProcessReceived turns the
        /// StException into an error reply.
        /// </summary>
        void Error(StErrors error)
        {
            throw new StException(error);
        }

		/// <summary>
		/// The STX check runs on the very first byte, so a frame that does not start with STX is
		/// rejected before the rest of the header arrives.
		/// </summary>
		internal void CheckHeader()
		{
			if (m_recvbuf.GetByte(STX_POS) != STX)	// STX[0]
				Error( StErrors.ProtocolStx );

			// With fewer than 10 bytes the state stays WAITING_HEADER and the next chunk reruns
			// this check.
			if (m_recvbuf.Length < HEADER_SIZE)		// All header?
				return;					// Not, exit!

			if (m_recvbuf.GetByte(FLAGS_POS) != 0)				// Reserved[0]
                Error(StErrors.ProtocolFlagNotSupported);

			// The declared size counts only the body, the command byte plus parameters, not header
			// or footer.
			m_nSize = m_recvbuf.GetInt32(SIZE_POS);		// Size[0]
            if (m_nSize > MAX_MESSAGE_SIZE)
                throw new StException(StErrors.ProtocolSize);

			// Example: a body size of 6 gives a total of 6 + 10 + 2 = 18 bytes, with the checksum
			// at index 16 and ETX at index 17.
			m_nTotsize = m_nSize+HEADER_SIZE+FOOTER_SIZE;	// data+size+hs+hf+fs+ff

			m_nState = WAITING_DATA_START;

            // Grows the buffer once to the full frame length so the remaining chunks can be
            // appended without further growth.
            m_recvbuf.EnsureCapacity(m_nTotsize);

			// If exactly 10 bytes are buffered, the command byte has not arrived yet and the next
			// chunk continues in WAITING_DATA_START.
			if (m_recvbuf.Length > HEADER_SIZE)
				CheckDataStart();
		}

		/// <summary>
		/// Reached only with at least 11 bytes buffered, so the command byte is present; only
		/// CMD_VERSION has its body size checked here, other commands are checked when executed.
		/// </summary>
		internal void CheckDataStart()
		{
			m_command = m_recvbuf.GetByte(CMD_POS);

            switch (m_command)
            {
                case CMD_VERSION:
                    // A version request must carry exactly 6 body bytes, the command byte plus the
                    // version value; any other size fails before the rest of the body is awaited.
                    if (m_nSize != 6)                            // Size == 6 only!
                        Error(StErrors.ProtocolSize);
                    break;
            }
			
			m_nState = WAITING_DATA_END;

			// The buffer already holds the command byte at this point, so this always continues
			// into CheckDataEnd.
			if (m_recvbuf.Length >= START_DATA_POS)
				CheckDataEnd();
		}

		/// <summary>
		/// Example with body size 6: after 12 bytes, 12 - 10 = 2 is less than 6 and the state stays
		/// WAITING_DATA_END; once 18 bytes are in, 8 is at least 6 and the footer check runs.
		/// </summary>
		internal void CheckDataEnd()
		{
			if ((m_recvbuf.Length - HEADER_SIZE) >= m_nSize)
			{							// Received all messages?
				m_nState = WAITING_FOOTER;

				CheckFooter();			// Check footer!
			}
		}

		/// <summary>
		/// Waits for the whole frame, then verifies checksum and ETX before executing. The state is
		/// set to SEND_ANSWER before ExecuteCommand, so a handler exception still leaves a reply to
		/// send.
		/// </summary>
		private void CheckFooter()
		{
			if (m_recvbuf.Length < m_nTotsize)			// Received all message?
				return;							

			// The checksum is the sum of the body bytes only, indexes 10 up to 10 + size - 1,
			// wrapping at 256 because it is kept in a Byte; for example body bytes 0xFF and 0x02
			// give 0x01.
			Byte cs = 0;
			Int32 datasize = m_nSize + HEADER_SIZE;
			for (int i = HEADER_SIZE; i < datasize; i ++)		// Data + Size + STX + Reserved
				cs += m_recvbuf.GetByte(i);

			// The checksum byte sits right after the body, at index size + 10, and ETX at the next
			// index.
			if (m_recvbuf.GetByte(datasize) != cs)		// CS
				Error(StErrors.ProtocolCs);

			if (m_recvbuf.GetByte(datasize+1) != ETX)		// ETX
				Error(StErrors.ProtocolEtx);

			m_nState = SEND_ANSWER;
			ExecuteCommand();
		}

		/// <summary>
		/// Starts the reply header, moves the read position past the command byte, runs the
		/// handler, and ends the reply with the footer; if a handler throws, CreateFooter is
		/// skipped here and ProcessReceived builds the error frame instead.
		/// </summary>
		private void ExecuteCommand()
		{
            CreateHeader();

            // Every handler reads its parameters with GetValue starting from offset 11, in exactly
            // the order the client wrote them.
            m_recvbuf.SetPos(START_DATA_POS);

			switch (m_command)
			{
				case CMD_VERSION:
					// The status is set before the handler runs, so it becomes HasVersion even if
					// reading the version fails.
					m_status = StProtocolStatus.HasVersion;
					ExecuteVersion();
					break;

				case CMD_OPEN:			
					// For the open commands and login, the status becomes Open only after the
					// handler returned without throwing.
					ExecuteOpen();
					m_status = StProtocolStatus.Open;
					break;

				case CMD_WW_OPEN:			
					ExecuteWWOpen();
					m_status = StProtocolStatus.Open;
					break;

				case CMD_CLOSE:	
					// During close and logout the status is ToClose while the handler runs and
					// becomes Closed only after it returns; a failure leaves it at ToClose.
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
                    // Queries and cursor opens set HasQuery after success, and their end or close
                    // commands set ClosedQuery.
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

				// Server shutdown writes no reply body, so the frame carries a body size of 0
				// after CreateFooter.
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

                // After Version 1.2.0 Only
                case CMD_DELETE_EX:
                    ExecuteDeleteEx();
                    break;
                case CMD_ADD_SEC_QUERY_DATA:
                    ExecuteAddSecQueryData();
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
                case CMD_DATA_PROTECTION:
                    ExecuteDataProtection();
                    break;
                case CMD_AZURE_IOTHUB_OPEN:
					ExecuteAzureIoTHubOpen();
					break;
                case CMD_AZURE_IOTHUB_CLOSE:
					ExecuteAzureIoTHubClose();
					break;
                case CMD_AZURE_IOTHUB_GETSTATUS:
					ExecuteAzureIoTHubGetStatus();
					break;
                case CMD_AZURE_IOTHUB_SEND_MSG:
					ExecuteAzureIoTHubSendMsg();
					break;
                case CMD_AZURE_IOTHUB_GETQUEUESIZE:
					ExecuteAzureIoTHubGetQueueSize();
					break;
                case CMD_AZURE_IOTHUB_GETMSGID:
					ExecuteAzureIoTHubGetMsgId();
					break;
                case CMD_AZURE_IOTHUB_CLEARQUEUE:
					ExecuteAzureIoTHubClearQueue();
					break;
                case CMD_WW_SET_RETRIEVAL_MODE:
                    SetRetrievalMode();
                    break;
                default:
                    // An unknown command code throws, which ProcessReceived answers with a
                    // CMD_ERROR reply.
                    Error(StErrors.ProtocolCmd);
                    break;
			}

			// Writes the body size, checksum and ETX into the reply built by the handler.
			CreateFooter();			// Create response
		}

        // 06/08/2008
        void ExecuteVersion()
        {
            // Stored for later commands: ExecuteOpen reads indexes only from version 2 on, and
            // ExecuteWWOpen reads ranges, units and descriptions only from version 4 on.
            m_nClientVersion = (Int32)m_recvbuf.GetValue();

            m_sndbuf.Add(CMD_VERSION);
            m_sndbuf.AddValue( SERVER_VERSION );
        }

        /// <summary>
        /// Passed to the FromBuffer calls of Open, WWOpen and Login; it starts true and is replaced
        /// by the result of the last CMD_DATA_PROTECTION request.
        /// </summary>
        Boolean m_clientHasDataProtection = true;
        /// <summary>
        /// Reads three strings in order: the encrypted verification text, the application UUID and
        /// the application path; the last two are assigned to StudioDataProtection properties
        /// before the check runs.
        /// </summary>
        void ExecuteDataProtection()
        {
            String encrypted = (String) m_recvbuf.GetValue(); //String cmd
            String appUUID = (String) m_recvbuf.GetValue(); //String appUUID
            String appPath = (String) m_recvbuf.GetValue(); //String appPath

            // These are assigned on the class itself, not on an instance, and are in place before
            // WasProtectedBySender and the verification below use StudioDataProtection.
            StudioDataProtection.AppUUID = appUUID;
            StudioDataProtection.AppPath = appPath;

            m_clientHasDataProtection = StudioDataProtection.WasProtectedBySender( encrypted );
            Boolean verifyResult = VerifyDataProtection(encrypted);

            if (!verifyResult)
            {
                Log(LogType.error, "Invalid Data Protection configuration. Please check if the password in the Studio menu (Project->Options->Data Protection) matches with the Studio Database Gateway (File->Data Protection).");
                // On a failed check this thread waits one second before the false result is sent
                // back.
                System.Threading.Thread.Sleep(1000);
            }

            m_sndbuf.Add(CMD_DATA_PROTECTION);
            // The reply is the command byte followed by the boolean result; a mismatch does not
            // raise an error reply.
            m_sndbuf.AddValue( verifyResult );
        }

        /// <summary>
        /// Decrypts the received text with the current data protection settings and succeeds only
        /// if the result equals the fixed phrase "Data Protection".
        /// </summary>
        private bool VerifyDataProtection(String verifyPassword)
        {
            StudioDataProtection sdp = new StudioDataProtection();
            String decrypted = sdp.SetDataProtection(verifyPassword);
            return (decrypted == "Data Protection");            
        }

        /// <summary>
        /// Opens a StudioADO table connection. The parameter order is database config, column
        /// count, that many names, that many types, the key array, and the index array when the
        /// client version is 2 or higher.
        /// </summary>
        void ExecuteOpen()
        {
            m_connType = StConnectionType.StudioADO;

            m_sndbuf.Add( CMD_OPEN );

            // read database properties
            StDBConfig conf = new StDBConfig();
            // FromBuffer reads the configuration first, so the column data below starts where it
            // stopped reading.
            conf.FromBuffer(m_recvbuf, m_clientHasDataProtection);

            Int32 nColumns = (Int32)m_recvbuf.GetValue();
            String[] columns = m_recvbuf.GetStringArray(nColumns);
            Int32[] types = m_recvbuf.GetIntArray(nColumns);
            // Unlike names and types, the key array is read without a count argument.
            Int32[] keys = m_recvbuf.GetIntArray();
            Int32[] indexes = null;

            if (m_nClientVersion >= 2)
            {
                indexes = m_recvbuf.GetIntArray();
            }

            // open Database
            if (m_handle != -1)
                StDB.Close(m_handle);

            m_handle = StDB.Open(conf, columns, types, keys, indexes);

            // Check Valid Handle!
            if (m_handle == -1)
                throw new StADOException(conf, null, null, StResourceMgr.GetString("Open.Fail to open database"));

            // Add results
            m_sndbuf.AddValue(m_handle);
            m_sndbuf.AddValue(StDB.IsConnected(m_handle));

            if (IsTracing)
            {
                Trace(LogType.trace, "Connection open", String.Format("ID:{0:X}, Table:{1}, Columns:{2} ",
                                m_handle, conf.table,
                                String.Join(",", columns)));
            }
        }

        // Close DB
        void ExecuteClose()
        {
            m_sndbuf.Add(CMD_CLOSE);

            Int32 handle = (Int32)m_recvbuf.GetValue();

            if (handle != m_handle)
            {

                Log(LogType.warning, "Connection closing. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            // The reply echoes the closed handle.
            m_sndbuf.AddValue(handle);

            // Close Connection
            StDB.Close(handle);

            if (IsTracing)
            {
                Trace(LogType.trace, "Connection closed", String.Format("ID:{0:X}", handle));
            }

            m_handle = -1;
        }

        // Query
        void ExecuteQuery()
        {
            m_sndbuf.Add(CMD_QUERY);

            Int32 handle = (Int32)m_recvbuf.GetValue();

            if (handle != m_handle)
            {
                Log(LogType.warning, "Query Execution. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));

            }

            Int32[] cols = m_recvbuf.GetIntArray();

            Int32 numFilter = (Int32)m_recvbuf.GetValue();

            // With a count of zero or less the arrays stay null and the loops below do not run, so
            // StDB.Query receives null for the unused filter or sort.
            Int32[] criterias = numFilter > 0 ? new Int32[numFilter] : null;
            Int32[] criteriaCols = numFilter > 0 ? new Int32[numFilter] : null;
            object[] values = numFilter > 0 ? new Object[numFilter] : null;

            for (Int32 i = 0; i < numFilter; i++)
            {
                criterias[i] = (Int32)m_recvbuf.GetValue();
                criteriaCols[i] = (Int32)m_recvbuf.GetValue();
                values[i] = m_recvbuf.GetValue();
            }

            Int32 numSec = (Int32)m_recvbuf.GetValue();
            Int32[] orderCols = numSec > 0 ? new Int32[numSec] : null;
            Boolean[] asc = numSec > 0 ? new Boolean[numSec] : null;

            for (Int32 i = 0; i < numSec; i++)
            {
                orderCols[i] = (Int32)m_recvbuf.GetValue();
                asc[i] = (Boolean)m_recvbuf.GetValue();
            }

            Int32 top = (Int32)m_recvbuf.GetValue();
            Int32 flags = (Int32)m_recvbuf.GetValue();

            // Execute Query!
            Int32 nRows = StDB.Query(handle,
                            cols,
                            criterias,
                            criteriaCols,
                            values,
                            orderCols,
                            asc, 
                            top,
                            flags);

            // The reply carries only the row count; the rows themselves are read later with
            // CMD_GET_REGISTERS.
            m_sndbuf.AddValue(nRows);
            if (IsTracing)
            {
                Trace(LogType.trace, "Query executed.", String.Format("ID:{0:X}, Rows: {1}, Top:{2}",  handle, nRows, top));
            }
        }

        /// <summary>
        /// Reads the handle, an enable flag and an interval in milliseconds, passes them to
        /// StDB.SetDecimation and replies with its boolean result.
        /// </summary>
        void SetDecimation()
        {
            m_sndbuf.Add(CMD_SET_DECIMATION);
            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Set Decimation. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            bool enable = (bool)m_recvbuf.GetValue();
            int milliseconds = (int)m_recvbuf.GetValue();

            // Execute Decimation!
            bool result = StDB.SetDecimation(handle, enable, milliseconds);

            m_sndbuf.AddValue(result);
            if (IsTracing)
            {
                Trace(LogType.trace, "Set Decimation Executed.", String.Format("ID:{0:X}, Enable: {1}, Interval:{2}ms", handle, enable, milliseconds));
            }
		
		}

        // End Query
        void ExecuteEndQuery()
        {
            m_sndbuf.Add(CMD_END_QUERY);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Query Ending. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            // Execute Query!
            StDB.EndQuery(handle);

            m_sndbuf.AddValue(handle);
            if (IsTracing)
            {
                Trace(LogType.trace, "Query ended.", String.Format("ID:{0:X}", handle));
            }
        }

        // GetRegisters
        void ExecuteGetRegisters()
        {
            m_sndbuf.Add(CMD_GET_REGISTERS);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Register reading. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            Int32 nFirst = (Int32)m_recvbuf.GetValue();

            // The client numbers rows from 1, so a start row of 1 moves to index 0.
            if (nFirst != -1)
            {
                //The database handling of indexes(especially time ascending index) is 0 based
                StDB.MoveTo(handle, nFirst - 1);
            }

            Int32 nRegisters = (Int32)m_recvbuf.GetValue();
            Int32 nValidRegisters = 0;

            // Placeholder for the row count, which is only known after the loop and is overwritten
            // further down.
            m_sndbuf.AddValue(0);

            DateTime startTime = DateTime.Now;

            for (; nRegisters > 0; nRegisters--)
            {
                // GetNext returns null at the end of the result, which stops the loop early.
                // Example: asking for 100 rows when 37 remain sends 37 rows and a count of 37.
                object[] values = StDB.GetNext(handle);
                if (values == null)
                    break;

                nValidRegisters++;
                int nValues = values.Length;
                for (int i = 0; i < nValues; i++)
                {
                    m_sndbuf.AddValue(values[i]);
                }

            }

            // Overwrites the placeholder at offset 11, right after the reply's command byte; it
            // depends on the placeholder and the final count being written as the same type, both
            // Int32.
            m_sndbuf.SetValueAt(START_DATA_POS, nValidRegisters);

            StDB.Log(LogType.information, "Time to send registers: " + (DateTime.Now - startTime).Milliseconds.ToString());

            if (IsTracing)
            {
                Trace(LogType.trace, "Registers read.", String.Format("ID:{0:X}, Rows: {1}, First: {2}", handle, nValidRegisters, nFirst));
            }
        }

        // Add New
        void ExecuteAdd()
        {
            m_sndbuf.Add(CMD_ADD);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Register adding. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            // The row values arrive as a single array after the handle, and a false result from
            // AddRegister is raised as a plain Exception, which ProcessReceived reports with
            // StErrors.SystemException.
            object[] values = m_recvbuf.GetArray();

            if (!StDB.AddRegister(handle, values))
            {
                throw new Exception(StResourceMgr.GetString("Add.Error to add new register"));
            }

            m_sndbuf.AddValue(true);
            if (IsTracing)
            {
                Trace(LogType.trace, "Registers added.", String.Format("ID:{0:X}, Values: {1}", handle, values.Length));
            }
        }

        // Update
        void ExecuteUpdate()
        {
            m_sndbuf.Add(CMD_UPDATE);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Register update. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            Int32[] columns = m_recvbuf.GetIntArray();
            object[] values = new object[columns.Length];
            for (int i=0; i<columns.Length; i++)
            {
                values[i] = m_recvbuf.GetValue();
            }


            Int32 numWhere = (Int32)m_recvbuf.GetValue();
            Int32[] ops = numWhere > 0 ? new Int32[numWhere] : null;
            Int32[] columnsWhere = numWhere > 0 ? new Int32[numWhere] : null;
            object[] valuesWhere = numWhere > 0 ? new Object[numWhere] : null;

            for (Int32 i = 0; i < numWhere; i++)
            {
                ops[i] = (Int32)m_recvbuf.GetValue();
                columnsWhere[i] = (Int32)m_recvbuf.GetValue();
                valuesWhere[i] = m_recvbuf.GetValue();
            }

            // Execute Query!
            Int32 nRows = StDB.Update(handle,
                                columns,
                                values,
                                ops,
                                columnsWhere,
                                valuesWhere);

            // An update that touches no row is treated as an error just like a negative result, so
            // a successful reply always carries a count of at least 1.
            if (nRows == 0)
            {
                throw new Exception(StResourceMgr.GetString("Update.The update command did not update any register in the database"));
            }
            else if (nRows < 0)
            {
                throw new Exception(StResourceMgr.GetString("Update.Fail to execute the update command"));
            }

            m_sndbuf.AddValue(nRows);
            if (IsTracing)
            {
                Trace(LogType.trace, "Registers updated", String.Format("ID:{0:X}, Rows: {1}", handle, nRows));
            }
        }

        // Update Current
        void ExecuteUpdateCurrent()
        {
            m_sndbuf.Add(CMD_UPDATE_CURRENT);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Current register update. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            Int32 nRow = (Int32)m_recvbuf.GetValue();

            Int32[] columns = m_recvbuf.GetIntArray();
            object[] values = new object[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                values[i] = m_recvbuf.GetValue();
            }

            // Execute Query!
            StDB.MoveTo(handle, nRow);

            if (!StDB.UpdateCurrent(handle, columns, values))
            {
                throw new Exception(StResourceMgr.GetString("UpdateCurrent.Fail to update register"));
            }

            m_sndbuf.AddValue(true);
            if (IsTracing)
            {
                Trace(LogType.trace, "Current register updated.", String.Format("ID:{0:X}, Row: {1}", handle, nRow));
            }
        }

        // Delete
        void ExecuteDelete()
        {
            m_sndbuf.Add(CMD_DELETE);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Register update. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }
            Int32 numWhere = (Int32)m_recvbuf.GetValue();


            Int32[] ops = numWhere > 0 ? new Int32[numWhere] : null;
            Int32[] columns = numWhere > 0 ? new Int32[numWhere] : null;
            object[] values = numWhere > 0 ? new Object[numWhere] : null;

            for (Int32 i = 0; i < numWhere; i++)
            {
                ops[i] = (Int32)m_recvbuf.GetValue();
                columns[i] = (Int32)m_recvbuf.GetValue();
                values[i] = m_recvbuf.GetValue();
            }

            // Execute Query!
            Int32 nRows = StDB.Delete(handle,
                                ops,
                                columns,
                                values);

            m_sndbuf.AddValue(nRows);
            if (IsTracing)
            {
                Trace(LogType.trace, "Registers deleted", String.Format("ID:{0:X}, Rows: {1}", handle, nRows));
            }
        }

        // Delete Ex
        void ExecuteDeleteEx()
        {
            m_sndbuf.Add(CMD_DELETE_EX);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Register delete. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }
            Int32[] columnPks = m_recvbuf.GetIntArray();
            Int32 numPks = (Int32)m_recvbuf.GetValue();

            Int32 nPk = columnPks.Length;

            //equal pattern for each row
            Int32 numWhere = (2 * nPk) - 1;

            Int32[] operators = new int[numWhere];
            Int32[] columns = new int[numWhere];

            for (int i = 0; i < numWhere; i++)
            {
                if (i % 2 == 0)
                {
                    operators[i] = ADO.StDBConnection.CRITERIA_EQUAL;
                    columns[i] = columnPks[i / 2];    
                }
                else
                {
                    operators[i] = ADO.StDBConnection.CRITERIA_AND;
                    columns[i] = -1;
                }
                
            }

            // The same arrays are reused for every row; only the even slots receive new key
            // values, and the odd AND slots stay null.
            Object[] values = new Object[numWhere];
            for (int j = 0; j < numPks; j++)
            {
                // LOOP for each primary key set
                for (int i = 0; i < numWhere; i++)
                {
                    if (i % 2 == 0)
                    {
                        values[i] = m_recvbuf.GetValue();
                    }
                    else
                    {
                        values[i] = null;
                    }
                }

                // Execute Query!
                Int32 nRows = StDB.Delete(handle,
                                    operators,
                                    columns,
                                    values);

                // Each key set must delete exactly one row. A failure stops the loop and raises an
                // error reply, and rows deleted in earlier iterations are not restored by this
                // method.
                if (nRows != 1)
                {
                    if(nRows > 1) {
                        throw new Exception(StResourceMgr.GetString("DeleteEx.The primary key provided was repeated, multiple registers were removed"));
                    }
                    
                    throw new Exception(StResourceMgr.GetString("DeleteEx.Fail to delete register"));
                    
                }
                

            }

            // The reply is just true; the number of deleted rows appears only in the trace.
            m_sndbuf.AddValue(true);
            if (IsTracing)
            {
                Trace(LogType.trace, "Registers deleted.", String.Format("ID:{0:X}, Rows: {1}", handle, numPks));
            }

        }

        /// <summary>
        /// Asks MainFrm to stop the server; nothing is added to the reply after the header.
        /// </summary>
        void ExecuteCloseServer()
        {
            if (IsTracing)
            {
                Trace(LogType.trace, "Stopping server.");
            }

            MainFrm.StopServer();
        }

        // Add Secondary Db
        void ExecuteAddSecQueryData()
        {
            m_sndbuf.Add(CMD_ADD_SEC_QUERY_DATA);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Secondary data update. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            Int32 nCols = (Int32)m_recvbuf.GetValue();        // Read number of PKs
            Int32 nRows = (Int32)m_recvbuf.GetValue();       // Read number of rows

            for (; nRows > 0; nRows-- )
            {
                StDB.AddSecQueryRegister(handle, m_recvbuf.GetArray(nCols));
            }

            m_sndbuf.AddValue(true);
            if (IsTracing)
            {
                Trace(LogType.trace, "Secondary data updated");
            }
        }

        /// <summary>
        /// Logs in with an StDB connection built from the config in the buffer. A connection
        /// already held by this client is removed first, and the new handle is sent back.
        /// </summary>
        void ExecuteLogin()
        {
            m_connType = StConnectionType.StDB;

            m_sndbuf.Add(CMD_LOGIN);

            StDBConnectionConfig conf = new StDBConnectionConfig();
            conf.FromBuffer(m_recvbuf, m_clientHasDataProtection);

            if (IsTracing)
            {
                Trace(LogType.trace, "Login - Trying to Login");
            }

            if (m_handle != -1)
            {
                Trace(LogType.warning, "The connection already exist. Removing the current connection.");
                StDBConnectionManager.Remove(m_handle);
                m_handle = -1;
            }

            // A failure inside Create is wrapped in StDBException so the reply message includes
            // the connection description and the original exception text.
            try
            {
                m_handle = StDBConnectionManager.Create(conf);
            }
            catch (Exception ex)
            {
                Trace(LogType.error, "Login - Exception when opening database", "Connection: " + conf.ToString() + "; Exception: " + ex.Message);
                throw new StDBException(0, null, StResourceMgr.GetString("Login.Fail to open database") + " " + conf.ToString() + "; " + ex.Message);
            }

            //Check Valid Handle!
            if (m_handle == -1)
            {
                Trace(LogType.error, "Login - Fail to open database", conf.ToString());
                throw new StDBException(0, null, StResourceMgr.GetString("Login.Fail to open database") + " " + conf.ToString());
            }

            // Add results
            m_sndbuf.AddValue(m_handle);

            // Sets the receive buffer's MilliSecondPrecision for this connection: 0 when the
            // config disables milliseconds, otherwise the provider's precision, and 1 when neither
            // a provider nor a connection is found.
            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            if (conn != null)
            {
                if(conn.Config != null && conn.Config.MillisecondsDisabled) {
                    m_recvbuf.MilliSecondPrecision = 0;
                }
                else if (conn.Provider != null) {
                    m_recvbuf.MilliSecondPrecision = conn.Provider.MillisecondPrecision;
                }
                else
                {
                    m_recvbuf.MilliSecondPrecision = 1;
                }
            }
            else
            {
                m_recvbuf.MilliSecondPrecision = 1;
            }

            if (IsTracing)
            {
                Trace(LogType.trace, "Login - Success", "");
            }
        }

        /// <summary>
        /// Removes the connection held in m_handle whatever handle the client sent, echoes m_handle
        /// in the reply, then clears it so Destroy has nothing left to release.
        /// </summary>
        void ExecuteLogout()
        {
            m_sndbuf.Add(CMD_LOGOUT);

            Int32 handle = (Int32)m_recvbuf.GetValue();

            // Close Db connection!
            StDBConnectionManager.Remove(m_handle);

            m_sndbuf.AddValue(m_handle);

            if (IsTracing)
            {
                Trace(LogType.trace, "Logout");
            }

            m_handle = -1;
        }

        /// <summary>
        /// Replies with the handle, a property count and that many name and value pairs; the count
        /// of 5 has to match the pairs written below, and without a connection or provider the
        /// count is 0 with no pairs.
        /// </summary>
        void ExecuteGetProperties()
        {
            m_sndbuf.Add(CMD_GET_PROPERTIES);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            if (conn != null && conn.Provider != null)
            {
                StDBProvider prov = conn.Provider;

                m_sndbuf.AddValue(m_handle);
                m_sndbuf.AddValue(5);
                m_sndbuf.AddValue("TableDelimiterPrefix");
                m_sndbuf.AddValue(prov.TableDelimiterPrefix);
                m_sndbuf.AddValue("TableDelimiterSuffix");
                m_sndbuf.AddValue(prov.TableDelimiterSuffix);
                m_sndbuf.AddValue("ColumnDelimiterPrefix");
                m_sndbuf.AddValue(prov.ColumnDelimiterPrefix);
                m_sndbuf.AddValue("ColumnDelimiterSuffix");
                m_sndbuf.AddValue(prov.ColumnDelimiterSuffix);
                m_sndbuf.AddValue("MillisecondPrecision");
                m_sndbuf.AddValue(prov.MillisecondPrecision);
            }
            else
            {
                m_sndbuf.AddValue(m_handle);
                m_sndbuf.AddValue(0);
            }


            if (IsTracing)
            {
                Trace(LogType.trace, "Connection property check");
            }
        }

        //
        //  STDB
        //
        void ExecuteCursorOpen()
        {
            m_sndbuf.Add(CMD_CURSOR_OPEN);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 timeout = (Int32)m_recvbuf.GetValue();
            StDBQueryType queryType = (StDBQueryType)m_recvbuf.GetValue();
            
            //Table mode
            string[] cols = new String[0];
            string tableName = "";
            string filter = "";
            string orderBy = "";
            string sql = "";

            // Any other query type reads neither table fields nor SQL, and the connection below
            // opens no query for it.
            if (queryType == StDBQueryType.Table)
            {
                tableName = (String)m_recvbuf.GetValue();
                filter = (String)m_recvbuf.GetValue();
                orderBy = (String)m_recvbuf.GetValue();
                Int32 cSize = (Int32)m_recvbuf.GetValue();

                cols = new String[cSize];
                for (int i = 0; i < cSize; i++)
                {
                    cols[i] = (String)m_recvbuf.GetValue();
                }

            }
            else if(queryType == StDBQueryType.SqlSelect)
            {
                sql = (String)m_recvbuf.GetValue();
            }

            Int32 nParam = (Int32)m_recvbuf.GetValue();

            StDBParam[] param = new StDBParam[nParam];

            for(int i = 0; i < nParam; i++)
            {
                param[i] = new StDBParam();
                param[i].FromBuffer(m_recvbuf);
            }

             Int32 maxRows = (Int32)m_recvbuf.GetValue();


            // Unlike the other cursor commands, which use m_handle, this one looks up the
            // connection by the handle read from the message.
            StDBConnection c = StDBConnectionManager.GetConnection(dbHandle);

            StDBQuery q = null;
            int cursorId = 0;

            if (c != null)
            {
                if (queryType == StDBQueryType.Table)
                {
                    cursorId = c.OpenQuery(tableName, cols, filter, orderBy, param, maxRows);
                }
                else if (queryType == StDBQueryType.SqlSelect) {
                    cursorId = c.OpenQuery(sql, param, maxRows);
                }

                q = c.GetQuery(cursorId);
            }


            // The reply is cursor ID, row count, column count and each column's description; when
            // no query was opened, three zeros are sent instead.
            if (q != null)
            {
                m_sndbuf.AddValue(cursorId);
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
                Trace(LogType.trace, "Cursor [0x" + cursorId.ToString("X") + "] opened. Rows: " + ((q != null) ? q.RowCount : 0).ToString(), 
                    (queryType==StDBQueryType.Table)?("Table: " + tableName + ", Filter:" + filter):(sql));
            }
        }

        /// <summary>
        /// The handle sent by the client is read but the cursor is closed on the m_handle
        /// connection; the cursor ID is echoed either way.
        /// </summary>
        void ExecuteCursorClose()
        {
            m_sndbuf.Add(CMD_CURSOR_CLOSE);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 cursorId = (Int32)m_recvbuf.GetValue();

            StDBConnection c = StDBConnectionManager.GetConnection(m_handle);
            if (c != null)
            {
                c.CloseQuery(cursorId);
            }

            m_sndbuf.AddValue(cursorId);

            if (IsTracing)
            {
                Trace(LogType.trace, "Cursor [0x" + cursorId.ToString("X") + "] closed.");
            }

        }

        /// <summary>
        /// Returns up to maxRows rows from startRow of an open cursor, each row as its values in
        /// column order, after a leading row count.
        /// </summary>
        void ExecuteCursorFetch()
        {
            m_sndbuf.Add(CMD_CURSOR_FETCH);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 cursorId = (Int32)m_recvbuf.GetValue();
            Int32 startRow = (Int32)m_recvbuf.GetValue();
            Int32 maxRows = (Int32)m_recvbuf.GetValue();


            int nRows = 0;

            StDBConnection c = StDBConnectionManager.GetConnection(m_handle);
            if (c.HasQuery(cursorId))
            {
                nRows = 0;
                StDBQuery q = c.GetQuery(cursorId);

                // Example: 250 rows, startRow 200 and maxRows 100 give min(50, 100) = 50 rows,
                // indexes 200 to 249. When the cursor ID is unknown nothing follows the command
                // byte.
                nRows = System.Math.Min(q.RowCount - startRow, maxRows);
                m_sndbuf.AddValue(nRows);

                for (int i = 0; i<nRows; i++)
                {
                    object[] row = q.GetRowArray(i + startRow);

                    for (int j = 0; j < row.Length; j++)
                    {
                        m_sndbuf.AddValue(row[j]);
                    }
                }
            }


            if (IsTracing)
            {
                Trace(LogType.trace, "Cursor [0x" + cursorId.ToString("X") + "] fetch. Rows: " + nRows.ToString());
            }

        }

        /// <summary>
        /// Applies one insert, update or delete to a cursor row. The column indexes arrive as a
        /// block followed by the values as a second block, not as interleaved pairs.
        /// </summary>
        void ExecuteCursorChange()
        {
            m_sndbuf.Add(CMD_CURSOR_CHANGE);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 cursorId = (Int32)m_recvbuf.GetValue();
            Int32 changeOp = (Int32)m_recvbuf.GetValue();
            Int32 rowIndex = (Int32)m_recvbuf.GetValue();

            Int32 numCols = (Int32)m_recvbuf.GetValue();
            
            int[] cols = new int[numCols];
            object[] vals = new object[numCols];

            for (int i = 0; i < numCols; i++)
            {
                cols[i] = (Int32)m_recvbuf.GetValue();
            }

            for (int i = 0; i < numCols; i++)
            {
                vals[i] = m_recvbuf.GetValue();
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);
            StDBQuery q = conn.GetQuery(cursorId);

            StDBChangeOperation op = (StDBChangeOperation)changeOp;

            // An operation value outside the three cases changes nothing, yet the reply is still
            // true.
            switch (op)
            {
                case StDBChangeOperation.Insert:
                    q.AddRow(rowIndex, cols, vals);
                    break;
                case StDBChangeOperation.Update:
                    q.ChangeRow(rowIndex, cols, vals);
                    break;
                case StDBChangeOperation.Delete:
                    q.DeleteRow(rowIndex);
                    break;
            }

            m_sndbuf.AddValue(true);

            if (IsTracing)
            {
                Trace(LogType.trace, "Cursor [0x" + cursorId.ToString("X") + "] change. Row: " + rowIndex.ToString());
            }
        }

        /// <summary>
        /// Runs an SQL statement with its parameters on the m_handle connection and replies with
        /// the affected row count, 0 when no connection is found.
        /// </summary>
        void ExecuteExecute()
        {
            m_sndbuf.Add(CMD_EXECUTE);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            String sql = (String)m_recvbuf.GetValue();

            int nParam = (int)m_recvbuf.GetValue();
            StDBParam[] param = new StDBParam[nParam];

            for (int i = 0; i < nParam; i++)
            {
                param[i] = new StDBParam();
                param[i].FromBuffer(m_recvbuf);
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            int rows = 0;
            if (conn != null)
            {
                rows = conn.Execute(sql, param);
            }

            m_sndbuf.AddValue(rows);


            if (IsTracing)
            {
                Trace(LogType.trace, "Command executed.", "SQL:{" + sql + "}, Rows:" + rows.ToString());
            }

        }

        /// <summary>
        /// Reads the handle, the errorIfExists flag, the table name and a count of column
        /// definitions, each read through StDBColumn.FromBuffer, then replies with CreateTable's
        /// boolean result.
        /// </summary>
        void ExecuteCreateTable()
        {
            m_sndbuf.Add(CMD_CREATE_TABLE);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 errorIfExists = (Int32)m_recvbuf.GetValue();
            String tableName = (String)m_recvbuf.GetValue();

            Int32 countColumns = (Int32)m_recvbuf.GetValue();

            StDBColumn[] columns = new StDBColumn[countColumns];

            for (int i = 0; i < countColumns; i++)
            {
                columns[i] = new StDBColumn();
                columns[i].FromBuffer(m_recvbuf);
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            bool result =  StDBTable.CreateTable(conn, tableName, columns, errorIfExists);

            m_sndbuf.AddValue(result);
        }
        /// <summary>
        /// Reads the handle, the errorIfNotExists flag and the table name, drops the table through
        /// StDBTable and replies with the boolean result.
        /// </summary>
        void ExecuteDropTable()
        {
            m_sndbuf.Add(CMD_DROP_TABLE);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 errorIfNotExists = (Int32)m_recvbuf.GetValue();
            String tableName = (String)m_recvbuf.GetValue();

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            bool result = StDBTable.DropTable(conn, tableName, errorIfNotExists);

            m_sndbuf.AddValue(result);
        }

        /// <summary>
        /// Parameters: handle, errorIfExists flag, table name, column count and names, row count,
        /// then the values row by row with one value per column.
        /// </summary>
        void ExecuteTableInsert()
        {
            m_sndbuf.Add(CMD_TABLE_INSERT);

            Int32 dbHandle = (Int32)m_recvbuf.GetValue();
            Int32 errorIfExists = (Int32)m_recvbuf.GetValue();
            String tableName = (String)m_recvbuf.GetValue();

            Int32 countColumns = (Int32)m_recvbuf.GetValue();

            String[] columns = new String[countColumns];

            for (int i = 0; i < countColumns; i++)
            {
                columns[i] = (String)m_recvbuf.GetValue();
            }

            Int32 countRows = (Int32)m_recvbuf.GetValue();
            
            // Each entry of rows is itself an object array of countColumns values, which is the
            // shape TableInsert receives.
            Object[] rows = new Object[countRows];

            for (int i = 0; i < countRows; i++)
            {
                Object[] row = new Object[countColumns];
                
                for (int j = 0; j<countColumns;j++)
                {
                    row[j] = m_recvbuf.GetValue();
                }

                rows[i] = row;
            }

            StDBConnection conn = StDBConnectionManager.GetConnection(m_handle);

            Int32 affectedRows = StDBTable.TableInsert(conn, tableName, columns, rows, errorIfExists);

            m_sndbuf.AddValue(affectedRows);
        }

        //
        //  WW
        //
		void ExecuteWWOpen()
        {
            m_connType = StConnectionType.StudioADO;

            m_sndbuf.Add( CMD_WW_OPEN );

            // read database properties
            StWWConfig conf = new StWWConfig();
            conf.FromBuffer(m_recvbuf, m_clientHasDataProtection);

            Int32 nTVs = (Int32)m_recvbuf.GetValue();
            String[] tvs = m_recvbuf.GetStringArray(nTVs);
            Int32[] types = m_recvbuf.GetIntArray(nTVs);

            // V-4 of Protocol starts to transfer additional info about tags
            Double[] minRanges = null;
            Double[] maxRanges = null;
            String[] units = null;
            String[] descriptions = null;
            
            if (m_nClientVersion >= 4)
            {
                minRanges = m_recvbuf.GetRealArray(nTVs);
                maxRanges = m_recvbuf.GetRealArray(nTVs);
                units = m_recvbuf.GetStringArray(nTVs);
                descriptions = m_recvbuf.GetStringArray(nTVs);
            }

            // open Database
            if (m_handle != -1)
                StDB.Close(m_handle);

            m_handle = StDB.WWOpen(conf, tvs, types, minRanges, maxRanges, units, descriptions);
			
            // Add results
            m_sndbuf.AddValue(m_handle);
            m_sndbuf.AddValue(StDB.IsConnected(m_handle));
		}

		// WWAdd
        void ExecuteWWAdd()
        {
            m_sndbuf.Add(CMD_WW_ADD);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Register adding. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));            
            }

            Int32 numValues = (Int32)m_recvbuf.GetValue();

            StWWRegister[] registers = new StWWRegister[numValues];
            {
                int item;
                object val;
                DateTime timestamp;
                UInt32 quality;

                for(int i = 0; i < numValues; i++)
                {
                    item = (Int32)m_recvbuf.GetValue();
                    val = m_recvbuf.GetValue();
                    timestamp = (DateTime)m_recvbuf.GetValue();
                    quality = Convert.ToUInt32(m_recvbuf.GetValue());

                    registers[i] = new StWWRegister(item, val, timestamp, quality);
                }
            }

            // A failed add is only logged; the reply still reports true.
            if (!StDB.WWAddRegister(handle, registers))
            {
                Log(LogType.error, StResourceMgr.GetString("Add.Error to add new register"));
            }

            m_sndbuf.AddValue(true);
        }

        /// <summary>
        /// Reads the handle and a retrieval mode number, passes them to StDB.WWSetRetrievalMode and
        /// replies with its boolean result.
        /// </summary>
        void SetRetrievalMode()
        {
            m_sndbuf.Add(CMD_WW_SET_RETRIEVAL_MODE);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Set Retrieval Mode. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            Int32 retrievalMode = (Int32)m_recvbuf.GetValue();

            // Execute Set Retrieval Mode!
            bool result = StDB.WWSetRetrievalMode(handle, retrievalMode);

            m_sndbuf.AddValue(result);
            if (IsTracing)
            {
                Trace(LogType.trace, "Set Retrieval Mode.", String.Format("ID:{0:X}, Retrieval Mode: {1}", handle, retrievalMode));
            }

        }

        // WWQuery
        void ExecuteWWQuery()
        {
            m_sndbuf.Add(CMD_WW_QUERY);

            Int32 handle = (Int32)m_recvbuf.GetValue();
            if (handle != m_handle)
            {
                Log(LogType.warning, "Query Execution. Unexpected handle.", String.Format("ID:{0:X}, Expected ID:{1:X}", handle, m_handle));
            }

            DateTime tstart = (DateTime)m_recvbuf.GetValue();
            DateTime tend = (DateTime)m_recvbuf.GetValue();

            // Execute Query!
            Int32 nRows = StDB.WWQuery(handle,
                                        tstart,
                                        tend);

            m_sndbuf.AddValue(nRows);
            if (IsTracing)
            {
                Trace(LogType.trace, "Query executed.", String.Format("ID:{0:X}, Rows: {1}", handle, nRows));
            }
        }

        
        // CreateHeader (STX - Counter)
        void CreateHeader()
        {
            m_sndbuf.Reset();

            m_sndbuf.Add(STX);
            m_sndbuf.Add((Byte)0);		// Reserved
            // The request counter is echoed unchanged, so each reply carries the same counter as
            // the frame it answers.
            m_sndbuf.Add(m_recvbuf.GetInt32(COUNTER_POS));	// Double Word Status
            m_sndbuf.Add((Int32)0);		// Reserved
        }

        /// <summary>
        /// Fills the size placeholder with the body length and appends the checksum and ETX, using
        /// the same byte-wrapping sum over the body that CheckFooter verifies on requests.
        /// </summary>
        void CreateFooter()
        {
            // The body is everything written after the 10-byte header. Example: a command byte and
            // a 4-byte value give a size of 5.
            m_sndbuf.SetAt(SIZE_POS, m_sndbuf.Length-HEADER_SIZE);
            Byte bcs = 0;

            int len = m_sndbuf.Length;
            for (int i = HEADER_SIZE; i < len; i++)		// Data + STX + Counter
                bcs += m_sndbuf.Data[i];

            m_sndbuf.Add(bcs);
            m_sndbuf.Add(ETX);
        }

        /// <summary>
        /// Error body: the CMD_ERROR byte, the Int32 error code and the message string, in that
        /// order.
        /// </summary>
        void CreateErrorMsg(Int32 error, String Message)
        {
            m_sndbuf.Add(CMD_ERROR);
            m_sndbuf.AddValue(error);
            m_sndbuf.AddValue(Message);
        }


	#endregion

		/// <summary>
		/// Accepts "1" or "true" in any letter case; null, empty and every other text, such as
		/// "yes", give false.
		/// </summary>
		private Boolean AsBool(String s)
		{
			if (s == null || s.Length == 0)
				return false;

			if (s.Equals("1") || s.Equals("true", StringComparison.OrdinalIgnoreCase))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Opens an IoT Hub connection from a comma-separated list of key=value settings. Keys are
		/// compared case-insensitively, unknown keys and transports are only traced, and the reply
		/// is the connection key returned by CreateConnection.
		/// </summary>
		void ExecuteAzureIoTHubOpen()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_OPEN);
			int handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();
			var str = (string) m_recvbuf.GetValue();
			string [] connData = str.Split(',');
			// Defaults used when a setting is absent: MQTT transport, no proxy, no credentials and
			// empty strings.
			var cfg = new IoTHubConnectionConfig()
			{
				ConnectionString = "",
				TransportType = Microsoft.Azure.Devices.Client.TransportType.Mqtt,
				UseProxy = false,
				ProxyAddress = "",
				ProxyUseCredentials = false,
				ProxyUser = "",
				ProxyPassword = "",
			};
			
			foreach( var setting in connData )
			{
				// An entry without '=' keeps the whole entry, untrimmed, as the key and an empty
				// value. Because the list is split on every comma, no value can contain a comma.
				var key = setting;
				var val = "";
				var pos = setting.IndexOf('=');
				if( pos >= 0 )
				{
					key = setting.Substring(0,pos).Trim();
					val = setting.Substring(pos+1).Trim();
				}
				var protection = new StudioDataProtection();
				switch( key.ToUpper() )
				{
				case "PROXYADDRESS":
					cfg.ProxyAddress = val;
					break;
				case "PROXYPORT":
					// A port that does not parse is traced and leaves ProxyPort unchanged.
					try {
						cfg.ProxyPort = int.Parse(val);
					} catch (Exception) {
						Trace(LogType.trace, "Invalid configuration parameter used for IoT hub proxy port", string.Format("VALUE:{0}", val));
					}
					break;
				case "PROXYUSECREDENTIALS":
					cfg.ProxyUseCredentials = AsBool(val);
					break;
				case "PROXYUSER":
					// The proxy user, proxy password and connection string arrive encrypted and
					// are decrypted here; the other settings are used as plain text.
					cfg.ProxyUser = protection.Decrypt(val);
					break;
				case "PROXYPASSWORD":
					cfg.ProxyPassword = protection.Decrypt(val);
					break;
				case "USEPROXY":
					cfg.UseProxy = AsBool(val);
					break;
				case "CONNECTION":
					cfg.ConnectionString = protection.Decrypt(val);
					break;
				case "TRANSPORT":
					// Example: "Transport=amqp_tcp_only" selects Amqp_Tcp_Only, and both HTTP and
					// HTTP1 select Http1.
					switch( val.ToUpper() )
					{
					case "MQTT":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Mqtt;
						break;
					case "MQTT_TCP_ONLY":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Mqtt_Tcp_Only;
						break;
					case "MQTT_WEBSOCKET_ONLY":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Mqtt_WebSocket_Only;
						break;
					case "AMQP":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Amqp;
						break;
					case "AMQP_TCP_ONLY":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Amqp_Tcp_Only;
						break;
					case "AMQP_WEBSOCKET_ONLY":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Amqp_WebSocket_Only;
						break;
					case "HTTP":
					case "HTTP1":
						cfg.TransportType = Microsoft.Azure.Devices.Client.TransportType.Http1;
						break;
					default:
						Trace(LogType.trace, "Invalid transport type used for IoT hub", string.Format("VALUE:{0}", val));
						break;
					}
					break;
				default:
					Trace(LogType.trace, "Invalid configuration parameter used for IoT hub", string.Format("VALUE:{0}", key));
					break;
				}
			}

			var connectionKey = AzureIoTHub.Instance.CreateConnection(cfg);
			m_sndbuf.AddValue(connectionKey);

			if (IsTracing)
			{
				Trace(LogType.trace, "AzureIoTHub open", String.Format("ID:{0}", connectionKey));
			}
		}

		/// <summary>
		/// Deletes the connection named by the hub ID and replies with 1 when DeleteConnection
		/// succeeded and 0 otherwise.
		/// </summary>
		void ExecuteAzureIoTHubClose()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_CLOSE);

			var handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();

			if (IsTracing)
			{
				Trace(LogType.trace, "AzureIoTHub close", "ID:"+iothubid.ToString());
			}

			bool result = AzureIoTHub.Instance.DeleteConnection(iothubid);

			m_sndbuf.AddValue(result?1:0);
		}

		/// <summary>
		/// A negative message ID asks for the status of the connection and any other value for the
		/// status of that message; either status enum is sent as an int.
		/// </summary>
		void ExecuteAzureIoTHubGetStatus()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_GETSTATUS);

			var handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();
			int msgid = (int)m_recvbuf.GetValue();
			if( msgid < 0 )
			{
				if (IsTracing)
				{
					Trace(LogType.trace, "AzureIoTHub get status", string.Format("ID:{0}", iothubid));
				}
			}
			else
			{
				if (IsTracing)
				{
					Trace(LogType.trace, "AzureIoTHub get status", string.Format("ID:{0} MSG:{1}", iothubid, msgid));
				}
			}

			int result;
			string error = "";
			if( msgid < 0 )
			{
				result = (int)AzureIoTHub.Instance.GetConnectionStatus(iothubid, out error);
			}
			else
			{
				result = (int)AzureIoTHub.Instance.GetMessageStatus(iothubid, msgid, out error);
			}
			m_sndbuf.AddValue(result);
			if (IsTracing && error.Length > 0)
			{
				Trace(LogType.trace, "AzureIoTHubGetStatus returned error", string.Format("ERROR:{0}", error));
			}
		}

		/// <summary>
		/// Reads the message body from a file path on the gateway machine; on any failure it
		/// returns null, and the exception is traced only when tracing is enabled.
		/// </summary>
		byte[] LoadMessageFromFile(string file)
		{
			try
			{
				return System.IO.File.ReadAllBytes(file);
			}
			catch( Exception ex )
			{
				if (IsTracing)
				{
					Trace(LogType.error, "Read file contents failed", string.Format("Exception: {0}", ex.ToString()));
				}
			}
			return null;
		}

		/// <summary>
		/// Converts pairs of hex digits into bytes, e.g. "0A1F" gives 0x0A, 0x1F. An odd length
		/// makes the last Substring throw, and since ToArray runs inside the try, the failure is
		/// caught and null is returned.
		/// </summary>
		byte[] CreateMessageFromHexString(string msg)
		{
			try
			{
				return Enumerable.Range(0, msg.Length)
									.Where(x => x % 2 == 0)
									.Select(x => Convert.ToByte(msg.Substring(x, 2), 16))
									.ToArray();
			}
			catch( Exception ex )
			{
				if (IsTracing)
				{
					Trace(LogType.error, "Hex string conversion failed", string.Format("Exception: {0}", ex.ToString()));
				}
			}
			return null;
		}		

		/// <summary>
		/// Decodes base64 text; invalid input is caught and null is returned.
		/// </summary>
		byte[] CreateMessageFromBase64String(string msg)
		{
			try
			{
				return Convert.FromBase64String(msg);
			}
			catch( Exception ex )
			{
				if (IsTracing)
				{
					Trace(LogType.error, "Base64 string conversion failed", string.Format("Exception: {0}", ex.ToString()));
				}
			}
			return null;
		}		

		/// <summary>
		/// Reads hub ID, message text, message type and properties. The type picks a text encoding
		/// (UTF8 for UTF8 and any unknown type), or turns the text into raw bytes from a file, hex
		/// or base64.
		/// </summary>
		void ExecuteAzureIoTHubSendMsg()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_SEND_MSG);
			int handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();
			var msg = (string) m_recvbuf.GetValue();
			var msgtype = (string) m_recvbuf.GetValue();
			var prop = (string) m_recvbuf.GetValue();

			// UTF8 stays in place for any type name not listed below, including "UTF8" itself.
			Encoding encoding = Encoding.UTF8;
			byte[] data = null;
			switch( msgtype.ToUpper() )
			{
			case "UTF16":
				encoding = Encoding.Unicode;
				break;
			case "UTF32":
				encoding = Encoding.UTF32;
				break;
			case "ASCII":
				encoding = Encoding.ASCII;
				break;
			case "FILEINGATEWAY":
				encoding = null;
				data = LoadMessageFromFile(msg);
				break;
			case "HEX":
				encoding = null;
				data = CreateMessageFromHexString(msg);
				break;
			case "BASE64":
				encoding = null;
				data = CreateMessageFromBase64String(msg);
				break;
			}

			if (IsTracing)
			{
				Trace(LogType.trace, "AzureIoTHub send message", string.Format("ID:{0} TYPE:{1} PROPERTIES:{2}]", iothubid, msgtype, prop));
			}
			// A message that fails to load or convert is not sent, and 0 reports it.
			int result = 0;
			// A null encoding marks the byte-based types, whose data is sent only if the
			// conversion produced an array.
			if( encoding != null )
			{
				result = AzureIoTHub.Instance.SendMessage( iothubid, msg, encoding, prop );
			}
			else if( data != null )
			{
				result = AzureIoTHub.Instance.SendMessage( iothubid, data, prop );
			}

			m_sndbuf.AddValue(result);
		}
		
		/// <summary>
		/// Replies with the queue size reported for the hub ID; an error text, if any, is only
		/// traced.
		/// </summary>
		void ExecuteAzureIoTHubGetQueueSize()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_GETQUEUESIZE);

			var handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();

			if (IsTracing)
			{
				Trace(LogType.trace, "AzureIoTHub get queue size", string.Format("ID:{0}", iothubid));
			}

			int result;
			string error = "";
			result = AzureIoTHub.Instance.GetQueueSize(iothubid, out error);
			m_sndbuf.AddValue(result);
			if (IsTracing && error.Length > 0)
			{
				Trace(LogType.trace, "AzureIoTHubGetQueueSize returned error", string.Format("ERROR:{0}", error));
			}
		}

		/// <summary>
		/// Looks up the message ID at the given queue index; GetMsgId returning 0 means success and
		/// sends the ID, while any other result is sent as -1.
		/// </summary>
		void ExecuteAzureIoTHubGetMsgId()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_GETMSGID);

			var handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();
			int index = (int)m_recvbuf.GetValue();

			if (IsTracing)
			{
				Trace(LogType.trace, "AzureIoTHub get message index", string.Format("ID:{0} MSG:{1}", iothubid, index));
			}

			int msgId;
			int result;
			string error = "";
			result = AzureIoTHub.Instance.GetMsgId(iothubid, index, out msgId, out error);
			if( result == 0 )
			{
				result = msgId;
			}
			else
			{
				result = -1;
			}
			m_sndbuf.AddValue(result);
			if (IsTracing && error.Length > 0)
			{
				Trace(LogType.trace, "AzureIoTHubGetMsgId returned error", string.Format("ERROR:{0}", error));
			}
		}

		/// <summary>
		/// Clears the hub connection's queue and replies with the int result of ClearQueue; an
		/// error text, if any, is only traced.
		/// </summary>
		void ExecuteAzureIoTHubClearQueue()
		{
			m_sndbuf.Add(CMD_AZURE_IOTHUB_CLEARQUEUE);

			var handle = (int)m_recvbuf.GetValue();
			int iothubid = (int)m_recvbuf.GetValue();

			if (IsTracing)
			{
				Trace(LogType.trace, "AzureIoTHub clear queue", string.Format("ID:{0}", iothubid));
			}

			int result;
			string error = "";
			result = AzureIoTHub.Instance.ClearQueue(iothubid, out error);
			m_sndbuf.AddValue(result);
			if (IsTracing && error.Length > 0)
			{
				Trace(LogType.trace, "AzureIoTHubClear returned error", string.Format("ERROR:{0}", error));
			}
		}
	}
}
