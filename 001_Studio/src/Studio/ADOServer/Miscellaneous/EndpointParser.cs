/*
 * Splits a server string into a host and an optional port. It handles bracketed addresses and
 * single-colon "host:port" forms, and anything else is kept as a trimmed host with no port.
 */
using System;

namespace Studio.ADOServer.Miscellaneous
{
    /// <summary>
    /// Splits a server endpoint into its host and optional port
    /// </summary>
    internal static class EndpointParser
    {
        /// <summary>
        /// Accepts "host", "host:port", "[address]" and "[address]:port". A host holding
        /// several colons without brackets is kept whole, with no port.
        /// </summary>
        /// <param name="server">The endpoint to split</param>
        /// <param name="host">The trimmed host, never null</param>
        /// <param name="port">The port, or null when none could be read</param>
        internal static void ParseServerAndPort(string server, out string host, out ushort? port)
        {
            host = server == null ? string.Empty : server.Trim();
            port = null;
            if (host.Length == 0)
                return;

            // bracketed address, optionally followed by a port
            if (host.StartsWith("[") && host.Contains("]"))
            {
                int closing = host.IndexOf(']');
                // closing > 1 needs at least one character between the brackets; "[]" falls
                // through to the colon rules and, having no colon, stays whole.
                if (closing > 1)
                {
                    string address = host.Substring(1, closing - 1);
                    int next = closing + 1;
                    if (next < host.Length && host[next] == ':')
                    {
                        ushort bracketPort;
                        // An unreadable port after the bracket is dropped, but the address is
                        // still returned without brackets: "[::1]:x" gives host "::1" and no port.
                        if (ushort.TryParse(host.Substring(next + 1), out bracketPort))
                            port = bracketPort;
                    }
                    host = address;
                    return;
                }
            }

            // a single colon separates the host from the port
            int first = host.IndexOf(':');
            int last = host.LastIndexOf(':');
            // Exactly one colon, not at the start, is needed: "db01:1433" gives host "db01" and
            // port 1433, while "db01:99999" fails ushort parsing and the whole string stays the
            // host.
            if (first > 0 && first == last)
            {
                string hostPart = host.Substring(0, first);
                ushort parsedPort;
                if (ushort.TryParse(host.Substring(first + 1), out parsedPort))
                {
                    host = hostPart;
                    port = parsedPort;
                }
            }
        }
    }
}
