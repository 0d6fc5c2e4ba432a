/*
 * Looks up localized strings through a resource manager created on first use, and returns the
 * lookup key itself whenever the manager could not be created or a lookup throws, so callers can
 * always log the result.
 */
using System.Text;
using System.Reflection;
using System.Resources;

namespace Studio.ADOServer
{
    public class StResourceMgr
    {
        static ResourceManager m_ResMan = null;
        static bool m_loadResource = true;

        private StResourceMgr()
        {
        }

        public static string GetString(string str)
        {
            if (m_ResMan == null && m_loadResource)
            {
                // Cleared before the attempt, so a failed construction is never retried and later
                // calls go straight to the key fallback.
                m_loadResource = false;
                try
                {
                    m_ResMan = new System.Resources.ResourceManager("Studio.ADOServer.StResourceMgrNT",
                            System.Reflection.Assembly.GetExecutingAssembly());

                }catch{}
            }
            try
            {
                if (m_ResMan != null)
                {
                    return m_ResMan.GetString(str);
                }
                else
                {
                    return str;
                }
            }
            catch
            {
                return str;
            }
        }
    }
}
