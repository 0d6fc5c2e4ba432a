/*
 * Runs optional diagnostics when the Diagnostics/EnableConnectionDiagnostics setting is non-zero.
 * It logs process and OS facts, walks the managed dependency graph of a given assembly with
 * reflection-only loads that run none of its code, and probes the remote host by ping and TCP
 * connect. Run is the entry point; a static set under a lock records which contexts have already
 * run, so each context is checked once per process unless forced. Each check catches its own
 * exceptions and reports them through StDB.Log, expanded by FormatExceptionChain, so one failing
 * check does not stop the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Studio.ADOServer.ADO;
using Studio.ADOServer.DB;

namespace Studio.ADOServer.Miscellaneous
{
    /// <summary>
    /// A set of optional, one-shot client-side connection diagnostics, gated by the
    /// EnableConnectionDiagnostics=1 value of the Diagnostics section of StADOSvr.ini.
    /// 
    /// These checks exist to help troubleshoot machine-specific connection issues (on 32-bit
    /// machines in particular). Every check is wrapped in its own try/catch, and the whole
    /// routine is fire & forget, it never throws, it never blocks the connection and it logs
    /// nothing at all when diagnostics are disabled.
    /// </summary>
    internal static class StADODiagnostics
    {
        /// <summary>
        /// Contexts are compared case-insensitively, so "OLEDB" and "oledb" count as one, and
        /// entries are never removed for the life of the process.
        /// </summary>
        private static readonly HashSet<string> m_ranContexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards m_ranContexts, since HashSet is not safe for concurrent use on its own.
        /// </summary>
        private static readonly object m_lock = new object();

        internal static bool IsEnabled
        {
            // Any value other than 0 enables the checks; 0 is passed as the default.
            get { return StDBSettings.GetInt("Diagnostics", "EnableConnectionDiagnostics", 0) != 0; }
        }

        /// <summary>
        /// Runs the diagnostics once per process per context. Safe to call as many times as we want,
        /// repeat calls are no ops.
        /// </summary>
        /// <param name="context">Who is calling (OLE DB, ADO.NET, MSOLAP, ...), used to tag the log lines</param>
        /// <param name="server">Optional remote endpoint, as "host:port" or just "host"</param>
        /// <param name="entryAssemblyFileName">Optional, the primary dll next to the executable, without its path, used to resolve its managed dependencies</param>
        /// <param name="force">Runs the diagnostics again even when this context already ran; the diagnostics must still be enabled</param>
        internal static void Run(string context, string server = null, string entryAssemblyFileName = null, bool force = false)
        {
            // The setting is checked before the lock, so a disabled run neither takes the lock nor
            // records its context.
            if (!IsEnabled)
                return;

            lock (m_lock)
            {
                // forced runs are always done
                if (!force && !m_ranContexts.Add(context))
                    return;

                // Records the context on forced runs as well, so a later unforced call for it does
                // nothing.
                m_ranContexts.Add(context);
            }

            // The checks run outside the lock, so callers for other contexts are not held up by
            // ping or connect timeouts.
            LogEnvironmentInfo(context, entryAssemblyFileName);

            if (!string.IsNullOrEmpty(entryAssemblyFileName))
                CheckManagedDependencies(context, entryAssemblyFileName);

            string host;
            ushort port;
            // Uses the first-colon split of ParseHostPort, so a port of 0 later means the TCP
            // probe is skipped.
            ParseHostPort(server, out host, out port);
            ProbeRemoteAccess(context, host, port);
        }

        /// <summary>
        /// Splits an "host:port" endpoint into its host and port. A missing or unparsable port yields port 0
        /// </summary>
        internal static void ParseHostPort(string server, out string host, out ushort port)
        {
            // Examples: "db01:1433" gives "db01" and 1433; "db01" keeps the host as given with
            // port 0; "db01:abc" gives host "db01" and port 0, because TryParse writes 0 on
            // failure. Null or empty input comes back as the host unchanged.
            host = server;
            port = 0;
            if (string.IsNullOrEmpty(server))
                return;

            int idx = server.IndexOf(':');
            if (idx >= 0)
            {
                host = server.Substring(0, idx);
                ushort.TryParse(server.Substring(idx + 1), out port);
            }
        }

        /// <summary>
        /// Builds a readable, fully expanded exception message. The short CLR test exception messages hide
        /// the actual file and native error code on their deferred inner exception, so we expand it here.
        /// </summary>
        internal static string FormatExceptionChain(Exception ex)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Walks the inner-exception chain from the outermost exception inward, joining "Type:
            // message" entries with " ---> "; a null exception yields an empty string.
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" ---> ");
                sb.Append(inner.GetType().FullName).Append(": ").Append(inner.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs the machine facts that make 32-bit vs 64-bit connection issues diagnosable,
        /// and the version of the component being loaded
        /// </summary>
        internal static void LogEnvironmentInfo(string context, string primaryAssemblyFileName)
        {
            try
            {
                string version = "n/a";
                if (!string.IsNullOrEmpty(primaryAssemblyFileName))
                {
                    try
                    {
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, primaryAssemblyFileName);
                        // GetAssemblyName reads the version from the file's manifest without
                        // loading the assembly into the domain.
                        version = AssemblyName.GetAssemblyName(path).Version.ToString();
                    }
                    catch (Exception exVer)
                    {
                        // A failure to read the version goes into the log line instead of aborting
                        // it.
                        version = "unavailable (" + FormatExceptionChain(exVer) + ")";
                    }
                }

                StDB.Log(LogType.information,
                    string.Format("Diagnostics [{0}] => OS: {1}, 64-bit OS: {2}, 64-bit process: {3}, CLR: {4}, Component: {5} ({6}), BaseDirectory: {7}",
                        context,
                        Environment.OSVersion.VersionString,
                        Environment.Is64BitOperatingSystem,
                        Environment.Is64BitProcess,
                        Environment.Version,
                        string.IsNullOrEmpty(primaryAssemblyFileName) ? "n/a" : primaryAssemblyFileName,
                        version,
                        AppDomain.CurrentDomain.BaseDirectory));
            }
            catch (Exception ex)
            {
                StDB.Log(LogType.warning, string.Format("Diagnostics [{0}] => could not log environment info. {1}", context, FormatExceptionChain(ex)));
            }
        }

        /// <summary>
        /// Statically inspects the dependency graph of the client components, starting from the given assembly,
        /// without loading any of them, and reports the dependencies that cannot be resolved neither from the executable
        /// folder nor from the GAC. Even a missing dependency of a dependency shows up, as long as its assembly name is seen.
        /// </summary>
        internal static void CheckManagedDependencies(string context, string entryAssemblyFileName)
        {
            // Breadth-first walk: each queued path is a dll in the base directory and is visited
            // once; a reference is queued only when a same-named dll exists there, otherwise it is
            // tried against the GAC and recorded as missing if that fails.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> missing = new List<string>();

            Queue<string> queue = new Queue<string>();
            queue.Enqueue(Path.Combine(baseDir, entryAssemblyFileName));

            // Lets ReflectionOnlyLoad resolve references against the executable folder, so do not
            // require a full strongly named binding context for these simple, unversioned refs
            ResolveEventHandler reflectionResolver = delegate(object sender, ResolveEventArgs e)
            {
                // Resolves a reference by simple name to a dll in the base directory, ignoring
                // version and key; returning null lets the reflection-only load fail for that
                // name.
                string simple = new AssemblyName(e.Name).Name;
                string candidate = Path.Combine(baseDir, simple + ".dll");
                if (!File.Exists(candidate))
                    return null;
                return Assembly.ReflectionOnlyLoadFrom(candidate);
            };

            // The handler is attached for the walk and detached in finally, so it does not stay on
            // the AppDomain after this method returns.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += reflectionResolver;
            try
            {
                while (queue.Count > 0)
                {
                    string path = queue.Dequeue();
                    // Cycles and shared dependencies are loaded once, since a path already in the
                    // case-insensitive set is skipped.
                    if (!visited.Add(path))
                        continue;

                    if (!File.Exists(path))
                    {
                        // Only the entry assembly can land here, since references are queued only
                        // after their file was found.
                        missing.Add(Path.GetFileName(path));
                        continue;
                    }

                    Assembly asm;
                    try
                    {
                        asm = Assembly.ReflectionOnlyLoadFrom(path);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be inspected is logged and skipped, and the walk goes
                        // on with the rest of the queue.
                        StDB.Log(LogType.warning, string.Format("Diagnostics [{0}] => could not inspect \"{1}\". {2}", context, Path.GetFileName(path), FormatExceptionChain(ex)));
                        continue;
                    }

                    foreach (AssemblyName reference in asm.GetReferencedAssemblies())
                    {
                        string localPath = Path.Combine(baseDir, reference.Name + ".dll");
                        if (File.Exists(localPath))
                            queue.Enqueue(localPath);
                        else if (!IsResolvableFromGac(reference))
                            missing.Add(reference.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                StDB.Log(LogType.warning, string.Format("Diagnostics [{0}] => dependency check failed to run. {1}", context, FormatExceptionChain(ex)));
                // A failure outside the per-file handling ends the check with a warning and skips
                // the summary line.
                return;
            }
            finally
            {
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= reflectionResolver;
            }

            if (missing.Count > 0)
                StDB.Log(LogType.error, string.Format("Diagnostics [{0}] => missing managed assemblies: {1}", context, string.Join(", ", missing.Distinct())));
            else
                StDB.Log(LogType.information, string.Format("Diagnostics [{0}] => all referenced managed assemblies were found alongside the executable or the GAC.", context));
        }

        private static bool IsResolvableFromGac(AssemblyName reference)
        {
            try
            {
                // A reflection-only load by full name succeeds when the name can be resolved, as
                // for GAC-registered assemblies; any exception is taken as not resolvable.
                Assembly.ReflectionOnlyLoad(reference.FullName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// DNS, ICMP (informational only, usually blocked) and TCP reachability for the remote endpoint
        /// </summary>
        internal static void ProbeRemoteAccess(string context, string host, ushort port = 0)
        {
            if (string.IsNullOrEmpty(host))
                return;

            // DNS + ICMP
            try
            {
                Ping ping = new Ping();
                // Send resolves the host name first, so a DNS failure shows up as an exception,
                // while a host that resolves but blocks ICMP gives a non-success status; both
                // outcomes are only logged.
                PingReply reply = ping.Send(host, 2000);
                StDB.Log(LogType.information, string.Format("Diagnostics [{0}] => ping \"{1}\" => {2}", context, host, reply.Status));
            }
            catch (Exception ex)
            {
                StDB.Log(LogType.warning, string.Format("Diagnostics [{0}] => ping \"{1}\" failed. {2}", context, host, FormatExceptionChain(ex)));
            }

            // Port 0 stands for no port given, as ParseHostPort produces.
            if (port == 0)
            {
                StDB.Log(LogType.information, string.Format("Diagnostics [{0}] => no explicit port for \"{1}\", skipping TCP port probe.", context, host));
                return;
            }

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Starts an asynchronous connect and waits at most 2000 ms for it, which
                    // bounds how long the probe can take.
                    IAsyncResult result = client.BeginConnect(host, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(2000);
                    // Both the signal and Connected are checked: the wait handle is also signalled
                    // when the connect fails, and then Connected is false and the line reports a
                    // timeout.
                    if (success && client.Connected)
                    {
                        // EndConnect completes the operation; on the other path the using block
                        // disposes the client with the connect still pending.
                        client.EndConnect(result);
                        StDB.Log(LogType.information, string.Format("Diagnostics [{0}] => TCP port {1}:{2} is reachable.", context, host, port));
                    }
                    else
                    {
                        StDB.Log(LogType.warning, string.Format("Diagnostics [{0}] => TCP port {1}:{2} could not be reached (timeout).", context, host, port));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from BeginConnect, EndConnect or disposal end up here with their full
                // chain.
                StDB.Log(LogType.warning, string.Format("Diagnostics [{0}] => TCP port {1}:{2} could not be reached. {3}", context, host, port, FormatExceptionChain(ex)));
            }
        }
    }
}
