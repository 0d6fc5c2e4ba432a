/*
 * Contract for objects exposing the remote user's GuestIdentity through a read-only property.
 */
using System.Security.Principal;

namespace Studio.Gateway.Identity
{
    public interface IRemoteUserIdentity
    {
        GuestIdentity RemoteUserIdentity
        {
            get;
        }
    }
}
