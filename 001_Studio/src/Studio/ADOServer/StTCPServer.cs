/*
 * Accepts TCP clients on a fixed port, authenticates each one or bypasses authentication, and
 * wraps the resulting stream in an StTcpSocket. Each StTcpSocket runs a read loop that re-arms
 * itself, passes each chunk to a protocol object and writes back the protocol's response when one
 * is ready. Every live socket registers itself in a shared static list guarded by a monitor on
 * that list, and removal from the list is what triggers closing. After each accepted connection
 * the listener attempts a periodic sweep that evicts idle connections and forces a garbage
 * collection. When the listen loop ends, all remaining sockets are closed and the tracer is shut
 * down.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.ADO;
using Studio.ADOServer.DB;
using System.Windows.Forms;
using Studio.Gateway.Authentication;
using Studio.Gateway.Identity;

// Architecture: a single instance of StTcpSocket class is created for each TCP/IP connection.
// (accepted in the ThreadProc method)
// The StTcpSocket holds a protocol instance.
// The StTcpSocket.PerformProtocolRead receives data from the TCP/IP socket and processes it with
// a call to protocol.ProcessReceived(). The result passed to the TCP/IP stream.


namespace Studio.ADOServer
{
    /// <summary>
    /// Represents an active TCP socket.
    /// </summary>
    public class StTcpSocket
    {
        /// <summary>
        /// The byte buffer used for data transfer.
        /// </summary>
        private readonly byte[] m_buffer = new byte[4096];

        /// <summary>
        /// The protocol instance that handles network requests.
        /// </summary>
        private IStProtocol m_protocol;

        /// <summary>
        /// The time the current connection was open.
        /// </summary>
        private DateTime m_TimeOpen;

        /// <summary>
        /// The time of the last exchange of data.
        /// </summary>
        private DateTime m_TimeLast;

        /// <summary>
        /// Unique identifier of the remote user of which identity was negotiated during secure handshake.
        /// </summary>
        private readonly GuestIdentity m_identity;

        /// <summary>
        /// The network stream instance.
        /// </summary>
        private Stream m_stream = null;

        /// <summary>
        /// The ID of the StTcpSocket.
        /// </summary>
        private long m_ID = 0;

        /// <summary>
        /// The endpoint of the underlying TCP/IP socket handler.
        /// </summary>
        private string m_LocalEndPoint = null;

        /// <summary>
        /// The endpoint of the remote TCP/IP socket handler.
        /// </summary>
        private string m_RemoteEndPoint = null;

        /// <summary>
        /// Gets the status of the TCP socket
        /// </summary>
        public StTcpSocketStatus Status => m_Status;

        /// <summary>
        /// The status of the TCP socket
        /// </summary>
        private StTcpSocketStatus m_Status = StTcpSocketStatus.OK;

        /// <summary>
        /// Returns information about the client connected to this instance of StTcpSocket.
        /// </summary>
        /// <returns>A <see cref="InfoTcpClient"/> filled with information about the connected client.</returns>
        public InfoTcpClient GetInfo()
        {
            // Combines socket-level timestamps and endpoints with the protocol's connection state;
            // DoGC decides staleness from the TimeLast, Type, Status and DBConnection fields of
            // this snapshot.
            InfoTcpClient info = new InfoTcpClient();

            info.ID = m_ID;
            info.DBConnection = m_protocol.DBConnection;
            info.Type = m_protocol.ConnectionType;
            info.TimeOpen = m_TimeOpen;
            info.TimeLast = m_TimeLast;
            info.LocalEndPoint = m_LocalEndPoint;
            info.RemoteEndPoint = m_RemoteEndPoint;
            info.Status = m_protocol.Status;
            info.guestID = m_identity;

            return info;
        }

        /// <summary>
        /// ID of the StTcpSocket object.
        /// </summary>        
        public long ID
        {
            get { return m_ID; }
        }

        // The constructor for the StTcpSocket class.
        /// <summary>
        /// Constructor of <see cref="StTcpSocket"/>.
        /// </summary>
        /// <param name="ID">Unique identifier for the TCP connection.</param>
        /// <param name="localEndpoint">The endpoint of the underlying socket handler.</param>
        /// <param name="remoteEndpoint">The endpoint of the remote client's socket handler.</param>
        /// <param name="connStream">The network stream to use to send and receive data over the network.</param>
        /// <param name="identity">Unique identifier of the remote user of which identity was negotiated during secure handshake.</param>
        /// <param name="protocol">Protocol. If null, the standard protocol is used.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="localEndpoint"/>, <paramref name="remoteEndpoint"/> or <paramref name="connStream"/> is null.</exception>
        public StTcpSocket(long ID, string localEndpoint, string remoteEndpoint, Stream connStream, GuestIdentity identity, IStProtocol protocol)
        {
            // A null protocol selects the default StProtocol, constructed with the same ID as this
            // socket.
            if (protocol == null)
            {
                m_protocol = new StProtocol(ID);
            }
            else
            {
                m_protocol = protocol;
            }

            if (localEndpoint == null || remoteEndpoint == null || connStream == null)
            {
                throw new ArgumentNullException();
            }

            m_LocalEndPoint = localEndpoint;
            m_RemoteEndPoint = remoteEndpoint;
            m_stream = connStream;

            m_Status = StTcpSocketStatus.OK;
            m_ID = ID;
            // TimeOpen and TimeLast start out equal; TimeLast then moves forward on every
            // completed read, and the 15-minute stale check measures against it.
            m_TimeOpen = DateTime.Now;
            m_TimeLast = m_TimeOpen;
            m_identity = identity;
            Logger.Log(LogType.information, m_ID, 0, StResourceMgr.GetString("TCPServer.Accepting connection"));
            // Registration must come before the first BeginRead, because the read callback can
            // complete at once and call RemoveSocket, which only closes sockets it finds in the
            // list.
            StTcpServer.AddSocket(this);
            // Starts the read loop; only a completed PerformProtocolRead issues the next
            // BeginRead, so at most one read is outstanding per socket.
            m_stream.BeginRead(m_buffer, 0, m_buffer.Length, PerformProtocolRead, this);
        }

        ~StTcpSocket()
        {
            // Releases the stream and protocol if the object is collected without an explicit
            // Close.
            Close();
        }

        /// <summary>
        /// Closes the network stream and frees all ressources bound to the protocol.
        /// </summary>
        public void Close()
        {
            // Each resource is set to null after release, so a second Close, such as the one
            // RemoveSocket makes after a direct Close, does nothing.
            if (m_stream != null)
            {
                try
                {
                    m_stream.Close();
                }
                catch (Exception)
                {
                    // A failing Close is only recorded in Status; Dispose still runs in the
                    // finally block.
                    m_Status = StTcpSocketStatus.StreamClosingError;
                }
                finally
                {
                    m_stream.Dispose();
                    m_stream = null;
                }
            }

            if (m_protocol != null)
            {
                m_protocol.Destroy();
                m_protocol = null;
            }
        }

        /// <summary>
        /// Handles data read from the network stream and send the result through the network stream.
        /// </summary>
        /// <param name="ar">The asynchronous calls status</param>
        private void PerformProtocolRead(IAsyncResult ar)
        {
            try
            {
                if (!ar.IsCompleted)
                    return;

                // Refreshed before EndRead, so even a zero-byte read at peer shutdown counts as
                // activity.
                m_TimeLast = DateTime.Now;

                // EndRead returns 0 when the remote side has closed its end; that zero count is
                // still passed to ProcessReceived once before the loop stops.
                int bread = m_stream.EndRead(ar);
                // specifie when a response should be made (for a synchronous request)
                bool bRespond = m_protocol.ProcessReceived(m_buffer, bread);
                // Now we send the response
                if (bRespond == true)
                {
                    // The response is written synchronously from the protocol's SendBuffer only
                    // when ProcessReceived returns true, and Reset then prepares the protocol for
                    // the next request; on false nothing is sent and the next read is issued.
                    m_stream.Write(m_protocol.SendBuffer, 0, m_protocol.SendSize);
                    m_protocol.Reset();
                }
                try
                {
                    if (StTracer.Enabled)
                        StTracer.Trace(LogType.trace, m_ID, 0, "Request processed");
                }
                catch { }

                // Example: a read of 4096 bytes re-arms the read with the same buffer; a read of 0
                // bytes takes the closing path below.
                if (bread > 0)
                {
                    m_stream.BeginRead(m_buffer, 0, m_buffer.Length, PerformProtocolRead, this);
                }
                else
                {
                    // We are not more connected.
                    // We close the connection

                    try
                    {
                        Logger.Log(LogType.information, m_ID, 0, StResourceMgr.GetString("Trace.Closing.Connection"));
                    }
                    catch { }

                    // Close runs before RemoveSocket; RemoveSocket then finds the socket still in
                    // the list, calls Close again, which is a no-op because the fields are null,
                    // and traces the removal.
                    m_Status = StTcpSocketStatus.ConnectionClosing;
                    Close();
                    StTcpServer.RemoveSocket(this);
                }
            }
            catch (IOException ioe)
            {
                // Covers a broken connection or stream failure in EndRead or Write: the socket is
                // closed, unregistered and marked SocketError.
                try
                {
                    Logger.Log(LogType.error, m_ID, 0,
                        StResourceMgr.GetString("Trace.Closing.Connection ") +
                        " " + ioe.Message);
                }
                catch { }

                // Le client s'est déconnecté
                try
                {
                    Close();
                }
                catch { }

                m_Status = StTcpSocketStatus.SocketError;
                StTcpServer.RemoveSocket(this);
            }
            catch (Exception e)
            {
                try
                {
                    Logger.Log(LogType.error, m_ID, 0,
                        StResourceMgr.GetString("Trace.Exception.Prefix") + e.Message);
                }
                catch { }

                // Only the protocol is torn down here; the stream is closed later by the Close
                // call inside RemoveSocket.
                if (m_protocol != null)
                    m_protocol.Destroy();

                // Status separates protocol failures, signalled by PacketProcessingException, from
                // every other exception.
                m_Status = e is PacketProcessingException ? StTcpSocketStatus.PacketProcessingError : StTcpSocketStatus.GenericError;
                StTcpServer.RemoveSocket(this);
            }
        }
    }

    /// <summary>
    /// Manages a pool of <see cref="StTcpSocket"/> objects.
    /// </summary>
    internal class StTcpServer
    {
        /// <summary>
        ///idle connections will be closed after this number of minutes
        /// </summary>
        private const int s_StaleConnectionsTimeoutMinutes = 15;

        /// <summary>
        /// The port number the TCPIP server listens to. This should be initialized from settings at startup.
        /// </summary>
        internal static int port = 0;

        /// <summary>
        /// Defines if the server requires an mTLS (mutually authenticated TLS) client-server handshake.
        /// </summary>
        internal static bool enableMtls = StDBSettings.GetTcpIpSecureChannel();

        /// <summary>
        /// List of all current client socket handlers.
        /// </summary>
        private static ArrayList clientList = new ArrayList();

        /// <summary>
        /// When set to true, the TCP/IP listen routine should be exited.
        /// </summary>
        public static bool end = false;

        /// <summary>
        /// The next ID to attribute to a new socket.
        /// </summary>
        private static int m_nextID = 1;

        /// <summary>
        /// Guards the read and update of m_LastGC, so that among concurrent callers only one wins
        /// the right to sweep in each interval.
        /// </summary>
        private static readonly object m_sLockGC = new object();

        /// <summary>
        /// Held for the whole sweep, so two sweeps never overlap, even when one is forced.
        /// </summary>
        private static readonly object m_sDoingGC = new object();        

        /// <summary>
        /// -1 means the settings have not been read yet; after the first DoGC it is 0 (sweeping
        /// disabled) or a positive value (enabled), taken from the Performance/GC setting.
        /// </summary>
        private static int m_doGC = -1;

        /// <summary>
        /// Minimum number of minutes between sweeps, replaced on the first DoGC by
        /// Performance/GCFreq and clamped to at least 1.
        /// </summary>
        private static int m_nGCFreq = 5;

        /// <summary>
        /// Set when the type is initialized, so the first non-forced sweep happens only after
        /// m_nGCFreq minutes have passed.
        /// </summary>
        private static DateTime m_LastGC = DateTime.Now;        

        /// <summary>
        /// A protected constructor to disallow instanciation.
        /// </summary>
        protected StTcpServer()
        {
        }

        /// <summary>
        /// Adds a <see cref="StTcpSocket"/> into the list of clients.
        /// </summary>
        /// <param name="stsocket">The socket to add to the list of current clients.</param>
        public static void AddSocket(StTcpSocket stsocket)
        {
            if (stsocket == null)
                return;

            // Only the list change happens under the monitor; tracing runs after the monitor is
            // released.
            bool bAdded = false;

            Monitor.Enter(clientList);
            try
            {
                clientList.Add(stsocket);
                bAdded = true;
            }
            finally
            {
                Monitor.Exit(clientList);
            }
            if (bAdded)
            {
                try
                {
                    if (StTracer.Enabled)
                        StTracer.Trace(LogType.trace, stsocket.ID, 0, "Socket Added");
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes a <see cref="StTcpSocket"/> from the list of clients. Normally this function is 
        /// invoked by the destructor of <see cref="StTcpSocket"/> instances.
        /// </summary>
        /// <param name="stsocket">The socket to remove from the list of clients.</param>
        public static void RemoveSocket(StTcpSocket stsocket)
        {
            if (stsocket == null)
                return;

            // The Contains check makes removal idempotent: only the first caller for a given
            // socket closes and traces it, and later calls do nothing.
            bool bModified = false;

            Monitor.Enter(clientList);
            try
            {
                if (clientList.Contains(stsocket))
                {
                    clientList.Remove(stsocket);
                    bModified = true;
                }
            }
            finally
            {
                Monitor.Exit(clientList);
            }

            if (bModified)
            {
                // Close runs outside the monitor, so tearing down the stream and protocol does not
                // hold up other threads' access to the list.
                stsocket.Close();
                try
                {
                    if (StTracer.Enabled)
                        StTracer.Trace(LogType.trace, stsocket.ID, 0, "Socket Removed");
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a snapshot array; the list stays locked while each socket builds its
        /// InfoTcpClient, so additions and removals wait until the array is filled.
        /// </summary>
        internal static InfoTcpClient[] GetList()
        {
            Monitor.Enter(clientList);
            InfoTcpClient[] clients = new InfoTcpClient[0];

            try
            {
                clients = new InfoTcpClient[clientList.Count];
                int i = 0;

                foreach (object obj in clientList)
                {
                    StTcpSocket socket = (StTcpSocket)obj;
                    clients[i] = socket.GetInfo();
                    i++;
                }
                return clients;
            }
            finally
            {
                Monitor.Exit(clientList);
            }
        }

        /// <summary>
        /// The main routine of the thread listening on TCP/IP sockets.
        /// </summary>
        public static void ThreadProc()
        {
            try
            {
                AuthenticationType authentication;
                // The mode is chosen once per listener run: bypass when the secure channel setting
                // is off, otherwise mTLS, using the auto-trust variant when the auto-trust setting
                // is on.
                if (!enableMtls)
                {
                    authentication = AuthenticationType.ByPass;
                }
                else
                {
                    // The AutoTrustCerts setting and the AutoTrust: argument both end in _autoImport.
                    authentication = CertificateManagerMainFrm._autoImport ? AuthenticationType.mTLSAutoTrust : AuthenticationType.mTLS;
                }

                // Binds to all interfaces; if the port is already in use, Start throws and the
                // outer catch shows a message box.
                TcpListener listener = new TcpListener(IPAddress.Any, port); // IPAddress.Any
                listener.Start();
                // The outer loop resumes listening after any of the per-connection exceptions
                // caught below, so one failed handshake does not stop the server; setting end
                // exits both loops.
                while (!end)
                {
                    try
                    {
                        Logger.Log(LogType.information, 0, 0, StResourceMgr.GetString("TCPServer.Start Listening"));

                        while (!end)
                        {
                            // Polling Pending every 10 ms lets the loop notice end without
                            // blocking inside AcceptSocket.
                            Thread.Sleep(10);
                            if (listener.Pending())
                            {
                                // IDs come from a static counter that is incremented only here,
                                // starting at 1, and the value is widened to long for the socket.
                                long uniqueID = m_nextID++;

                                Socket socket = listener.AcceptSocket();
                                // KeepAlive lets the operating system detect dead peers; blocking
                                // mode is required because NetworkStream refuses a non-blocking
                                // socket.
                                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
                                socket.Blocking = true;

                                IAuthenticator authenticator;
                                try
                                {
                                    Gateway.Authentication.IAuthenticatorFactory authenticatorFactory = new Gateway.Authentication.AuthenticatorFactory(uniqueID, authentication, null);
                                    // The NetworkStream owns the socket (second argument true), so
                                    // closing the authenticated stream later also closes the
                                    // socket.
                                    authenticator = authenticatorFactory.MakeGWAuthenticator(new NetworkStream(socket, true));
                                    authenticator.Authenticate();
                                }
                                catch (PrivateKeyException ex)
                                {
                                    // The socket is closed before the rethrow, so a failed
                                    // handshake leaves no open connection; the matching catch of
                                    // the listen loop logs the error.
                                    socket.Close();
                                    throw ex;
                                }
                                catch (AuthenticationFailedException afEx)
                                {
                                    socket.Close();
                                    throw afEx;
                                }

                                // log connect message
                                if (authenticator.RemoteUserIdentity.UniqueID != null)
                                {
                                    // The identity is logged only when the handshake's remote
                                    // identity has a unique ID; otherwise only the source address
                                    // is written.
                                    Logger.Log(LogType.information, 0, 0,
                                        StResourceMgr.GetString("Trace.Identity") + "Communication established. Identity: " + authenticator.RemoteUserIdentity.ToString() + ". IP source: " +
                                        ((IPEndPoint)socket.RemoteEndPoint).Address.ToString());
                                }
                                else
                                {
                                    Logger.Log(LogType.information, 0, 0,
                                    StResourceMgr.GetString("Trace.Identity") + "Communication established. IP source: " +
                                    ((IPEndPoint)socket.RemoteEndPoint).Address.ToString());
                                }

                                // The new object registers itself and starts reading inside its
                                // constructor, so no reference needs to be kept here.
                                StTcpSocket stsocket = new StTcpSocket(uniqueID,
                                   StTcpSocketManager.GetLocalEndPoint(socket),
                                   StTcpSocketManager.GetRemoteEndPoint(socket),
                                   authenticator.GetStream(),
                                   authenticator.RemoteUserIdentity,
                                   null);

                                try
                                {
                                    // A sweep is attempted after every accepted connection; its
                                    // own interval check usually makes it return at once, and any
                                    // failure is logged without dropping the new client.
                                    DoGC();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.GCException") + ex.Message);
                                }
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.SocketException") + e.Message);
                    }
                    catch (SocketException e)
                    {
                        Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.SocketException") + e.Message);
                    }
                    catch (AuthenticationFailedException e)
                    {
                        Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.AuthenticationException") + e.Message);
                    }
                    catch (Gateway.AuthorizationFailedException e)
                    {
                        Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.AuthorizationException") + e.Message);
                    }
                    catch (PrivateKeyException e)
                    {
                        Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.PrivateKeyException") + e.Message);
                    }
                }
            }
            catch(Exception e)
            {
                // Any other exception, including a failure to bind the port, ends the server
                // thread after showing a message box and writing an error log.
                MessageBox.Show(StResourceMgr.GetString("TCPServer.Fail to start TCP/IP Server, please check if the TCP port is already in use"));
                Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.Exception.Prefix") + e);
            }
            finally
            {
                // Cloture les connexions en cours
                ArrayList aSockets = new ArrayList();
                // The list is copied and cleared under the monitor, and each socket is closed
                // outside it; because the list is cleared first, later RemoveSocket calls from
                // read callbacks find nothing and do nothing.
                Monitor.Enter(clientList);
                try
                {
                    aSockets.AddRange(clientList);
                    clientList.Clear();
                }
                finally
                {
                    Monitor.Exit(clientList);
                }

                for (int i = 0; i < aSockets.Count; i++)
                {
                    StTcpSocket socket = (StTcpSocket)aSockets[i];
                    socket.Close();
                }

                // The tracer is closed only after all sockets, on every exit path of the listener
                // thread.
                StTracer.End();
            }
        }

        internal static void DoGC()
        {
            // Non-forced entry point, called after each accepted connection.
            DoGC(false);
        }

        internal static void DoGC(bool force)
        {
            // Settings are read once: a GC value below 0 becomes 0 (disabled) and a GCFreq of 0 or
            // less becomes 1 minute.
            if (m_doGC < 0)
            {
                m_doGC = StDBSettings.GetInt("Performance", "GC", 1);
                m_nGCFreq = StDBSettings.GetInt("Performance", "GCFreq", 5);
                if (m_doGC < 0) m_doGC = 0;
                if (m_nGCFreq <= 0) m_nGCFreq = 1;
            }

            if (m_doGC == 0)
                return;

            bool dogc = false;
            DateTime start = DateTime.Now;
            // Example: with GCFreq 5 and the last sweep at 10:00, a call at 10:04 gives minStart
            // 09:59, which is not after 10:00, so it skips; a call at 10:06 gives minStart 10:01,
            // so it sweeps and sets m_LastGC to 10:06.
            DateTime minStart = start.AddMinutes(-m_nGCFreq);

            Monitor.Enter(m_sLockGC);
            try
            {
                // The test and the update happen in one locked step; force skips the interval
                // check but still restarts the interval.
                dogc = (m_LastGC < minStart || force);
                if (dogc)
                    m_LastGC = DateTime.Now;
            }
            finally
            {
                Monitor.Exit(m_sLockGC);
            }

            if (dogc)
            {
                Monitor.Enter(m_sDoingGC);
                try
                {
                    int killed = 0;
                    Monitor.Enter(clientList);
                    InfoTcpClient info; 
                    ArrayList toRemove = new ArrayList();
                    try
                    {
                        // Stale sockets are only collected while the list is locked; they are
                        // removed afterwards because RemoveSocket changes the list, which would
                        // break this enumeration.
                        foreach (object o in clientList)
                        {
                            try
                            {
                                StTcpSocket sock = (StTcpSocket) o;
                                info = sock.GetInfo();

                                if (IsStaleConnection(info, start))
                                {
                                    toRemove.Add(sock);
                                }
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(clientList);
                    }

                    foreach(object o in toRemove)
                    {
                        try
                        {
                            // RemoveSocket closes the socket; killed counts every call that did
                            // not throw, including calls for sockets that had already left the
                            // list.
                            RemoveSocket((StTcpSocket)o);
                            killed++;
                        }
                        catch(Exception ex)
                        {
                            StTracer.Trace(LogType.information, 0,0, "Removal of lost connection failed.", ex.Message);
                        }
                    }

                    if (killed > 0)
                    {
                        StTracer.Trace(LogType.information, 0,0, "Lost connections removed: " + killed.ToString(), "");
                    }

                    // A full collection runs on every sweep, even when no connection was removed.
                    System.GC.Collect();

                    Logger.Log(LogType.information, 0, 0, "Memory released.");
                }
                catch (Exception ex)
                {
                    // Failures are logged at information level and never propagate, and the sweep
                    // monitor is always released.
                    Logger.Log(LogType.information, 0, 0, "Memory release failed.", ex.Message);
                }
                finally
                {
                    Monitor.Exit(m_sDoingGC);
                }
            }
        }


        /// <summary>
        /// Returns true only for connections idle for more than 15 minutes since their last read
        /// that are either a StudioADO connection whose protocol is Closed with a DBConnection of 0
        /// or less, or a connection still NotSet in the Created state. Example: a last read at
        /// 10:00 and a sweep started at 10:16, with type NotSet and status Created, gives true; the
        /// same socket checked at 10:14 gives false.
        /// </summary>
        private static bool IsStaleConnection(InfoTcpClient info, DateTime dtNow)
        {
            //determine if this connection was kep opened but is actually dead
            bool staleTimout = dtNow > info.TimeLast.AddMinutes(s_StaleConnectionsTimeoutMinutes);
            if (info.Type == StConnectionType.StudioADO && info.Status == StProtocolStatus.Closed && info.DBConnection <= 0 && staleTimout)
            {
                return true;
            }
            if (info.Type == StConnectionType.Unknown && info.Status == StProtocolStatus.Created && staleTimout)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Static class to get socket endpoints as string.
    /// </summary>
    public static class StTcpSocketManager
    {
        /// <summary>
        /// Return the string of a given socket's local endpoint.
        /// </summary>
        /// <param name="client">The client socket.</param>
        /// <returns>The string like "IP:Port" or an empty string if the endpoint is not an IP endpoint.</returns>
        public static string GetLocalEndPoint(Socket client)
        {
            // The result is the address, a colon and the port; a null or non-IP endpoint fails the
            // is test and yields an empty string, which still passes the null check in the
            // StTcpSocket constructor.
            if (client.LocalEndPoint is IPEndPoint)
            {
                IPEndPoint ep = (IPEndPoint)client.LocalEndPoint;
                return ep.Address + ":" + ep.Port;
            }
            return "";
        }

        /// <summary>
        /// Return the string of a given socket's remote endpoint.
        /// </summary>
        /// <param name="client">The client socket.</param>
        /// <returns>The string like "IP:Port" or an empty string if the endpoint is not an IP endpoint.</returns>
        public static string GetRemoteEndPoint(Socket client)
        {
            // Uses the same format as GetLocalEndPoint; for an accepted socket the port is the
            // client's source port.
            if (client.RemoteEndPoint is IPEndPoint)
            {
                IPEndPoint ep = (IPEndPoint)client.RemoteEndPoint;
                return ep.Address + ":" + ep.Port;
            }
            return "";
        }
    }
}
