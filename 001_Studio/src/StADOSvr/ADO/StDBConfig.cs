/*
 * Holds one database target's settings (connection string, credentials, retry interval, table name
 * and save options) and converts them to and from a StBuffer in one fixed field order, so ToBuffer
 * and FromBuffer must be changed together. The retry interval is kept in milliseconds in memory
 * but travels through the buffer in whole seconds. ToString builds a short log line from only the
 * connection string and the table name.
 */
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using StADOSvr.Miscellaneous;

namespace StADOSvr.ADO
{
    public class StDBConfig
    {
        public string connection = "";
        public string user = "";
        public string pass = "";
        /// <summary>
        /// Milliseconds; ToBuffer divides by 1000 with integer division, so 2500 is sent as 2 and
        /// FromBuffer turns it back into 2000.
        /// </summary>
        public int retryInterval;
        public string table = "";
        /// <summary>
        /// Neither ToBuffer nor FromBuffer handles this field or colsExist, so they are not carried
        /// through the buffer.
        /// </summary>
        public bool tableExist = false;
        public bool autoCreate;
        public bool saveBias;
        public int saveMSec;
        public bool disablePK;
        /// <summary>
        /// カラム有効状態リスト
        /// </summary>
        public bool[] colsExist = null;
        /// <summary>
        /// バッファへ送るためのにデータをバイナリデータへ変更する
        /// </summary>
        /// <param name="buf">出力先</param>
        public void ToBuffer(StBuffer buf)
        {
            // The leading value 1 is read back first by FromBuffer, and every later AddValue must
            // keep the same position as its matching GetValue.
            buf.AddValue(1);            // version
            buf.AddValue(connection);   // Con
            buf.AddValue(user);         // User
            buf.AddValue(pass);         // Pass
            buf.AddValue(retryInterval / 1000);   // Connect
            buf.AddValue(table);        // Tablrname
            buf.AddValue(autoCreate); // AutoCreate
            buf.AddValue(saveBias);     // 時刻補正をするか
            buf.AddValue(saveMSec);     // セーブ間隔
            buf.AddValue(disablePK);    // Primary Key
        }
        /// <summary>
        /// バッファから読み込む
        /// </summary>
        /// <param name="buf">入力元</param>
        public void FromBuffer(StBuffer buf)
        {
            int i = (int)buf.GetValue();                    // version
            connection = (string)buf.GetValue();   // Con
            user = (string)buf.GetValue();         // User
            pass = (string)buf.GetValue();         // Pass
            retryInterval = (int)buf.GetValue();   // Connect
            // Converts the received seconds back to milliseconds; any fraction of a second dropped
            // by ToBuffer stays lost.
            retryInterval *= 1000;
            table = (string)buf.GetValue();        // Tablrname
            autoCreate = (bool)buf.GetValue(); // AutoCreate
            saveBias = (bool)buf.GetValue();       // 時刻補正をするか
            saveMSec = (int)buf.GetValue();        // セーブ間隔
            disablePK = (bool)buf.GetValue();      // Primary Key
        }
        /// <summary>
        /// 文字列で表記
        /// </summary>
        /// <returns>ログファイルへ記録する文字列</returns>
        public override string ToString()
        {
            string str = "";
            // A null field is skipped, and user and pass never appear in the log text.
            if (connection != null)
            {
                str += "<ConStr: " + connection + ">";
            }
            if (table != null)
            {
                str += "<Table: " + table + ">";
            }
            return str;
        }

    }
    
}
