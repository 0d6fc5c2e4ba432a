using System.Collections.Generic;
using System.Windows;
using System.Net.Sockets;

namespace Studio.ADOServer
{
    /// <summary>
    /// A little structure used to show a connection in the statistics windows
    /// </summary>
    internal class InfoConnectionADO
    {
        public InfoConnectionADO()
        {}

        internal int ID;
        internal string ConnectionString;
        internal string Table;
        internal int RowCount;
        internal int ColumnCount;

        internal List<cmdInfoItem> queryCommands;
        internal List<cmdInfoItem> addRegisterCommands;
        internal List<cmdInfoItem> deleteCommands;
        internal List<cmdInfoItem> updateCommands;

    }
}
