/*
 * A single check deciding whether a guest identity is authorized.
 */
namespace Studio.Gateway.Authorization
{
    public interface IAuthorization
    {
        bool IsAuthorized(Identity.GuestIdentity identity);
    }
}
