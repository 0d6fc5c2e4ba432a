/*
 * Wraps one already created IDbConnection with a use counter so that several callers can share it.
 * The constructor counts its creator as the first user, each Get adds one and each Free removes
 * one. The connection is closed only when the count reaches exactly zero while the connection is
 * open, and IsInUse reports whether the count is still positive.
 */
using System.Data;

namespace StADOSvr.ADO
{
    /// <summary>
    /// DataBaseのコネクションを一つ分の内容
    /// </summary>
    public class StDBConnectionItem
    {
        //========================================================
        // 内部変数定義
        /// <summary>
        /// Connectionデータ
        /// </summary>
        IDbConnection m_connection;
        /// <summary>
        /// 使用数
        /// </summary>
        int m_count;
        //==========================================================
        // メソッド
        // コンストラクタ
        //==========================================================
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="connection">Connectionデータ（生成済みのもの）</param>
        public StDBConnectionItem(IDbConnection connection)
        {
            m_connection = connection;
            // Starts at 1, so a new item followed by one Get and two Free calls reaches 0 and
            // closes the connection.
            m_count = 1;
        }
        /// <summary>
        /// Getter
        /// </summary>
        /// <returns>Connection</returns>
        public IDbConnection Get()
        {
            m_count++;
            return m_connection;
        }
        /// <summary>
        /// 返却
        /// </summary>
        /// <returns>成功可否</returns>
        public bool Free()
        {
            m_count--;
            // Extra Free calls push the count below zero, after which this test no longer matches
            // and IsInUse returns false.
            if ((m_count == 0) && (m_connection != null) && (m_connection.State == ConnectionState.Open))
            {
                m_connection.Close();
            }
            return true;
        }
        /// <summary>
        /// 使用中か
        /// </summary>
        /// <returns>使用中ならtrue</returns>
        public bool IsInUse()
        {
            if (m_count > 0)
            {

                return true;
            }
            return false;
        }
    }
}
