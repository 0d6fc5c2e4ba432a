/*
 * Keeps the 25 most recent database commands. Every access locks the list, and readers get a
 * snapshot list so they can iterate without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Studio.ADOServer 
{
    class CommandInformation {
        
        List<cmdInfoItem> commands = new List<cmdInfoItem>();
        List<cmdInfoItem> commandsCopy = new List<cmdInfoItem>();
        
        List<cmdInfoItem> copyCommandsList() {
            commandsCopy = new List<cmdInfoItem>();
            foreach(cmdInfoItem item in commands) { 
                commandsCopy.Insert(commandsCopy.Count, item);
            } 
            return commandsCopy;
        }

        /// <summary>
        /// The snapshot is a new list on each call but holds the same cmdInfoItem objects, so later
        /// changes to an item show through it.
        /// </summary>
        public List<cmdInfoItem> getCommands() {
            try { 
                System.Threading.Monitor.Enter(this.commands);
                return copyCommandsList();
            } finally {
                System.Threading.Monitor.Exit(this.commands);
            }
        }

        public void addDatabaseCommand(cmdInfoItem cmd) {
            try { 
                System.Threading.Monitor.Enter(this.commands);
                // At 25 entries the oldest is dropped before adding, so the 26th command evicts
                // the first one.
                if (this.commands.Count == 25) {
                    this.commands.RemoveAt(0);
                }
                this.commands.Add(cmd);
            } finally {
                System.Threading.Monitor.Exit(this.commands);
            }
        }
    }

    class cmdInfoItem { 
        internal String text = "";
        internal String errorMsg = "";

        internal DateTime executedTime;
        internal Int32 affectedRows;

        /// <summary>
        /// Stamps the local clock time at the moment of the call.
        /// </summary>
        internal void setExecutedTime()
        {
            this.executedTime = System.DateTime.Now;
        }
    }
}
