/*
 * Holds database connection and table-saving settings, and writes them to or reads them from an
 * StBuffer as a versioned sequence of values in a fixed order. FromBuffer must read values in the
 * same order ToBuffer adds them, and it uses the leading version number to handle older layouts.
 * tableExist and colsExist are not part of the serialized data.
 */
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
    class StDBConfig
    {
        public string connection="";
        public string user="";
        public string pass="";
        public int retryInterval;

        public string table="";
        public bool autoCreate;
        public bool tableExist;
        public bool[] colsExist;
        public bool saveBias;
        public int saveMSec;

        public bool disablePK;
        public bool disableDelimiters;
        public bool disableSQLVariables;

        public void ToBuffer(StBuffer buf)
        {
            // The version must come first, because FromBuffer reads it before anything else to
            // choose the layout.
            buf.AddValue((int)3); // version

            buf.AddValue(connection);
            buf.AddValue(user);
            buf.AddValue(pass);
            // Stored in whole seconds, and integer division drops any remainder, so 2500 ms is
            // written as 2 and read back as 2000.
            buf.AddValue(retryInterval / 1000);
            buf.AddValue(table);
            buf.AddValue(autoCreate);
            buf.AddValue(saveBias);
            buf.AddValue(saveMSec);
            buf.AddValue(disablePK);
            buf.AddValue(disableDelimiters);
            buf.AddValue(disableSQLVariables);
        }
        public void FromBuffer(StBuffer buf)
        {
            int ver = (int)buf.GetValue();
            // From version 3 on, the three credential strings are passed through
            // StudioDataProtection.Decrypt, while earlier versions read them as stored.
            if (ver >= 3)
            {
                StudioDataProtection sdp = new StudioDataProtection();
                connection = sdp.Decrypt((string)buf.GetValue());
                user = sdp.Decrypt((string)buf.GetValue());
                pass = sdp.Decrypt((string)buf.GetValue());
            }
            else
            {
                connection = (string)buf.GetValue();
                user = (string)buf.GetValue();
                pass = (string)buf.GetValue();
            }

            retryInterval = (int)buf.GetValue();
            retryInterval *= 1000;
            table = (string)buf.GetValue();
            autoCreate = (bool)buf.GetValue();
            saveBias = (bool)buf.GetValue();
            saveMSec = (int)buf.GetValue();
            disablePK = (bool)buf.GetValue();
            // Version 1 data lacks these two flags, so they keep their current values, which are
            // false on a new instance.
            if(ver >=2)
            {
                disableDelimiters = (bool)buf.GetValue();
                disableSQLVariables = (bool)buf.GetValue();
            }
        }

        /// <summary>
        /// Null fields are skipped, but empty strings still produce their tags.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            if (connection != null)
                s += "<ConStr: " + connection + ">";
            if (table != null)
                s += "<Table: " + table + ">";
            return s;
        }
    }
}
