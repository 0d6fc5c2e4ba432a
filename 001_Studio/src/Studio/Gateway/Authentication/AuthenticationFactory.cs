/*
 * Lists the authentication modes, plus a hook that takes an untrusted certificate and answers with
 * a bool.
 */
using Studio.Miscellaneous; 

namespace Studio.Gateway.Authentication
{
    public enum AuthenticationType
    {
        mTLS,
        mTLSAutoTrust,
        ByPass
    }

    public interface IUntrustedAction
    {
        bool IfUntrustedDo(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate);
    }
}
