/*
 * A factory wraps a raw stream in an authenticator, which runs Authenticate, exposes a stream
 * through GetStream and inherits the remote user identity contract.
 */
using System.Net.Security;
using System.Security.Principal;
using Studio.Gateway.Authentication;

namespace Studio.Gateway.Authentication
{
    public interface IAuthenticatorFactory
    {
        Studio.ADOServer.IAuthenticator MakeGWAuthenticator(System.IO.Stream stream);
    }
}

namespace Studio.ADOServer
{
    public interface IAuthenticator: Studio.Gateway.Identity.IRemoteUserIdentity
    {
        void Authenticate();

        System.IO.Stream GetStream();
    }
}
