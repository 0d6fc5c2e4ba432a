using System;
using System.Windows;
using System.Net.Sockets;

namespace Studio.ADOServer
{
    /// <summary>
    /// A little structure used to show a connection in the statistics windows
    /// </summary>
    internal class InfoConnection
    {
        internal InfoConnection()
        {
            ID = 0;
            TimeOpen = DateTime.MinValue;
            QueryIDs = new int[0];
        }

        internal int ID;
        internal DateTime TimeOpen;
        internal DateTime LastTimeUsed;
        internal int[] QueryIDs;
    }
}
