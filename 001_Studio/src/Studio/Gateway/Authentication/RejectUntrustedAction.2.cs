/*
 * Refuses any client certificate outside the trusted list. It logs the certificate's subject as an
 * error with the gateway ID and returns false, which fails the TLS handshake.
 */
using Studio.ADOServer;
using Studio.ADOServer.Miscellaneous;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class RejectUntrustedAction : IUntrustedAction
    {
        private readonly long m_ID;

        public RejectUntrustedAction(long ID)
        {
            m_ID = ID;
        }

        public bool IfUntrustedDo(X509Certificate2 certificate)
        {
            Logger.Log(LogType.error, m_ID, 0, "Received Certificate \"" + certificate.Subject + "\" is untrusted.");

            return false;
        }
    }
}
