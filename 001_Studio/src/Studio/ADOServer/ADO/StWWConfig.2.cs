/*
 * Holds one cloud historian connection's settings and writes them to, or reads them from, an
 * StBuffer as a versioned sequence of values. ToBuffer always writes version 2, and FromBuffer
 * reads versions 0 to 2, so both must keep the same field order.
 */
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
    internal class StWWConfig
    {
        // ServerConfiguration
        public string server = "";
        public string user = "";
        public string pass = "";
        public string ns = "";
        public string reserved = "";
        // NEW
        public string configName = "";
        public string reserved1 = "";
        // QueuingConfiguration
        public bool enableStoreAndForward = false;
        // CEIPXMLConfiguration
        public bool online = false;
        public string reserved2 = "";

        public void ToBuffer(StBuffer buf)
        {
            // Order here must match FromBuffer exactly: version, server, user, pass, ns,
            // enableStoreAndForward, reserved, then the version 2 fields.
            buf.AddValue((int)2); // version
            buf.AddValue(server);
            buf.AddValue(user);
            buf.AddValue(pass);
            buf.AddValue(ns);
            buf.AddValue(enableStoreAndForward);
            buf.AddValue(reserved);
            // NEW
            buf.AddValue(configName);
            buf.AddValue(reserved1);
            // CEIPXMLConfiguration
            buf.AddValue(online);
            buf.AddValue(reserved2);
        }
        public void FromBuffer(StBuffer buf)
        {
            int version = (int)buf.GetValue();
            server = (string)buf.GetValue();
            // From version 1 on, the stored user and password are passed through Decrypt; version
            // 0 keeps them as read, while ToBuffer writes the fields as held.
            if (version >= 1)
            {
                StudioDataProtection decryption = new StudioDataProtection();
                user = decryption.Decrypt((string)buf.GetValue());
                pass = decryption.Decrypt((string)buf.GetValue());
            }
            else
            {
                user = (string)buf.GetValue();
                pass = (string)buf.GetValue();
            }
            ns = (string)buf.GetValue();
            enableStoreAndForward = (bool)buf.GetValue();
            reserved = (string)buf.GetValue();
            // Older buffers end after reserved, leaving configName, online and the other reserved
            // fields at their defaults.
            if (version >= 2)
            {
                // NEW
                configName = (string)buf.GetValue();
                reserved1 = (string)buf.GetValue();
                // CEIPXMLConfiguration
                online = (bool)buf.GetValue();
                reserved2 = (string)buf.GetValue();
            }
        }

        public override string ToString()
        {
            var result = "";
            if (server != null)
            {
                // Online connections are shown by configuration name, others by server; a null
                // server gives an empty string.
                if (online)
                    result += "<Connection: " + configName + ">";
                else
                    result += "<Server: " + server + ">";
            }
            return result;
        }
    }
}
