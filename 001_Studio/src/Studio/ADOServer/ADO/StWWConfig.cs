/*
 * Holds historian connection settings and moves them through an StBuffer. ToBuffer writes a format
 * number of 3, then the fields in a fixed order. FromBuffer reads them back in the same order and
 * uses the format number to decide which fields are present and how the user name and password
 * arrive. The buffer is consumed value by value, so reads and writes must keep the same sequence.
 * ToString gives a short label for the connection.
 */
using System.Security;
using Studio.ADOServer.ADO;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
    internal class StWWConfig
    {

        #region Members
        public string server = "";
        public string user = "";
        /// <summary>
        /// FromBuffer replaces this with a new SecureString built from the text it reads.
        /// </summary>
        public SecureString securePass = new SecureString();
        public string ns = "";
        public bool enableStoreAndForward;
        public bool useSpecificCredentials;

        public string configName = "";
        public string reserved1 = "";
        public bool isLegacyOnline;
        public string reserved2 = "";

        #endregion

        #region Public Methods
        /// <summary>
        /// Copies the characters, in order, into a new SecureString.
        /// </summary>
        private SecureString StringToSecureString(string str)
        {
            var st = new SecureString();

            foreach (char c in str)
            {
                st.AppendChar(c);
            }

            return st;
        }

        public void ToBuffer(StBuffer buf)
        {
            // FromBuffer reads this format number first, and it decides which later values are
            // expected.
            buf.AddValue(3); //version datatype

            //WATSON version 2 (App version 30 on the Client)
            buf.AddValue(server);
            buf.AddValue(user);
            buf.AddValue(securePass);
            buf.AddValue(ns);
            // app version 50 ADDITIONAL 
            buf.AddValue(enableStoreAndForward);
            //App version 3 additional
            buf.AddValue(useSpecificCredentials);

            //App version 4 additional
            buf.AddValue(configName);
            buf.AddValue(reserved1);
            buf.AddValue(isLegacyOnline);
            buf.AddValue(reserved2);
        }

        /// <summary>
        /// Reads the configuration from the incoming buffer.
        /// 
        /// The check clientHasDataProtection is required because the .NET client for some reason is encrypting on the client
        /// but not decrypting the same data on the server.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="clientHasDataProtection"></param>
        public void FromBuffer(StBuffer buf, bool clientHasDataProtection = true)
        { 
            var ver = (int) buf.GetValue();

            //WATSON version 2 (App version 30 on the Client)
            server = (string)buf.GetValue();
            // From format 1 on, the user and password arrive as protected text and are decrypted
            // with StudioDataProtection. clientHasDataProtection is passed through to each
            // decryption.
            if(ver >= 1)
            {
                var protector = new StudioDataProtection();
                user = protector.DecryptField((string)buf.GetValue(), clientHasDataProtection);
                securePass = StringToSecureString(protector.DecryptField((string)buf.GetValue(), clientHasDataProtection));
            }
            else
            {
                //This case should never really execute.  If somehow this calls legacy code the passwords won't work.
                user = (string)buf.GetValue();
                securePass = StringToSecureString((string)buf.GetValue());
            }
            ns = (string)buf.GetValue();

            // app version 50 ADDITIONAL 
            enableStoreAndForward = (bool)buf.GetValue();

            //App version 3 additional
            if (ver >= 3)
            {
                useSpecificCredentials = (bool)buf.GetValue();
            } else
            {
                // Before format 3 this slot holds a string. It is read only to keep the buffer
                // position, and specific credentials are assumed.
                var legacyUserName = (string)buf.GetValue();
                useSpecificCredentials = true;
            }

            //App version 4 additional
            if (ver >= 2)
            {
                // These last four values are read only from format 2 on. Format 3 reads all of
                // them, while format 1 keeps their initial values.
                configName = (string)buf.GetValue();
                reserved1 = (string)buf.GetValue();
                isLegacyOnline = (bool)buf.GetValue();
                reserved2 = (string)buf.GetValue();
            }

        }

        public override string ToString()
        {
            string s = "";
            if (server != null)
            {
                // Legacy-online connections show the configuration name and others show the
                // server. A null server gives an empty string.
                if( isLegacyOnline )
                    s += "<Connection: " + configName + ">";
                else
                    s += "<Server: " + server + ">";
            }
            return s;
        }
        #endregion
    }


}
