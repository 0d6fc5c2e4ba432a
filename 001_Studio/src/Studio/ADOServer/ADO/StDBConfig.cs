/*
 * Holds the settings for one database connection (connection string, credentials, retry interval,
 * table and options) and writes them to or reads them from a StBuffer in a fixed field order, led
 * by a version number. FromBuffer reads older layouts according to that version. tableExist and
 * colsExist aren't serialized; EditTable fills them at run time.
 */
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
  internal class StDBConfig
  {
    public string connection="";
    public string user="";
    public string pass="";
    /// <summary>
    /// FromBuffer multiplies the stored value by 1000, e.g. 5 becomes 5000.
    /// </summary>
    public int retryInterval; //in ms
    public string table="";
    public bool autoCreate;
    public bool tableExist;
    /// <summary>
    /// One flag per requested column, in the order of the columns array passed to EditTable; it
    /// must be allocated with at least that many entries before EditTable runs.
    /// </summary>
    public bool[] colsExist;
    public bool saveBias;
    public int saveMSec;
    public bool disablePK;
    public bool disableDelimiters=false;
    public bool disableSQLVariables=false;
    public bool enableSecureChannel = false;

    public StDBConfig()
    {      
    }

    public void ToBuffer(StBuffer buf)
    {
      // Layout version written ahead of the fields; 4 carries the secure-channel flag.
      buf.AddValue(4);
      buf.AddValue(connection);
      buf.AddValue(user);
      buf.AddValue(pass);
      buf.AddValue(retryInterval/1000);
      buf.AddValue(table);
      buf.AddValue(autoCreate);
      buf.AddValue(saveBias);
      buf.AddValue(saveMSec);
      buf.AddValue(disablePK);
      buf.AddValue(disableDelimiters);
      buf.AddValue(disableSQLVariables);
      buf.AddValue(enableSecureChannel);
    }

    /// <summary>
    /// Each GetValue takes the next value, so fields must be read in exactly the written order; a
    /// cast fails if the layout doesn't match. Credentials are decrypted from version 3 on, and
    /// clientHasDataProtection is passed to each DecryptField call.
    /// </summary>
    public void FromBuffer(StBuffer buf, bool clientHasDataProtection = true)
    {
        int config_version = (int)buf.GetValue();
        if (config_version >= 3) {
            StudioDataProtection dataProt = new StudioDataProtection();
            connection = dataProt.DecryptField((string)buf.GetValue(), clientHasDataProtection);
            user = dataProt.DecryptField((string)buf.GetValue(), clientHasDataProtection);
            pass = dataProt.DecryptField((string)buf.GetValue(), clientHasDataProtection);
        }
        else {
            connection = (string)buf.GetValue();
            user = (string)buf.GetValue();
            pass = (string)buf.GetValue();
        }
        retryInterval=(int)buf.GetValue();
      retryInterval*=1000;
      table=(string)buf.GetValue();
      autoCreate=(bool)buf.GetValue();
      saveBias=(bool)buf.GetValue();
      saveMSec=(int)buf.GetValue();
      disablePK=(bool)buf.GetValue();
      // Buffers older than version 2 lack these flags, so they keep their current values, which
      // are false on a new object.
      if(config_version>=2)
      {
        disableDelimiters=(bool)buf.GetValue();
        disableSQLVariables=(bool)buf.GetValue();
      }
      // Only version 4 buffers or later carry the secure-channel flag.
      if (config_version >= 4) {
            enableSecureChannel=(bool)buf.GetValue();
      }

    }

    /// <summary>
    /// Builds a log label such as "&lt;ConStr: ...&gt;&lt;Table: Orders&gt;"; null fields are left
    /// out.
    /// </summary>
    public override string ToString()
    {
      string str="";
      if(connection!=null)
        str+="<ConStr: " + connection + ">";
      if(table!=null)
        str+="<Table: " + table + ">";
      return str;
    }

  }//end class
}
